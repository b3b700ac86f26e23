using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2 {
    /// <summary>Le tableau chiffré du panneau de flanc.</summary>
    [DisallowMultipleComponent]
    public sealed class UI2PanneauDeFlanc : MonoBehaviour {
        public UI2Surface panneau;
        public Image icone;
        public TextMeshProUGUI titre;

        [System.Serializable]
        public sealed class Ligne {
            public RectTransform racine;
            public TextMeshProUGUI libelle;
            public Image piece;
            public TextMeshProUGUI pieces, xp, progression;
            public RectTransform piste;       // fond de la jauge
            public RectTransform part;        // remplissage proportionnel
            public Image coche;
        }

        public Ligne[] lignes = new Ligne[0];
        [Header("Les cotes (unités de toile)")]
        public float pad = 22f, tete = 54f, hauteurDeLigne = 46f, jour = 10f, corps = 27f;

        /// <summary>Pose le panneau avec les données données et lui donne sa propre hauteur.
        /// Renvoie le nombre de lignes posées.</summary>
        public int Poser(string texteDuTitre, UI2ModeleDesResultats.LigneDeFlanc[] donnees) {
            // Extra data entries beyond the number of slots are dropped, and a null array counts
            // as empty.
            int n = donnees != null ? UnityEngine.Mathf.Min(donnees.Length, lignes.Length) : 0;
            // The panel hides itself when there is nothing to show and returns before touching the
            // title.
            gameObject.SetActive(n > 0);
            if (n == 0) { return 0; }
            if (titre != null) { titre.text = texteDuTitre ?? string.Empty; }

            RectTransform panneau = (RectTransform)transform;
            float largeur = panneau.rect.width;
            float y = tete;
            for (int i = 0; i < lignes.Length; i++) {
                Ligne l = lignes[i];
                // Null slots are skipped without advancing y, so the rows after them close the
                // gap.
                if (l == null || l.racine == null) { continue; }
                bool actif = i < n;
                l.racine.gameObject.SetActive(actif);
                if (!actif) { continue; }
                // Rows are anchored top-left, so the negative y below stacks them downward from
                // the header.
                l.racine.anchorMin = l.racine.anchorMax = new Vector2(0f, 1f);
                l.racine.pivot = new Vector2(0f, 1f);
                float h = PoserLaLigne(l, donnees[i], largeur - 2f * pad);
                l.racine.sizeDelta = new Vector2(largeur - 2f * pad, h);
                // la ligne débute sous son congénère, et tout le monde hérite de la largeur du panneau
                l.racine.anchoredPosition = new Vector2(pad, -y);
                y += h + jour;
            }
            // Each row added jour after itself, so the last gap is removed and pad is added
            // instead. With tete 54 and two 46-high rows, y ends at 166, giving a height of
            // ceil(166 - 10 + 22) = 178.
            panneau.sizeDelta = new Vector2(panneau.sizeDelta.x, Mathf.Ceil(y - jour + pad));
            return n;
        }

        /// <summary>Place les cellules d'une rangée de la droite vers la gauche, puis le libellé, et renvoie la hauteur
        /// de la rangée, plus grande si le libellé ne tient pas à côté des chiffres.</summary>
        float PoserLaLigne(Ligne l, UI2ModeleDesResultats.LigneDeFlanc d, float largeur) {
            bool aUnePiece = !string.IsNullOrEmpty(d.pieces), aDeLExp = !string.IsNullOrEmpty(d.xp);
            bool aUneProgression = !string.IsNullOrEmpty(d.progression);
            // A negative jauge means the row has no gauge, and the track is hidden even when one
            // is wired.
            bool laJaugeApplique = d.jauge >= 0f && l.piste != null;
            Ecrire(l.libelle, d.libelle);
            Ecrire(l.pieces, d.pieces);
            Ecrire(l.xp, d.xp);
            Ecrire(l.progression, d.progression);
            Allumer(l.piece, aUnePiece);
            Allumer(l.coche, d.coche);
            if (l.piste != null) { l.piste.gameObject.SetActive(laJaugeApplique); }

            // D'abord, la rangée de chiffres : juste ce qu'il faut, rangée à droite.
            float fin = largeur, h = hauteurDeLigne;
            // Cells are placed from the right edge inward, and fin keeps the left edge of what is
            // placed so far.
            if (aDeLExp) {
                float lg = Chasse(l.xp);
                PlacerADroite(l.xp.rectTransform, fin, lg, h);
                fin -= lg + corps * 0.6f;
            }
            if (aUnePiece) {
                float lp = Chasse(l.pieces);
                PlacerADroite(l.pieces.rectTransform, fin, lp, h);
                fin -= lp + 6f;
                if (l.piece != null) {
                    PlacerADroite(l.piece.rectTransform, fin, corps * 0.9f, corps * 0.9f);
                    fin -= corps * 0.9f + corps * 0.6f;
                }
            }
            if (aUneProgression) {
                // même placement à droite, puis la jauge juste avant.
                float lb = Chasse(l.progression);
                PlacerADroite(l.progression.rectTransform, fin, lb, h);
                fin -= lb + corps * 0.5f;
                if (laJaugeApplique) {
                    // The gauge takes at most 24% of the row and never pushes into the left 45%,
                    // which is kept for the label. With largeur 400 and fin 250 it gets min(96,
                    // 70) = 70, and with fin under 180 it gets 0.
                    float largeurDeLaJauge = Mathf.Min(largeur * 0.24f, Mathf.Max(0f, fin - largeur * 0.45f));
                    PlacerADroite(l.piste, fin, largeurDeLaJauge, corps * 0.36f);
                    if (l.part != null) {
                        l.part.anchorMin = Vector2.zero;
                        // Clamp01 keeps the fill inside the track for values above 1.
                        l.part.anchorMax = new Vector2(Mathf.Clamp01(d.jauge), 1f);
                        l.part.offsetMin = l.part.offsetMax = Vector2.zero;
                        // At exactly zero the fill is hidden rather than drawn with no width.
                        l.part.gameObject.SetActive(d.jauge > 0f);
                    }
                    fin -= largeurDeLaJauge + corps * 0.5f;
                }
            }

            // Puis le libellé : il prend ce qui reste après la coche — ou, s'il est trop long, une seconde ligne.
            float gauche = 0f;
            if (d.coche && l.coche != null) {
                Placer(l.coche.rectTransform, 0f, corps * 0.8f, corps * 0.8f);
                gauche = corps * 0.8f + 8f;
            }
            if (l.libelle != null) {
                l.libelle.color = d.coche ? UI2Clair.Resultats.VertLisible : UI2Clair.Encre;
                float place = Mathf.Max(0f, fin - gauche - 8f);    // fin peut devenir négatif sur un panneau étroit
                // NoWrap must be set before measuring, so that Chasse reports the single-line
                // width.
                l.libelle.textWrappingMode = TextWrappingModes.NoWrap;
                // The label fits beside the figures, so the row keeps the base height.
                if (Chasse(l.libelle) <= place) {
                    Placer(l.libelle.rectTransform, gauche, place, h);
                    return h;
                }
                // A label that does not fit moves to its own line spanning the full width, less
                // the checkmark.
                float largeurLibelle = Mathf.Max(0f, largeur - gauche);  // sur deux lignes, il reprend toute la place
                bool surDeuxLignes = Chasse(l.libelle) > largeurLibelle;
                l.libelle.textWrappingMode = surDeuxLignes ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
                // la hauteur donnée reste, mais ce qui dépasse glisse de part et d'autre pour rester centré
                float hL = surDeuxLignes ? Mathf.Ceil(corps * 2.5f) : h;
                // With corps 27 and h 46, a wrapped label gets hL = ceil(67.5) = 68 and the row
                // becomes 114 high.
                float total = hL + h;
                Placer(l.libelle.rectTransform, gauche, largeurLibelle, hL);
                // The label and checkmark rise by h/2 (23 in that example), into the top part of
                // the taller row.
                Decaler(l.libelle.rectTransform, (total - hL) * 0.5f);
                if (l.coche != null && d.coche) { Decaler(l.coche.rectTransform, (total - hL) * 0.5f); }
                // The figures drop by hL/2 (-34 in that example), so they sit centred in the
                // bottom 46 units below the label.
                float ligne = -(total - h) * 0.5f;
                Decaler(l.xp != null && aDeLExp ? l.xp.rectTransform : null, ligne);
                Decaler(l.pieces != null && aUnePiece ? l.pieces.rectTransform : null, ligne);
                Decaler(l.piece != null && aUnePiece ? l.piece.rectTransform : null, ligne);
                Decaler(l.progression != null && aUneProgression ? l.progression.rectTransform : null, ligne);
                Decaler(laJaugeApplique ? l.piste : null, ligne);
                return total;
            }
            return h;
        }

        static void Decaler(RectTransform r, float dy) {
            if (r != null) { r.anchoredPosition = new Vector2(r.anchoredPosition.x, dy); }
        }

        /// <summary>La place qu'exige un texte : la chasse entière approchée à l'unité supérieure, avec une marge.</summary>
        static float Chasse(TextMeshProUGUI t) => t != null && !string.IsNullOrEmpty(t.text)
            ? Mathf.Ceil(t.GetPreferredValues(t.text).x) + 2f : 0f;

        static void Ecrire(TextMeshProUGUI t, string texte) {
            if (t == null) { return; }
            bool aUnTexte = !string.IsNullOrEmpty(texte);
            // An empty or null text is hidden, so only cells with content appear.
            t.text = aUnTexte ? texte : string.Empty;
            t.gameObject.SetActive(aUnTexte);
        }

        static void Allumer(Component c, bool allume) {
            // SetActive is called only on a real change, so unchanged objects are left alone.
            if (c != null && c.gameObject.activeSelf != allume) { c.gameObject.SetActive(allume); }
        }

        static void Placer(RectTransform r, float x, float largeur, float hauteur) {
            r.anchorMin = r.anchorMax = new Vector2(0f, 0.5f);
            r.pivot = new Vector2(0f, 0.5f);
            r.sizeDelta = new Vector2(largeur, hauteur);
            r.anchoredPosition = new Vector2(x, 0f);
        }

        /// <summary>Place la cellule dont le **bord droit** est à `xDroite`.</summary>
        static void PlacerADroite(RectTransform r, float xDroite, float largeur, float hauteur) {
            r.anchorMin = r.anchorMax = new Vector2(0f, 0.5f);
            r.pivot = new Vector2(1f, 0.5f);
            r.sizeDelta = new Vector2(largeur, hauteur);
            r.anchoredPosition = new Vector2(xDroite, 0f);
        }
    }
}
