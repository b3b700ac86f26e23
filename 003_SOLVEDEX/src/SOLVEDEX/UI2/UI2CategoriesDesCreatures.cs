/*
 * Filters, counts and picks featured entries from a creature roster for a "my creatures" page, and
 * runs a looping shimmer on skeleton thumbnails. The static class keeps one cached record per
 * identifier in a shared dictionary, built through a set of lookup delegates and kept until
 * Oublier() clears it; only the display name is re-read and re-normalized on each pass. Filtrer
 * and Compter both send each entry through the same acceptance test, so for the same category,
 * search and sources a count matches the filtered list. The typed search is normalized once and
 * reused while it stays the same. The shimmer component registers with a motion registry while
 * enabled and is stepped either by its own Update or by an external driver through Avancer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    using static UI2Stubs;

    // ------------------------------------------------------------------------
    // Les choix de la page « Mes créatures », en pur, côté client.
    //
    // Chaque créature reçoit une fiche calculée une bonne fois pour toutes et
    // gardée jusqu'à Oublier() ; seul son nom est relu à chaque passage.
    // ------------------------------------------------------------------------
    public static class UI2CategoriesDesCreatures
    {
        /// <summary>
        /// Lookups keyed by creature identifier, each of which may be null: FicheDe then uses the
        /// identifier as the name, an empty slug and false flags, and a null estRetiree means
        /// nothing is hidden.
        /// </summary>
        public sealed class Sources
        {
            public Func<string, bool> estDeBase;
            public Func<string, bool> estUneCreation;
            public Func<string, string> nom;
            public Func<string, string> slug;
            public Func<string, bool> estRetiree;
        }

        // Les slugs mis en avant, dans l'ordre de la page.
        public static readonly string[] SlugsALaUne =
        {
            "renard_w1_3",
            "un_dragon_violet_avec_de_a80c11",
            "pieuvre_suite",
            "grenouille",
            "panda",
            "un_petit_pangolin_doré_a_7be177"
        };

        /// <summary>
        /// The sources used by every overload that takes no Sources argument. Cached records are
        /// tied to a Sources instance by reference, so passing another instance rebuilds the record
        /// for an identifier.
        /// </summary>
        public static readonly Sources DuJeu = new Sources
        {
            estDeBase = EstDeBaseDansLeJeu,
            estUneCreation = UI2Resultat.EstUneCreationDuJoueur,
            nom = UI2Resultat.NomDansMesVues,
            slug = UI2CreatureCatalog.IdentifiantStable,
            estRetiree = UI2ContenuRetire.CreatureMasquee
        };

        // --- la mémoire des calculs ---------------------------------------

        private sealed class Fiche
        {
            /// <summary>
            /// FicheDe reuses this record only when the exact same Sources instance is passed
            /// again.
            /// </summary>
            public Sources sources;
            /// <summary>
            /// The last raw name seen, compared ordinally on each lookup to decide whether
            /// nomNormalise must be recomputed.
            /// </summary>
            public string nomBrut;
            public string nomNormalise;
            /// <summary>
            /// Like deBase and creation, fixed when the record is built and only refreshed after
            /// Oublier() or a change of Sources instance.
            /// </summary>
            public string slug;
            public bool deBase;
            public bool creation;
        }

        /// <summary>
        /// Keys are compared ordinally, so identifiers that differ only in case get separate
        /// records; entries are only removed by Oublier().
        /// </summary>
        private static readonly Dictionary<string, Fiche> fiches =
            new Dictionary<string, Fiche>(StringComparer.Ordinal);

        // La recherche tapée, normalisée une fois.
        private static string rechercheNormalisee = string.Empty;
        /// <summary>
        /// Null until the first non-empty search; with rechercheNormalisee it forms a one-entry
        /// cache.
        /// </summary>
        private static string rechercheBrute;

        /// <summary>
        /// Counts records built, including rebuilds caused by a different Sources instance;
        /// renormalizing a changed name does not count. Reset by Oublier().
        /// </summary>
        public static int FichesCalculees { get; private set; }

        // ------------------------------------------------------------------------
        // L'onglet, la recherche tapée, et le résultat.
        // ------------------------------------------------------------------------

        public enum Categorie
        {
            /// <summary>
            /// No category restriction, but creation placeholders and hidden creatures are still
            /// excluded and the search still applies.
            /// </summary>
            Toutes,
            DeBase,
            /// <summary>
            /// Decided by the entry's own nouvelle flag rather than the cache, so an owned entry
            /// without an identifier can match when no search is typed.
            /// </summary>
            Nouvelles,
            MesCreations
        }

        public static void Filtrer(IList<CreatureDuRoster> roster, Categorie categorie, string recherche, List<CreatureDuRoster> sortie)
        {
            Filtrer(roster, categorie, recherche, sortie, DuJeu);
        }

        /// <summary>
        /// The output is cleared first, so a null roster leaves it empty rather than holding stale
        /// entries; a null output makes the call do nothing. Accepted entries keep their roster
        /// order.
        /// </summary>
        public static void Filtrer(IList<CreatureDuRoster> roster, Categorie categorie, string recherche, List<CreatureDuRoster> sortie, Sources sources)
        {
            if (sortie == null) return;
            sortie.Clear();
            if (roster == null) return;

            // Normalized once before the loop so every entry is compared against the same string.
            string cherche = RechercheNormalisee(recherche);

            // Même ordre que la liste.
            for (int i = 0; i < roster.Count; i++)
            {
                CreatureDuRoster entree = roster[i];
                if (Retient(entree, categorie, cherche, sources))
                    sortie.Add(entree);
            }
        }

        /// <summary>
        /// Counts with no search text, so the number reflects the whole category whatever the user
        /// has typed.
        /// </summary>
        public static int Compter(IList<CreatureDuRoster> roster, Categorie categorie)
        {
            return Compter(roster, categorie, null, DuJeu);
        }

        /// <summary>
        /// Same test as Filtrer without building a list; a null roster gives 0.
        /// </summary>
        public static int Compter(IList<CreatureDuRoster> roster, Categorie categorie, string recherche, Sources sources)
        {
            if (roster == null) return 0;
            string cherche = RechercheNormalisee(recherche);

            int compte = 0;
            for (int i = 0; i < roster.Count; i++)
                if (Retient(roster[i], categorie, cherche, sources))
                    compte++;
            return compte;
        }

        // ------------------------------------------------------------------------
        // « À la une » : une créature possédée par slug de la page, cherchée par
        // son slug ou son identifiant, jamais par rang de catalogue. Une
        // créature masquée n'y entre pas.
        // ------------------------------------------------------------------------

        public static void ALaUne(IList<CreatureDuRoster> roster, List<CreatureDuRoster> sortie)
        {
            ALaUne(roster, sortie, DuJeu);
        }

        /// <summary>
        /// For each slug in SlugsALaUne, takes the first owned entry whose cached slug or raw
        /// identifier equals it, so the output holds at most one entry per slug, in page order.
        /// Example: with owned "panda" and "grenouille" anywhere in the roster, the result is
        /// grenouille then panda.
        /// </summary>
        public static void ALaUne(IList<CreatureDuRoster> roster, List<CreatureDuRoster> sortie, Sources sources)
        {
            if (sortie == null) return;
            sortie.Clear();
            if (roster == null) return;

            // Ce que la page montre, dans l'ordre de la page.
            for (int s = 0; s < SlugsALaUne.Length; s++)
            {
                string slug = SlugsALaUne[s];

                for (int i = 0; i < roster.Count; i++)
                {
                    CreatureDuRoster entree = roster[i];
                    // Only owned entries with an identifier are considered, so other entries never
                    // create cache records here.
                    if (entree.etat != EtatDeVignette.Possedee) continue;
                    if (string.IsNullOrEmpty(entree.identifiant)) continue;

                    Fiche fiche = FicheDe(entree.identifiant, sources);
                    if (string.Equals(fiche.slug, slug, StringComparison.Ordinal)
                        || string.Equals(entree.identifiant, slug, StringComparison.Ordinal))
                    {
                        // A hidden match also ends the scan for this slug, so that slug
                        // contributes nothing rather than a later match.
                        if (sources.estRetiree != null && sources.estRetiree(entree.identifiant)) break;
                        sortie.Add(entree);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// True when each entry is either owned or a creation placeholder; any other state gives
        /// false, and a null or empty roster gives true.
        /// </summary>
        public static bool PossedeesEgaleToutes(IList<CreatureDuRoster> roster)
        {
            if (roster == null) return true;

            for (int i = 0; i < roster.Count; i++)
            {
                EtatDeVignette etat = roster[i].etat;
                if (etat == EtatDeVignette.Creation || etat == EtatDeVignette.Possedee) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Needed whenever slugs or category flags may have changed, since cached records never
        /// refresh those fields on their own.
        /// </summary>
        public static void Oublier()
        {
            fiches.Clear();
            rechercheBrute = null;
            rechercheNormalisee = string.Empty;
            FichesCalculees = 0;
        }

        // ------------------------------------------------------------------------
        // Le texte sans espaces autour, en minuscules et sans accents.
        // ------------------------------------------------------------------------
        public static string NormaliserPourLaRecherche(string texte)
        {
            // Null, empty or whitespace-only text all give an empty string, which Retient treats
            // as no search.
            if (string.IsNullOrEmpty(texte)) return string.Empty;

            string dechire = texte.Trim();
            if (dechire.Length == 0) return string.Empty;

            // The extra room covers the letters that fold into two characters (æ, œ, ß).
            var sortie = new StringBuilder(dechire.Length + 4);
            for (int i = 0; i < dechire.Length; i++)
            {
                // Lowercasing first lets uppercase accented letters fold too: "  Éléphant "
                // becomes "elephant".
                char c = char.ToLowerInvariant(dechire[i]);
                string pli = Pli(c);
                if (pli != null) sortie.Append(pli);
                else sortie.Append(c);
            }
            return sortie.ToString();
        }

        /// <summary>
        /// Maps a lowercase accented Latin letter to its base letter, or a ligature to two letters;
        /// returns null for anything else, which the caller appends unchanged.
        /// </summary>
        private static string Pli(char c)
        {
            switch (c)
            {
                case 'à': case 'á': case 'â': case 'ã': case 'ä': case 'å':
                case 'ā': case 'ă': case 'ą':
                    return "a";
                case 'æ': return "ae";
                case 'ç': case 'ć': case 'ĉ': case 'ċ': case 'č':
                    return "c";
                case 'ď': case 'đ': return "d";
                case 'è': case 'é': case 'ê': case 'ë': case 'ē': case 'ĕ':
                case 'ė': case 'ę': case 'ě':
                    return "e";
                case 'ĝ': case 'ğ': case 'ġ': case 'ģ': return "g";
                case 'ĥ': case 'ħ': return "h";
                case 'ì': case 'í': case 'î': case 'ï': case 'ĩ': case 'ī':
                case 'ĭ': case 'į': case 'ı':
                    return "i";
                case 'ĵ': return "j";
                case 'ķ': return "k";
                case 'ĺ': case 'ļ': case 'ľ': case 'ŀ': case 'ł':
                    return "l";
                case 'ñ': case 'ń': case 'ņ': case 'ň':
                    return "n";
                case 'ò': case 'ó': case 'ô': case 'õ': case 'ö': case 'ø':
                case 'ō': case 'ŏ': case 'ő':
                    return "o";
                case 'œ': return "oe";
                case 'ŕ': case 'ŗ': case 'ř': return "r";
                case 'ś': case 'ŝ': case 'ş': case 'š': return "s";
                case 'ß': return "ss";
                case 'ţ': case 'ť': case 'ŧ': return "t";
                case 'ù': case 'ú': case 'û': case 'ü': case 'ũ': case 'ū':
                case 'ŭ': case 'ů': case 'ű': case 'ų':
                    return "u";
                case 'ŵ': return "w";
                case 'ý': case 'ÿ': case 'ŷ': return "y";
                case 'ź': case 'ż': case 'ž': return "z";
                default: return null;
            }
        }

        // ------------------------------------------------------------------------

        private static bool Retient(CreatureDuRoster entree, Categorie categorie, string cherche, Sources sources)
        {
            // Creation placeholders are rejected before anything else, so they appear in no list
            // and no count, even under Toutes.
            if (entree.etat == EtatDeVignette.Creation) return false;   // « … » n'est pas un résultat, ni Compter
            bool possedee = entree.etat == EtatDeVignette.Possedee;
            // An entry without an identifier gets no record: it can only pass Toutes or Nouvelles,
            // and only with an empty search, since the name test needs a record.
            Fiche fiche = string.IsNullOrEmpty(entree.identifiant) ? null : FicheDe(entree.identifiant, sources);

            // Une créature masquée ne prend part ni aux compteurs ni au filtre.
            if (fiche != null && sources.estRetiree != null && sources.estRetiree(entree.identifiant))
                return false;

            switch (categorie)
            {
                case Categorie.DeBase:
                    // Une créature possédée sans fiche n'est pas de base.
                    if (!possedee || fiche == null || !fiche.deBase) return false;
                    break;
                case Categorie.Nouvelles:
                    if (!possedee || !entree.nouvelle) return false;
                    break;
                case Categorie.MesCreations:
                    if (!possedee || fiche == null || !fiche.creation) return false;
                    break;
            }

            // Both sides are normalized, so an ordinal substring test is enough: "eleph" matches
            // "Éléphant".
            if (cherche.Length == 0) return true;
            return fiche != null && fiche.nomNormalise.IndexOf(cherche, StringComparison.Ordinal) >= 0;
        }

        // Le nom est relu à chaque appel et renormalisé s'il a changé ; le slug
        // et les catégories sont figés à la création de la fiche.
        private static Fiche FicheDe(string identifiant, Sources sources)
        {
            Fiche fiche;

            // The name is read on every call, even on a cache hit; a null name becomes empty so
            // normalization and comparison never see null.
            string nom = sources.nom != null ? sources.nom(identifiant) : identifiant;
            if (nom == null) nom = string.Empty;

            // A record built with a different Sources instance is not reused and is overwritten
            // below.
            if (fiches.TryGetValue(identifiant, out fiche) && ReferenceEquals(fiche.sources, sources))
            {
                if (!string.Equals(fiche.nomBrut, nom, StringComparison.Ordinal))
                {
                    fiche.nomBrut = nom;
                    fiche.nomNormalise = NormaliserPourLaRecherche(nom);
                }
                return fiche;
            }

            fiche = new Fiche
            {
                sources = sources,
                nomBrut = nom,
                nomNormalise = NormaliserPourLaRecherche(nom),
                slug = sources.slug != null ? (sources.slug(identifiant) ?? string.Empty) : string.Empty,
                deBase = sources.estDeBase != null && sources.estDeBase(identifiant),
                creation = sources.estUneCreation != null && sources.estUneCreation(identifiant)
            };
            fiches[identifiant] = fiche;
            FichesCalculees++;
            return fiche;
        }

        /// <summary>
        /// Only the last search is remembered, so alternating between two texts renormalizes on
        /// every call; an empty search returns early and leaves the cache untouched.
        /// </summary>
        private static string RechercheNormalisee(string recherche)
        {
            if (string.IsNullOrEmpty(recherche)) return string.Empty;
            // Même texte que le passage d'avant : aucune nouvelle normalisation.
            if (!string.Equals(recherche, rechercheBrute, StringComparison.Ordinal))
            {
                rechercheBrute = recherche;
                rechercheNormalisee = NormaliserPourLaRecherche(recherche);
            }
            return rechercheNormalisee;
        }

        // Les créatures de la forme studio, plus le catalogue de base embarqué.
        private static bool EstDeBaseDansLeJeu(string identifiant)
        {
            // Studio-form creatures count as base first; otherwise the base list is scanned
            // linearly with ordinal comparison.
            if (UI2CreaturesDeStudio.EstDeLaFormeStudio(identifiant)) return true;

            IList<string> base_ = CreaturesDeBase;
            for (int i = 0; i < base_.Count; i++)
                if (string.Equals(base_[i], identifiant, StringComparison.Ordinal)) return true;
            return false;
        }
    }

    // ========================================================================
    // Le miroitement des vignettes squelette : après un court délai, un reflet
    // traverse la vignette de gauche à droite puis s'efface, en boucle, tant
    // que la page est visible.
    //
    // Inscrit à la discipline de mouvement comme une animation d'attente.
    // ========================================================================
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class UI2MiroitementDesSquelettes : MonoBehaviour, UI2Mouvement.ISource
    {
        /// <summary>
        /// An alpha above .5 on this group is what counts as shown.
        /// </summary>
        public CanvasGroup groupe;
        /// <summary>
        /// Moved horizontally across this component's own rect while the image is enabled.
        /// </summary>
        public RectTransform reflet;
        public Image image;

        public string Nom { get { return "UI2MiroitementDesSquelettes"; } }
        public UI2Mouvement.Famille Famille { get { return UI2Mouvement.Famille.Attente; } }
        /// <summary>
        /// True only during the sweeping part of the cycle, when Poser has enabled the image.
        /// </summary>
        public bool Vivante { get { return image != null && image.enabled; } }

        /// <summary>
        /// Seconds accumulated while shown; reset to zero on enable and whenever the page is not
        /// shown.
        /// </summary>
        [NonSerialized] private float depuis;

        private bool Montre
        {
            get
            {
                // Hidden when the group is missing, its alpha is .5 or less, or the motion regime
                // is disabled.
                return groupe != null && groupe.alpha > .5f && UI2Motion.RegimeClair != UI2Motion.Regime.Desactive;
            }
        }

        private void OnEnable()
        {
            // Resetting here makes each enable start again with the 0.4 s delay and the image off.
            UI2Mouvement.Inscrire(this);
            depuis = 0f;
            Poser(false, 0f);
        }

        private void OnDisable()
        {
            UI2Mouvement.Retirer(this);
            Poser(false, 0f);
        }

        private void Update()
        {
            // In edit mode and while an external driver steps motion, Update does nothing and the
            // driver calls Avancer instead.
            if (!Application.isPlaying || UI2Mouvement.PiloteParLeBanc) return;
            Avancer(UI2Mouvement.PasDeTemps);
        }

        public void Avancer(float pas)
        {
            if (!Montre)
            {
                depuis = 0f;
                Poser(false, 0f);
                return;
            }

            depuis += pas;
            // Un temps de latence, puis un cycle de deux secondes qui revient tout seul.
            float cycle = depuis - .4f;
            if (cycle < 0f) { Poser(false, 0f); return; }

            float periode = 2f;
            float rotation = Mathf.Repeat(cycle, periode);
            // Each 2 s period is a 1.2 s sweep followed by 0.8 s with the image off.
            if (rotation >= 1.2f) { Poser(false, 0f); return; }

            Poser(true, rotation / 1.2f);
        }

        public void Suspendre(bool suspendue)
        {
        }

        private void Poser(bool visible, float t)
        {
            // The image is toggled only when its state differs; the position is only updated while
            // visible.
            if (image != null && image.enabled != visible) image.enabled = visible;
            if (!visible || reflet == null) return;

            RectTransform bas = (RectTransform)transform;
            float largeurReflet = reflet.rect.width;
            // The reflection runs from half its width below 0 to half its width past the rect's
            // width: 40 wide on 200 gives -20 to 220, and t 0.5 gives 100.
            float x = Mathf.Lerp(-largeurReflet * .5f, bas.rect.width + largeurReflet * .5f, t);
            reflet.anchoredPosition = new Vector2(x, 0f);
        }
    }
}
