using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une entree de <c>ui2-atelier</c> : un dossier depose ou un brouillon de l'atelier. Le
    /// gabarit en porte les deux sorties et on part de <c>L'un</c> ou de <c>L'autre</c> : ce
    /// composant ne retient rien de l'etat d'un pays ni de celui d'un brouillon, il prend les
    /// chaines qu'on lui passe tout faites.
    /// </summary>
    public sealed class UI2LigneDAtelier : MonoBehaviour
    {
        /// <summary>
        /// Ce que la ligne represente. <c>Dossier</c> est l'ouverture passive du dossier,
        /// <c>Brouillon</c> l'ouverture pour reprendre, <c>Envoi</c> le depot en cours,
        /// <c>Cadeau</c> un dossier offert par le studio.
        /// </summary>
        public enum Sorte { Dossier, Brouillon, Envoi, Cadeau }

        /// <summary>Les glyphes que le menu sait servir, dans l'ordre de ses tableaux.</summary>
        public static readonly string[] Glyphes =
        {
            "Files",
            "Sparkle",
            "FolderSimple",
            "Wrench",
            "CheckEpais",
            "Gift",
            "PaperPlaneTilt",
            "Hourglass",
            "NotePencil",
            "CalendarBlank",
            "Pause",
            "X",
            "TroisD"
        };

        public UI2Surface fond;
        public GameObject aureole;

        public UI2Surface vignette;
        /// <summary>Le glyphe pose sur la vignette.</summary>
        public Image glyphe;
        /// <summary>L'apercu de la vignette, masque a chaque pose.</summary>
        public Image apercu;

        public TextMeshProUGUI titre;
        /// <summary>
        /// La ligne de dessous : le genre et l'emplacement.
        /// </summary>
        public TextMeshProUGUI sousTitre;
        public UI2Surface chip;
        public Image chipGlyphe;
        public TextMeshProUGUI chipTexte;
        /// <summary>
        /// La date de la decision quand elle est proche, ou la date de conservation d'un brouillon.
        /// </summary>
        public TextMeshProUGUI echeance;
        public UI2ButtonStyle boutonOuvrir;
        public UI2ButtonStyle boutonReprendre;
        public UI2ButtonStyle boutonSupprimer;

        /// <summary>Parallele a <see cref="Glyphes"/> et rempli dans le meme ordre.</summary>
        public Sprite[] glyphes;
        private string langue = string.Empty;

        // ----- L'identite de la ligne dans la colonne de cette ouverture -----

        /// <summary>Ce que pose le dernier appel, pour que le menu sache quelle ligne il a touchee.</summary>
        public Sorte SorteCourante { get; private set; }

        /// <summary>
        /// La cle de reprise du dossier ou l'identifiant du brouillon.
        /// </summary>
        public string Cle { get; private set; }

        /// <summary>
        /// Vrai quand la ligne attend le joueur.
        /// </summary>
        public bool AttendLeJoueur { get; private set; }

        // ----- Le dossier -----

        /// <summary>
        /// Pose un dossier depose sur la ligne.
        /// </summary>
        public void PoserLeDossier(UI2Creation.Dossier dossier, DateTime maintenantLocal,
                                   bool apercuCompact)
        {
            // The language is read again on every pose, so a row reused after a language change is
            // written in the new language.
            langue = UI2Strings.CurrentLanguageCode();

            SorteCourante = dossier != null && dossier.instantane.origine == UI2CreationContrat.Origine.CadeauDuStudio
                ? Sorte.Cadeau
                : Sorte.Dossier;
            Cle = dossier != null ? dossier.Identifiant : string.Empty;
            // Un envoi en vol n'est plus le dossier que le serveur garde : on le prend pour ce
            // qu'il est et on retient la cle qu'il attend pour la reprise.
            if (dossier != null && !dossier.instantane.servi)
            {
                // Checked after the gift test, so an unserved snapshot always shows as Envoi even
                // when its origin is the studio gift.
                SorteCourante = Sorte.Envoi;
                // The resume key replaces the identifier; a missing key becomes an empty string,
                // never null.
                Cle = dossier.clefDeReprise ?? string.Empty;
            }
            // AttendLeJoueur is set before the chip so the same value drives both the property and
            // the chip call.
            AttendLeJoueur = UI2AtelierPresentation.EstATonTour(dossier);

            Ecrire(titre, UI2AtelierPresentation.TitreDuDossier(dossier, langue));
            Ecrire(sousTitre, SousTitreDe(dossier));

            string terme = UI2AtelierPresentation.TermeDEtat(dossier);
            PoserLeChip(UI2Strings.Resolve(terme, langue, string.Empty),
                        GlypheDuChip(dossier),
                        AttendLeJoueur);
            PoserLaVignette(UI2AtelierPresentation.GlypheDeVignette(dossier));
            PoserLEcheance(dossier, maintenantLocal);

            Montrer(boutonOuvrir, true);
            Montrer(boutonReprendre, false);
            Montrer(boutonSupprimer, false);
            if (aureole != null) aureole.SetActive(false);
        }

        // ----- Le brouillon -----

        /// <summary>
        /// Pose un brouillon sur la ligne.
        /// </summary>
        public void PoserLeBrouillon(UI2Creation.Brouillon brouillon, DateTime maintenantLocal,
                                     bool premier)
        {
            langue = UI2Strings.CurrentLanguageCode();

            SorteCourante = Sorte.Brouillon;
            Cle = brouillon != null ? brouillon.id : string.Empty;
            AttendLeJoueur = false;

            // A null draft falls back to the default content, so the title and subtitle below
            // still run on empty fields.
            UI2CreationContrat.ContenuDeBrouillon contenu = brouillon != null
                ? brouillon.contenu
                : default(UI2CreationContrat.ContenuDeBrouillon);

            string titreBrouillon = !string.IsNullOrEmpty(contenu.nomPrive)
                ? contenu.nomPrive
                : UI2AtelierPresentation.NomPropose(contenu.idee);
            if (string.IsNullOrEmpty(titreBrouillon))
            {
                // Last fallback when neither the private name nor the proposed name gives text.
                titreBrouillon = UI2Strings.Resolve("ui2_at_nom_par_defaut", langue, "My idea");
            }
            Ecrire(titre, titreBrouillon);
            Ecrire(sousTitre, SousTitreDuContenu(contenu));

            string terme = TermeDEnregistrement(brouillon);
            // Unlike the default branch of TermeDEnregistrement, the draft row itself never shows
            // "unavailable": it is shown as not saved.
            if (terme == "ui2_at_brouillons_indisponibles") terme = "ui2_at_non_enregistre";
            PoserLeChip(UI2Strings.Resolve(terme, langue, string.Empty),
                        "NotePencil",
                        false);
            PoserLaVignette("NotePencil");
            if (echeance != null)
            {
                // The date line only appears when the server gave an expiry; otherwise it is
                // hidden so an old date from a reused row cannot stay.
                bool expire = brouillon != null && brouillon.expireServi;
                echeance.gameObject.SetActive(expire);
                if (expire)
                {
                    echeance.text = UI2Strings.Format(
                        "ui2_at_conserve_jusqu_au", langue, "Kept until {0}",
                        UI2AtelierPresentation.Date(brouillon.expireLe, langue,
                                                    maintenantLocal));
                }
            }

            // A draft offers resume and delete instead of open, which is why Principal picks the
            // resume button for Brouillon.
            Montrer(boutonOuvrir, false);
            Montrer(boutonReprendre, true);
            Montrer(boutonSupprimer, true);
            if (aureole != null) aureole.SetActive(false);
        }

        /// <summary>
        /// Le terme du chip d'un brouillon selon ce que le menu sait de son enregistrement.
        /// </summary>
        public static string TermeDEnregistrement(UI2Creation.Brouillon brouillon)
        {
            // Any state not listed falls to the default branch; "unavailable" is returned only
            // when account rights are served but the workshop contract is not.
            if (brouillon == null) return "ui2_at_non_enregistre";
            switch (brouillon.enregistrement)
            {
                case UI2Creation.EtatDEnregistrement.Enregistre:
                    return "ui2_at_brouillon_enregistre";
                case UI2Creation.EtatDEnregistrement.Enregistrement:
                    return "ui2_at_enregistrement";
                case UI2Creation.EtatDEnregistrement.Conflit:
                    return "ui2_at_deux_versions";
                case UI2Creation.EtatDEnregistrement.Echu:
                    return "ui2_at_brouillon_echu";
                case UI2Creation.EtatDEnregistrement.Fige:
                    return "ui2_at_envoi_en_cours";
                case UI2Creation.EtatDEnregistrement.Limite:
                    return "ui2_at_non_enregistre";
                default:
                    return UI2Creation.DroitsServisPourLeCompte && !UI2Creation.ContratDeLAtelierServi
                        ? "ui2_at_brouillons_indisponibles"
                        : "ui2_at_non_enregistre";
            }
        }

        /// <summary>Le genre puis, pour un monument, l'emplacement.</summary>
        private string SousTitreDe(UI2Creation.Dossier dossier)
        {
            if (dossier == null) return string.Empty;
            bool creature = dossier.Sujet == UI2Creation.Sujet.Creature;
            string genre = UI2Strings.Resolve(UI2AtelierPresentation.TermeDuGenre(creature), langue,
                                              string.Empty);
            // Creatures and unserved snapshots stop at the genre; only a served monument adds its
            // placement.
            if (creature || !dossier.instantane.servi) return genre;

            string emplacement = UI2AtelierPresentation.TermeDeLEmplacement(
                dossier.instantane.emplacement);
            if (emplacement.Length == 0) return genre;
            return UI2Strings.Format("ui2_at_point_median", langue, "{0} · {1}", genre,
                                     UI2Strings.Resolve(emplacement, langue, string.Empty));
        }

        /// <summary>Le genre, l'emplacement et le tier d'un brouillon, selon ses servis.</summary>
        private string SousTitreDuContenu(UI2CreationContrat.ContenuDeBrouillon contenu)
        {
            // Without a served genre the subtitle stays empty, even if a tier name exists.
            if (!contenu.genreServi) return string.Empty;
            bool creature = contenu.genre == UI2CreationContrat.Genre.Creature;
            string ligne = UI2Strings.Resolve(UI2AtelierPresentation.TermeDuGenre(creature), langue,
                                              string.Empty);
            string emplacement = UI2AtelierPresentation.TermeDeLEmplacement(contenu.emplacement);
            if (!creature && emplacement.Length > 0)
            {
                ligne = UI2Strings.Format("ui2_at_point_median", langue, "{0} · {1}", ligne,
                                          UI2Strings.Resolve(emplacement, langue, string.Empty));
            }
            if (!string.IsNullOrEmpty(contenu.nomDuTier))
            {
                // The tier is appended last and uppercased with the invariant culture, so its
                // casing does not depend on the player's locale.
                ligne = UI2Strings.Format("ui2_at_point_median", langue, "{0} · {1}", ligne,
                                          contenu.nomDuTier.ToUpperInvariant());
            }
            return ligne;
        }

        // ----- L'etat -----

        private static string GlypheDuChip(UI2Creation.Dossier dossier)
        {
            switch (UI2AtelierPresentation.PresentationDe(dossier))
            {
                case UI2AtelierPresentation.Presentation.Dessins:
                    return "Sparkle";
                case UI2AtelierPresentation.Presentation.Avis:
                    return "CheckEpais";
                case UI2AtelierPresentation.Presentation.Revelation:
                    return "Sparkle";
                case UI2AtelierPresentation.Presentation.Issue:
                    // A withdrawn outcome shows a cross; every other outcome shows the folder.
                    return UI2AtelierPresentation.IssueDe(dossier) == UI2AtelierPresentation.Issue.Retiree
                        ? "X"
                        : "FolderSimple";
                case UI2AtelierPresentation.Presentation.Cadeau:
                    return "Gift";
                default:
                    // The pause glyph needs a served snapshot whose workshop is paused; everything
                    // else still pending shows the hourglass.
                    return dossier != null && dossier.instantane.servi
                           && dossier.instantane.attente == UI2CreationContrat.RaisonDAttente.AtelierEteint
                        ? "Pause"
                        : "Hourglass";
            }
        }

        private void PoserLEcheance(UI2Creation.Dossier dossier, DateTime maintenantLocal)
        {
            if (echeance == null) return;

            DateTime limite;
            bool aLimite;
            // The deadline shows only when one exists and is near; the local time is turned to UTC
            // for that check, while the displayed date keeps the local time.
            bool afficher = UI2AtelierPresentation.EcheanceDeDecision(dossier, out limite,
                                                                      out aLimite)
                            && UI2AtelierPresentation.EcheanceProche(limite,
                                                                     maintenantLocal.ToUniversalTime());
            // Always set, so a row that no longer has a near deadline hides the previous one.
            echeance.gameObject.SetActive(afficher);
            if (afficher)
            {
                string date = UI2AtelierPresentation.Date(limite, langue, maintenantLocal);
                echeance.text = UI2Strings.Format("ui2_at_avant_le", langue, "Before {0}", date);
            }
        }

        private void PoserLeChip(string texte, string glypheDuChip, bool attente)
        {
            Ecrire(chipTexte, texte);
            if (chipGlyphe != null)
            {
                Sprite piece = Glyphe(glypheDuChip);
                chipGlyphe.sprite = piece;
                // The image is turned off when the name has no sprite, rather than drawing an
                // empty or stale sprite.
                chipGlyphe.enabled = piece != null;
            }
        }

        // ----- La vignette -----

        /// <summary>
        /// Masque l'apercu et pose le glyphe sur la vignette.
        /// </summary>
        private void PoserLaVignette(string nomDuGlyphe)
        {
            // The preview is hidden on every pose, so a row reused from another entry never keeps
            // its old preview.
            if (apercu != null) apercu.enabled = false;
            if (glyphe != null)
            {
                Sprite piece = Glyphe(nomDuGlyphe);
                glyphe.sprite = piece;
                glyphe.enabled = piece != null;
            }
        }

        private Sprite Glyphe(string nom)
        {
            if (glyphes == null) return null;
            // Stops at the shorter of the two arrays, so a sprite array shorter than the names
            // yields null for the missing ones.
            for (int i = 0; i < Glyphes.Length && i < glyphes.Length; i++)
            {
                if (string.Equals(Glyphes[i], nom, StringComparison.Ordinal)) return glyphes[i];
            }
            return null;
        }

        // ----- La geometrie et le focus -----

        private static void Montrer(UI2ButtonStyle bouton, bool visible)
        {
            // Only toggles when the state changes, avoiding needless activation calls on reused
            // rows.
            if (bouton != null && bouton.gameObject.activeSelf != visible)
            {
                bouton.gameObject.SetActive(visible);
            }
        }

        private static void Ecrire(TextMeshProUGUI texte, string valeur)
        {
            // Text is only reassigned when it differs, which spares a TextMesh Pro rebuild; null
            // is written as empty.
            if (texte != null && !string.Equals(texte.text, valeur, StringComparison.Ordinal))
            {
                texte.text = valeur ?? string.Empty;
            }
        }

        // ----- Ce que la colonne demande -----

        /// <summary>
        /// Le rang de la cle dans la nouvelle liste ; quand elle ne s'y trouve pas, on reste au
        /// rang d'avant, borne a la liste. -1 quand la liste est vide.
        /// </summary>
        public static int RangARefocaliser(string cle, int rangAvant,
                                           IList<string> clesApres)
        {
            // An empty or null list gives -1 so the caller knows there is nothing to focus.
            if (clesApres == null || clesApres.Count == 0) return -1;
            if (!string.IsNullOrEmpty(cle))
            {
                for (int i = 0; i < clesApres.Count; i++)
                {
                    if (string.Equals(clesApres[i], cle, StringComparison.Ordinal)) return i;
                }
            }
            // Key not found: stay on the old rank, clamped. For example rank 7 with a new list of
            // 5 keys gives 4.
            return Mathf.Clamp(rangAvant, 0, clesApres.Count - 1);
        }

        /// <summary>
        /// Le geste touche par un objet selectionne : 0 l'ouverture passive, 1 la reprise,
        /// 2 la suppression, -1 s'il n'est pas de cette ligne.
        /// </summary>
        public int GesteDe(GameObject selection)
        {
            if (selection == null) return -1;
            if (boutonOuvrir != null && selection == boutonOuvrir.gameObject) return 0;
            if (boutonReprendre != null && selection == boutonReprendre.gameObject) return 1;
            return boutonSupprimer != null && selection == boutonSupprimer.gameObject ? 2 : -1;
        }

        /// <summary>
        /// L'objet pour un geste, en retombant sur le principal quand ce geste-la n'est pas
        /// servi sur cette ligne.
        /// </summary>
        public Selectable Geste(int geste)
        {
            UI2ButtonStyle bouton = geste == 2 ? boutonSupprimer
                                 : geste == 1 ? boutonReprendre
                                 : geste == 0 ? boutonOuvrir
                                 : null;
            // A hidden button cannot take focus, so an inactive one falls back to the main button.
            Selectable selectionnable = bouton != null && bouton.gameObject.activeInHierarchy
                ? bouton.GetComponent<Selectable>()
                : null;
            return selectionnable != null ? selectionnable : Principal;
        }

        /// <summary>
        /// Le bouton principal de la ligne : la reprise pour un brouillon, l'ouverture sinon.
        /// Null quand il manque.
        /// </summary>
        public Selectable Principal
        {
            get
            {
                UI2ButtonStyle bouton = SorteCourante == Sorte.Brouillon
                    ? boutonReprendre
                    : boutonOuvrir;
                return bouton != null ? bouton.GetComponent<Selectable>() : null;
            }
        }
    }
}
