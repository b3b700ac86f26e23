/*
 * Fills and lays out the sheet of game modes: a family toggle, an optional footer message and up
 * to four rows. PoserNeutre paints the casual labels with no state. Poser(classe) reads
 * capabilities, squad size, the matchmaking intent and the current ranked season to choose each
 * row's meta text, dimming, checkmark and chevron. Rows are written through PoserLigne, which
 * records LigneCourante, and that index then seeds the focus region's first selection. Each pass
 * ends with MettreEnPage, which stacks the visible children from the top and resizes the panel, so
 * it must run after texts and visibility are set.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2FeuilleDesModes : MonoBehaviour
    {
        public RectTransform panneau;
        public CanvasGroup groupe;
        public TextMeshProUGUI titre;
        public UI2ButtonStyle boutonFermer;
        public UI2BasculeDeFamille bascule;
        public TextMeshProUGUI message;
        /// <summary>
        /// Rows line up by index with UI2ModesScreen.Modes and the term arrays below; index 3 holds
        /// the fourth mode in casual and the leaderboard in ranked.
        /// </summary>
        public UI2LigneDeFeuille[] lignes = new UI2LigneDeFeuille[0];

        [Header("Les dessins")]
        public Sprite[] emblemes = new Sprite[0];
        /// <summary>
        /// Indexed by the tier number that PalierServi computes; a missing entry leaves the mode
        /// emblem in place.
        /// </summary>
        public Sprite[] gemmes = new Sprite[0];
        public UI2RegionDeFocus region;
        public Sprite emblemeClassement;

        [Header("La mise en page (jetons du profil)")]
        public float teteHauteur = 86f;
        public float basculeHauteur = 62f;
        public float basculeJour = 12f;
        public float messageJour = 12f;
        public float ligneJour = 8f;
        public float margeBas = 20f;

        /// <summary>
        /// Indexed like UI2ModesScreen.Modes; each term's fallback sits at the same index in
        /// ReplisDesNoms.
        /// </summary>
        private static readonly string[] TermesDesNoms =
        {
            "ui2_ecrin_mode_ffa_nom", "ui2_ecrin_mode_duos_nom", "ui2_ecrin_mode_trios_nom", "ui2_ecrin_mode_custom_nom"
        };
        private static readonly string[] TermesDesLignes =
        {
            "ui2_ecrin_mode_ffa_ligne", "ui2_ecrin_mode_duos_ligne", "ui2_ecrin_mode_trios_ligne", "ui2_ecrin_mode_custom_ligne"
        };
        private static readonly string[] ReplisDesNoms = { "Free-for-all", "Duos", "Trios", "Custom match" };
        private static readonly string[] ReplisDesLignes = { "Quick match · 6 players", "Teams of 2", "Teams of 3", "Join or host" };
        /// <summary>
        /// Indexed by the tier number from UI2LeaderboardRow.PalierDeLaCleServeur; its length is
        /// the bound checked before this array, ReplisDesPaliers and gemmes are read.
        /// </summary>
        private static readonly string[] TermesDesPaliers =
        {
            "ui2_ecrin_palier_leaf", "ui2_ecrin_palier_coral", "ui2_ecrin_palier_jade",
            "ui2_ecrin_palier_emerald", "ui2_ecrin_palier_master", "ui2_ecrin_palier_legend"
        };
        private static readonly string[] ReplisDesPaliers = { "Leaf", "Coral", "Jade", "Emerald", "Master", "Legend" };

        public bool FamilleMontree { get; private set; }
        /// <summary>
        /// Stays -1 when no row is both current and live.
        /// </summary>
        public int LigneCourante { get; private set; }
        public static bool ClasseOuvert => UI2Capabilities.IsAvailable("ranked");

        public static bool FamilleCouranteClassee
        {
            get
            {
                // Without an active matchmaking intent the session's family decides; with one, the
                // queue type being searched decides.
                if (!UI2Matchmaking.IntentionActive) return UI2Session.FamilleClassee;
                return UI2Matchmaking.TypeDeFileActif == UI2Matchmaking.TypeDeFile.Classee;
            }
        }

        /// <summary>
        /// Neutral casual state: the toggle on its first position, every mode with its default
        /// line, with no checkmark, dimming or chevron, and the footer hidden. Unlike Poser, it
        /// leaves the focus region's entry unchanged.
        /// </summary>
        public void PoserNeutre()
        {
            FamilleMontree = false;
            LigneCourante = -1;
            string langue = UI2Strings.CurrentLanguageCode();
            if (bascule != null) bascule.Poser(0);
            // Bounded by both arrays, so extra rows or extra modes are skipped.
            for (int i = 0; i < lignes.Length && i < UI2ModesScreen.Modes.Length; i++)
            {
                string cle = UI2ModesScreen.Modes[i];
                PoserLigne(i, EmblemeDuMode(i), UI2EcrinScreen.DisqueDuMode(cle),
                           UI2Strings.Resolve(TermesDesNoms[i], langue, ReplisDesNoms[i]),
                           UI2Strings.Resolve(TermesDesLignes[i], langue, ReplisDesLignes[i]),
                           false, false, false);
            }
            if (message != null)
            {
                message.gameObject.SetActive(false);
                message.text = string.Empty;
            }
            MettreEnPage();
        }

        /// <summary>
        /// There are three cases: casual, ranked while ranked is closed, and ranked open. Each case
        /// fills the rows, then the footer, focus entry and layout are set in that order, because
        /// the layout measures the footer text and skips inactive rows.
        /// </summary>
        public void Poser(bool classe)
        {
            FamilleMontree = classe;
            // Reset so a checkmark from an earlier pass cannot reach the focus entry.
            LigneCourante = -1;
            string langue = UI2Strings.CurrentLanguageCode();
            if (bascule != null) bascule.Poser(classe ? 1 : 0);

            // Coche = le mode où l’on va effectivement (intention) ; en famille ≠ intention, pas de coche.
            string modeVise = UI2Matchmaking.ModeActif;
            bool classée = FamilleCouranteClassee;
            // Effectif de l’escouade : la pastille « trop d’amis pour ce mode » et le pied.
            int effectif = UI2Escouade.Party != null
                ? Mathf.Max(1, UI2Escouade.Membres.Count) : 1;
            // Stays empty in casual, which keeps the footer hidden.
            string raisonDuPied = string.Empty;

            if (!classe)
            {
                for (int i = 0; i < lignes.Length && i < UI2ModesScreen.Modes.Length; i++)
                {
                    string cle = UI2ModesScreen.Modes[i];
                    // Closed when the capability of this mode's queue is unavailable.
                    bool ferme = !UI2Capabilities.IsAvailable(UI2ModesScreen.CapaciteDeLaFile(cle));
                    // Only casual queues check team size here. With 3 members and a team size of
                    // 2, 3 > 2 dims the row.
                    bool tropDAmis = UI2ModesScreen.EstFileCasual(cle)
                                     && effectif > UI2ModesScreen.TailleDEquipe(cle);
                    // Closed takes priority over squad too big, which takes priority over the
                    // mode's default line.
                    string meta = ferme ? UI2Strings.Resolve("ui2_ecrin_raison_ferme", langue, "Closed for now")
                                : tropDAmis ? UI2Strings.Resolve("ui2_ecrin_raison_escouade", langue, "Squad too big")
                                : UI2Strings.Resolve(TermesDesLignes[i], langue, ReplisDesLignes[i]);
                    // A row is checked only while the actual intent is casual, whichever tab is
                    // shown.
                    bool courante = !classée && string.Equals(cle, modeVise, System.StringComparison.Ordinal);
                    PoserLigne(i, EmblemeDuMode(i), UI2EcrinScreen.DisqueDuMode(cle),
                               UI2Strings.Resolve(TermesDesNoms[i], langue, ReplisDesNoms[i]),
                               meta, courante, ferme || tropDAmis, false);
                }
            }
            else if (!ClasseOuvert)
            {
                // Classé fermé : le pied dit pourquoi, les trois lignes restent éteintes.
                string raison = UI2ModesDeJeu.Message("ranked");
                // A non-empty message from UI2ModesDeJeu is used before the local fallback.
                raisonDuPied = !string.IsNullOrEmpty(raison)
                    ? raison : UI2Strings.Resolve("ui2_ecrin_classe_ferme", langue, "Ranked isn’t open yet");
                // Only the first three rows are painted; any further row is hidden, and
                // MettreEnPage then skips it.
                for (int i = 0; i < lignes.Length; i++)
                {
                    if (i < 3)
                        PoserLigne(i, EmblemeDuMode(i), UI2Clair.Ecrin.DisqueDuModeClasse,
                                   UI2Strings.Resolve(TermesDesNoms[i], langue, ReplisDesNoms[i]),
                                   string.Empty, false, true, false);
                    else if (lignes[i] != null)
                        lignes[i].Cacher();
                }
            }
            else
            {
                // En escouade, la file classée d’escouade doit être ouverte.
                bool escouadeFermee = effectif > 1
                    && !UI2Capabilities.IsAvailable(UI2FileEscouade.CapabiliteDe(UI2Matchmaking.TypeDeFile.Classee));
                // Two lines joined by a newline; MettreEnPage measures the wrapped height of both.
                if (escouadeFermee)
                    raisonDuPied = UI2Strings.Resolve("ui2_ecrin_classe_escouade_fermee", langue, "In a squad: not open yet")
                                 + "\n" + UI2Strings.Resolve("ui2_ecrin_classe_escouade_conseil", langue, "Play solo or in Casual");
                for (int i = 0; i < 3 && i < lignes.Length; i++)
                {
                    string cle = UI2ModesScreen.Modes[i];
                    Sprite gemme;
                    // Empty when the current season is not for this mode; gemme then stays null
                    // and the mode emblem is used.
                    string palier = PalierServi(cle, langue, out gemme);
                    bool capFermee = !UI2Capabilities.IsAvailable(
                        UI2ModesScreen.CapaciteDeLaFile(UI2Matchmaking.TypeDeFile.Classee, cle));
                    // Unlike casual, team size is checked for every ranked mode.
                    bool tropDAmis = effectif > UI2ModesScreen.TailleDEquipe(cle);
                    // When the squad queue is closed, the row shows only the tier, which may be
                    // empty, because the footer gives the reason. Otherwise the order is not open,
                    // then squad too big, then tier, then the default line.
                    string meta = escouadeFermee ? palier
                                : capFermee ? UI2Strings.Resolve("ui2_ecrin_raison_pas_ouvert", langue, "Not open for now")
                                : tropDAmis ? UI2Strings.Resolve("ui2_ecrin_raison_escouade", langue, "Squad too big")
                                : palier.Length > 0 ? palier : UI2Strings.Resolve(TermesDesLignes[i], langue, ReplisDesLignes[i]);
                    bool courante = classée && string.Equals(cle, modeVise, System.StringComparison.Ordinal);
                    PoserLigne(i, gemme != null ? gemme : EmblemeDuMode(i), UI2Clair.Ecrin.DisqueDuModeClasse,
                               UI2Strings.Resolve(TermesDesNoms[i], langue, ReplisDesNoms[i]),
                               meta, courante, escouadeFermee || capFermee || tropDAmis, false);
                }
                // Le classement : une ligne de plus, avec son chevron quand il est ouvert.
                if (lignes.Length > 3 && lignes[3] != null)
                {
                    // The leaderboard row is never checked, and PoserLigne drops its chevron when
                    // the row is dimmed.
                    bool ouvert = UI2Capabilities.IsAvailable("leaderboard");
                    PoserLigne(3, emblemeClassement, UI2Clair.Ecrin.DisqueDuModeClasse,
                               UI2Strings.Resolve("ui2_ecrin_classement_nom", langue, "Leaderboard"),
                               ouvert ? UI2Strings.Resolve("ui2_ecrin_classement_ligne", langue, "Top players")
                                      : UI2Strings.Resolve("ui2_ecrin_raison_pas_ouvert", langue, "Not open for now"),
                               false, !ouvert, true);
                }
            }
            if (message != null)
            {
                // Shown only when a reason was set; MettreEnPage skips a hidden footer.
                message.gameObject.SetActive(raisonDuPied.Length > 0);
                message.text = raisonDuPied;
            }
            DeclarerLEntreeDeLaRegion();
            MettreEnPage();
        }

        // La région de focus entre par la ligne courante, sinon par la première ligne vivante.
        private void DeclarerLEntreeDeLaRegion()
        {
            if (region == null) return;
            // The index only points at a live row, but EntreeDe checks again because the button
            // may not be interactable.
            Selectable entree = LigneCourante >= 0 ? EntreeDe(lignes[LigneCourante]) : null;
            for (int i = 0; entree == null && i < lignes.Length; i++)
                entree = EntreeDe(lignes[i]);
            // With no usable row, the previous premiereSelection is kept.
            if (entree != null) region.premiereSelection = entree;
        }

        private static Selectable EntreeDe(UI2LigneDeFeuille ligne)
        {
            // A row is an entry only if it exists, is active, is not dimmed, and its button's
            // Selectable is interactable.
            if (ligne == null || ligne.bouton == null || !ligne.gameObject.activeSelf || ligne.Eteinte)
                return null;
            Selectable entree = ligne.bouton.GetComponent<Selectable>();
            return entree != null && entree.interactable ? entree : null;
        }

        private void PoserLigne(int i, Sprite sprite, Color disque, string nom, string meta,
                                bool courante, bool eteinte, bool chevron)
        {
            // Indices out of range and empty slots are ignored.
            UI2LigneDeFeuille ligne = i < lignes.Length ? lignes[i] : null;
            if (ligne == null) return;
            ligne.Poser(sprite, disque, nom, meta, courante, eteinte);
            // A dimmed row never shows a chevron.
            ligne.MontrerLeChevron(chevron && !eteinte);
            // Only a current row that is not dimmed becomes LigneCourante; a dimmed one leaves it
            // at -1.
            if (courante && !eteinte) LigneCourante = i;
        }

        private Sprite EmblemeDuMode(int i)
        {
            // Null when the sprite array is shorter than the mode list.
            return emblemes == null || i >= emblemes.Length ? null : emblemes[i];
        }

        // Palier et cote du mode classé, servis par la saison courante ; vide si la saison
        // ne porte pas ce mode.
        public string PalierServi(string cle, string langue, out Sprite gemme)
        {
            // Assigned first so that every early return leaves gemme null.
            gemme = null;
            UI2SaisonClassee.Donnees s;
            // Returns empty when the season can't be read, none is current, or it belongs to
            // another mode.
            if (!UI2SaisonClassee.TryLire(out s) || !s.aUneSaisonCourante
                || !string.Equals(s.mode, cle, System.StringComparison.Ordinal))
                return string.Empty;
            int palier = UI2LeaderboardRow.PalierDeLaCleServeur(s.rangCourant);
            if (palier < 0 || palier >= TermesDesPaliers.Length) return string.Empty;
            // A missing gem entry gives null, and the caller falls back to the mode emblem.
            gemme = gemmes != null && palier < gemmes.Length ? gemmes[palier] : null;
            // With the fallback texts, tier 2 and a rating of -5 give "Jade · 0 points", because
            // the rating is clamped at zero.
            return UI2Strings.Format("ui2_ecrin_palier_points", langue, "{0} · {1} points",
                UI2Strings.Resolve(TermesDesPaliers[palier], langue, ReplisDesPaliers[palier]),
                UI2HubScreen.Nombre(Mathf.Max(0, s.coteCourante)));
        }

        // Le nom du palier servi seul, sans la cote.
        public static string NomDuPalierServi(string cle, string langue)
        {
            UI2SaisonClassee.Donnees s;
            if (!UI2SaisonClassee.TryLire(out s) || !s.aUneSaisonCourante
                || !string.Equals(s.mode, cle, System.StringComparison.Ordinal))
                return string.Empty;
            // Same lookup and bounds as PalierServi, without the gem or the rating.
            int palier = UI2LeaderboardRow.PalierDeLaCleServeur(s.rangCourant);
            if (palier < 0 || palier >= TermesDesPaliers.Length) return string.Empty;
            return UI2Strings.Resolve(TermesDesPaliers[palier], langue, ReplisDesPaliers[palier]);
        }

        public void MettreEnPage()
        {
            // haut is the running distance from the panel top; each child is placed at it, then
            // haut advances past that child.
            float haut = teteHauteur;
            if (bascule != null)
            {
                Poser(bascule.transform as RectTransform, haut);
                // With the defaults, the toggle sits at 86 and the next child at 86+62+12=160.
                haut += basculeHauteur + basculeJour;
            }
            if (message != null && message.gameObject.activeSelf)
            {
                RectTransform r = message.rectTransform;
                // The rect width can be zero before a layout pass, so sizeDelta.x is used instead.
                float largeur = r.rect.width > 0f ? r.rect.width : r.sizeDelta.x;
                // Height of the text wrapped at that width, rounded up so the footer box fits all
                // its lines.
                float hauteur = Mathf.Ceil(message.GetPreferredValues(message.text, largeur, 0f).y);
                r.sizeDelta = new Vector2(r.sizeDelta.x, hauteur);
                Poser(r, haut);
                haut += hauteur + messageJour;
            }
            bool premiere = true;
            for (int i = 0; i < lignes.Length; i++)
            {
                UI2LigneDeFeuille ligne = lignes[i];
                if (ligne == null || !ligne.gameObject.activeSelf) continue;
                // The gap goes only between visible rows, not before the first. For example, after
                // the toggle two 64-unit rows land at 160 and 232, and the panel gets
                // 232+64+20=316.
                if (!premiere) haut += ligneJour;
                premiere = false;
                Poser(ligne.transform as RectTransform, haut);
                haut += ligne.Hauteur;
            }
            haut += margeBas;
            if (panneau != null) panneau.sizeDelta = new Vector2(panneau.sizeDelta.x, Mathf.Ceil(haut));
        }

        private static void Poser(RectTransform r, float haut)
        {
            // A negative y places the child haut units below its anchor; x is kept.
            r.anchoredPosition = new Vector2(r.anchoredPosition.x, -haut);
        }
    }
}
