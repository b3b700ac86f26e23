/*
 * Fills and lays out a results drawer. Poser takes a results model, a context string, a replay
 * state and record, and a language, and resolves every label through UI2Strings. It then stacks
 * the replay row, the column header and the player rows downward from the top of the panel.
 * DisposerLaTete works out how far down that stack reaches, and Poser splits the height left over,
 * less the bottom margin and the bottom action row, evenly among the rows. Contexte builds the
 * context line separately, and Tourner must be called repeatedly to turn the preparation spinner.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La fiche de résultats. Les lignes se disposent selon les joueurs
    /// présents.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2TiroirDetails : MonoBehaviour
    {
        public UI2Surface panneau;

        public TextMeshProUGUI titre;
        public TextMeshProUGUI contexte;
        public UI2ButtonStyle boutonFermer;

        [Header("Revoir la partie")]
        public RectTransform rangeeReplay;
        public TextMeshProUGUI revoir;
        public TextMeshProUGUI sousLigneReplay;
        public UI2ButtonStyle boutonRegarder;
        public RectTransform pastillePreparation;
        public TextMeshProUGUI preparation;
        public RectTransform tourniquet;

        [Header("Les lignes")]
        public RectTransform enTete;
        public TextMeshProUGUI colonneJoueur;
        public TextMeshProUGUI colonneElim;
        public TextMeshProUGUI colonneChutes;

        // Les lignes sont inactives selon les joueurs réels. Avec 2 joueurs,
        // seules 2 lignes sont là — plus grandes.
        public Ligne[] lignes = new Ligne[0];

        public UI2ButtonStyle boutonRejouer;
        public TextMeshProUGUI rejouerLigne2;

        [Header("Les cotes (unités de toile)")]
        public float pad = 24f;
        /// <summary>
        /// Minimum distance from the panel's top edge to the first stacked element. Inside Poser a
        /// local of the same name holds the computed bottom of the header stack instead.
        /// </summary>
        public float tete = 92f;
        public float hauteurReplay = 96f;
        public float hauteurEnTete = 40f;
        public float margeBasse = 24f;
        /// <summary>
        /// Also used as the gap under the close cross, and at 1.5× as the gap below the replay row.
        /// </summary>
        public float jourDesLignes = 8f;
        public float hauteurDeLigneMax = 64f;
        /// <summary>
        /// Height kept free above the bottom margin for the action row; it defaults to 0.
        /// </summary>
        public float hauteurRejouer;

        /// <summary>
        /// Starts at Absent, so ReplayPret stays false until Poser runs.
        /// </summary>
        private UI2ReplayDeLaPartie.Etat etatDuReplay = UI2ReplayDeLaPartie.Etat.Absent;
        private UI2ReplayDeLaPartie.Releve releve;

        public UI2ReplayDeLaPartie.Etat EtatDuReplay { get { return etatDuReplay; } }
        public UI2ReplayDeLaPartie.Releve Releve { get { return releve; } }
        public bool ReplayPret { get { return etatDuReplay == UI2ReplayDeLaPartie.Etat.Pret; } }

        public void Poser(UI2ModeleDesResultats.Modele m, string contexteDeLaPartie,
                          UI2ReplayDeLaPartie.Etat etat, UI2ReplayDeLaPartie.Releve r,
                          string langue)
        {
            etatDuReplay = etat;
            releve = r;

            if (titre != null) titre.text = UI2Strings.Resolve("ui2_resultats_details_titre", langue, "Match details");
            if (contexte != null) contexte.text = contexteDeLaPartie ?? string.Empty;
            PoserLeReplay(etat, r, langue);

            if (colonneJoueur != null) colonneJoueur.text = UI2Strings.Resolve("ui2_resultats_colonne_joueur", langue, "Rank · Player");
            if (colonneElim != null) colonneElim.text = UI2Strings.Resolve("ui2_resultats_colonne_elim", langue, "Elims");
            if (colonneChutes != null) colonneChutes.text = UI2Strings.Resolve("ui2_resultats_colonne_chutes", langue, "Falls");

            // A null ranking counts as empty; every row is then hidden because none is present.
            var classement = m.classement ?? new UI2ModeleDesResultats.Joueur[0];
            float tete = DisposerLaTete(etat != UI2ReplayDeLaPartie.Etat.Absent);

            // La rangée du bouton d'action du bas prend sa place avant les
            // lignes, pour que rien ne se chevauche.
            float basDispo = (transform as RectTransform).rect.height - tete - margeBasse - hauteurRejouer;
            // n counts ranking entries, capped by the number of rows, whether or not they are
            // present. Its floor of 1 keeps the division below away from zero.
            int n = Mathf.Max(1, Mathf.Min(lignes.Length, classement.Length));
            // For basDispo 444 and n 2, (444 − 8) / 2 = 218, which is capped to 64. For basDispo
            // 200 and n 4, (200 − 24) / 4 = 44.
            float h = Mathf.Min(hauteurDeLigneMax, (basDispo - jourDesLignes * (n - 1)) / n);

            for (int i = 0; i < lignes.Length; i++)
            {
                Ligne l = lignes[i];
                if (l == null || l.racine == null) continue;

                // Row i shows the i-th ranked entry; rows past the end of the ranking, or whose
                // entry is not present, are hidden.
                bool present = i < classement.Length && classement[i].present;
                l.racine.gameObject.SetActive(present);
                if (!present) continue;

                // Les lignes se partagent la place disponible : chacune se range
                // sous la précédente, toutes de la même hauteur — jamais de ligne
                // étirée seule. Deux joueurs laissent deux grandes lignes, quatre
                // resserrent les quatre.
                l.racine.anchorMin = new Vector2(0f, 1f);
                l.racine.anchorMax = new Vector2(1f, 1f);
                l.racine.pivot = new Vector2(.5f, 1f);
                l.racine.offsetMin = new Vector2(pad, 0f);
                l.racine.offsetMax = new Vector2(-pad, 0f);
                // Set after the offsets so the vertical size becomes h; the horizontal −2·pad
                // matches the offsets just applied.
                l.racine.sizeDelta = new Vector2(-2f * pad, h);
                // Position comes from the index i, with the top pivot: for i = 1, a stack ending
                // at 132, h = 64 and a gap of 8, the row's top sits at −(132 + 72) = −204.
                l.racine.anchoredPosition = new Vector2(0f, -(tete + i * (h + jourDesLignes)));

                PoserLaLigne(l, classement[i], langue);
            }
        }

        /// <summary>La tête se pose sous le bord haut du panneau, ou sous la
        /// croix de fermeture si elle descend plus bas.</summary>
        private float DisposerLaTete(bool avecReplay)
        {
            // If the cross ends 110 units below the top, the stack starts at 110 rather than the
            // default 92.
            float bas = Mathf.Max(tete, SousLaCroix());

            // Le bouton REVOIR LA PARTIE passe au-dessus du classement.
            if (rangeeReplay != null && avecReplay)
            {
                rangeeReplay.anchorMin = new Vector2(0f, 1f);
                rangeeReplay.anchorMax = new Vector2(1f, 1f);
                rangeeReplay.pivot = new Vector2(.5f, 1f);
                rangeeReplay.offsetMin = new Vector2(pad, 0f);
                rangeeReplay.offsetMax = new Vector2(-pad, 0f);
                rangeeReplay.sizeDelta = new Vector2(-2f * pad, hauteurReplay);
                rangeeReplay.anchoredPosition = new Vector2(0f, -bas);
                // Moves the cursor past the row plus one and a half gaps: 96 + 12 = 108 with the
                // defaults.
                bas += hauteurReplay + jourDesLignes * 1.5f;
            }

            if (enTete != null)
            {
                enTete.anchorMin = new Vector2(0f, 1f);
                enTete.anchorMax = new Vector2(1f, 1f);
                enTete.pivot = new Vector2(.5f, 1f);
                enTete.offsetMin = new Vector2(pad, 0f);
                enTete.offsetMax = new Vector2(-pad, 0f);
                enTete.sizeDelta = new Vector2(-2f * pad, hauteurEnTete);
                enTete.anchoredPosition = new Vector2(0f, -bas);
                // With the defaults, no cross and a replay row, the returned value is 92 + 108 +
                // 40 = 240.
                bas += hauteurEnTete;
            }
            return bas;
        }

        /// <summary>La distance du bord haut du panneau au bas de la croix de
        /// fermeture, plus un jour, en unités du panneau. 0 si elle n'est pas
        /// posée ou pas visible.</summary>
        private float SousLaCroix()
        {
            // Only the button's own active flag is checked, not whether its parents are active.
            if (boutonFermer == null || !boutonFermer.gameObject.activeSelf) return 0f;
            RectTransform toile = transform as RectTransform;
            RectTransform croix = boutonFermer.transform as RectTransform;
            var coins = new Vector3[4];
            croix.GetWorldCorners(coins);
            // Takes the lowest of the four corners in panel space, which is the cross's bottom
            // edge.
            float haut = float.MaxValue;
            for (int k = 0; k < 4; k++)
                haut = Mathf.Min(haut, toile.InverseTransformPoint(coins[k]).y);
            // yMax minus that bottom edge is the cross's depth below the panel's top edge; one row
            // gap is added under it.
            return toile.rect.yMax - haut + jourDesLignes;
        }

        private static void PoserLaLigne(Ligne l, UI2ModeleDesResultats.Joueur j, string langue)
        {
            // La bandelette du joueur local.
            if (l.fond != null) l.fond.color = j.local ? UI2Clair.Resultats.LigneDuJoueur : Color.white;

            // The medallion tint is always set, but the rank number is written only for ranks of 1
            // or more.
            if (l.medaillon != null) l.medaillon.color = UI2PlaqueDeJoueur.TeinteDuRang(j.rang);
            if (l.rang != null) l.rang.text = j.rang >= 1 ? UI2ModeleDesResultats.Chiffre(j.rang) : string.Empty;

            if (l.portrait != null)
            {
                Sprite s = string.IsNullOrEmpty(j.creature) ? null : UI2Portrait.Carre(j.creature);
                l.portrait.sprite = s;
                // With no creature or no sprite, the portrait is made fully transparent rather
                // than disabled.
                l.portrait.color = s != null ? Color.white : new Color(1f, 1f, 1f, 0f);
            }

            if (l.pseudo != null)
            {
                string pseudo = UI2Handle.Neutraliser(j.pseudo ?? string.Empty);
                string tag = UI2Handle.Neutraliser(j.tag ?? string.Empty);
                // Rich text is switched on here because the tag is wrapped in a color tag built
                // from the TagDuPseudo hex.
                l.pseudo.richText = true;
                l.pseudo.text = tag.Length > 0
                    ? pseudo + "<color=#" + ColorUtility.ToHtmlStringRGB(UI2Clair.Resultats.TagDuPseudo) + ">" + tag + "</color>"
                    : pseudo;
            }

            if (l.sousLigne != null)
            {
                l.sousLigne.text = j.exAequo
                    ? UI2Strings.Resolve("ui2_resultats_ex_aequo", langue, "tied")
                    : string.Empty;
                // The sub-line appears only for tied players, and its text is cleared otherwise.
                l.sousLigne.gameObject.SetActive(j.exAequo);
            }

            // « Toi » porte la puce du joueur local.
            if (l.puceToi != null) l.puceToi.gameObject.SetActive(j.local);
            // The "You" text is written on every row; only the chip's visibility depends on the
            // local flag.
            if (l.toi != null)
                l.toi.text = UI2Strings.Resolve("ui2_resultats_toi", langue, "You");

            Ecrire(l.score, UI2ModeleDesResultats.Chiffre(j.score));
            // Eliminations and falls stay blank unless scoreServi is set, while the score is
            // always written.
            Ecrire(l.elim, j.scoreServi ? UI2ModeleDesResultats.Chiffre(j.elim) : string.Empty);
            Ecrire(l.chutes, j.scoreServi ? UI2ModeleDesResultats.Chiffre(j.chutes) : string.Empty);
        }

        /// <summary>Le mode, la carte et le temps passé, en clair, séparés par
        /// « · » : « 1 min 42 s ». Une durée nulle n'est pas montrée.</summary>
        public static string Contexte(string mode, string carte, int dureeSecondes, string langue)
        {
            // 102 s gives "1 min 42 s", 120 s gives "2 min", and zero or negative gives an empty
            // piece that the join skips.
            string duree = dureeSecondes <= 0 ? string.Empty
                : dureeSecondes % 60 == 0 ? UI2Strings.Format("ui2_resultats_duree_minutes", langue, "{0} min", UI2ModeleDesResultats.Chiffre(dureeSecondes / 60))
                : UI2Strings.Format("ui2_resultats_duree", langue, "{0} min {1} s", UI2ModeleDesResultats.Chiffre(dureeSecondes / 60), UI2ModeleDesResultats.Chiffre(dureeSecondes % 60));

            string sortie = string.Empty;
            foreach (string piece in new[] { mode, carte, duree })
            {
                if (string.IsNullOrEmpty(piece)) continue;
                // Empty pieces are skipped so no separator doubles: mode "A", map null and 102 s
                // give "A · 1 min 42 s".
                sortie = sortie.Length > 0 ? sortie + " · " + piece : piece;
            }
            return sortie;
        }

        private void PoserLeReplay(UI2ReplayDeLaPartie.Etat etat, UI2ReplayDeLaPartie.Releve r,
                                   string langue)
        {
            // Any state other than Absent shows the row, ready or still preparing.
            bool visible = etat != UI2ReplayDeLaPartie.Etat.Absent;
            if (rangeeReplay != null) rangeeReplay.gameObject.SetActive(visible);
            if (!visible) return;

            bool pret = etat == UI2ReplayDeLaPartie.Etat.Pret;
            if (revoir != null) revoir.text = UI2Strings.Resolve("ui2_resultats_revoir", langue, "Watch the match");
            // Ready with a positive retention shows the kept days, ready with none shows nothing,
            // and not ready shows the ready-soon text.
            if (sousLigneReplay != null)
                sousLigneReplay.text = pret && r.joursDeGarde > 0
                    ? UI2Strings.Format("ui2_resultats_garde_jours", langue, "Kept for {0} days", UI2ModeleDesResultats.Chiffre(r.joursDeGarde))
                    : pret ? string.Empty
                    : UI2Strings.Resolve("ui2_resultats_prete_bientot", langue, "Ready in a moment");

            if (boutonRegarder != null)
            {
                // The watch button shows only when ready, and the preparation pill below shows
                // only when not, so exactly one of them is active.
                boutonRegarder.gameObject.SetActive(pret);
                if (boutonRegarder.label != null) boutonRegarder.label.text = UI2Strings.Resolve("ui2_replays_regarder", langue, "WATCH");
            }
            // Le bouton et la pastille de préparation ne se superposent jamais.
            if (pastillePreparation != null) pastillePreparation.gameObject.SetActive(!pret);
            // The preparation label is written even when its pill is hidden.
            if (preparation != null) preparation.text = UI2Strings.Resolve("ui2_resultats_preparation", langue, "Preparing…");
        }

        private static void Ecrire(TextMeshProUGUI t, string texte)
        {
            // Missing fields are skipped, and null text becomes empty.
            if (t != null) t.text = texte ?? string.Empty;
        }

        public void Tourner(float dt)
        {
            // Skips when the spinner is inactive in the hierarchy, which is the case while its
            // pill is hidden.
            if (tourniquet == null || !tourniquet.gameObject.activeInHierarchy) return;
            if (UI2Motion.RegimeClair == UI2Motion.Regime.Desactive) return;
            // Turns 300 degrees per unit of dt in the decreasing-z direction; a dt of 0.5 turns it
            // 150 degrees.
            tourniquet.localEulerAngles = new Vector3(0f, 0f,
                tourniquet.localEulerAngles.z - 300f * dt);
        }

        [Serializable]
        public sealed class Ligne
        {
            public RectTransform racine;
            public UI2ButtonStyle cible;
            public Image fond;
            public Image medaillon;
            public TextMeshProUGUI rang;
            public Image portrait;
            public TextMeshProUGUI pseudo;
            public TextMeshProUGUI sousLigne;
            public RectTransform puceToi;
            public TextMeshProUGUI toi;
            public TextMeshProUGUI score;
            public TextMeshProUGUI elim;
            public TextMeshProUGUI chutes;
        }
    }
}
