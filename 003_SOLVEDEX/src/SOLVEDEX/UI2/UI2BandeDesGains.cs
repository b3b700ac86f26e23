using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // La bande des gains sous la carte : ses tuiles se partagent la place disponible, en
    // une rangée ou, en grille, en rangées de deux.
    [DisallowMultipleComponent]
    public sealed class UI2BandeDesGains : MonoBehaviour
    {
        public UI2Surface panneau;
        public UI2TuileDeGain[] tuiles = new UI2TuileDeGain[0];
        public TextMeshProUGUI message;
        public float pad = 12f;
        public float jour = 10f;

        // Les tuiles sur des rangées de deux.
        public bool grille;

        public int Poser(UI2ModeleDesResultats.Tuile[] donnees, string texteDuMessage)
        {
            int visibles = 0;
            for (int i = 0; i < tuiles.Length; i++)
            {
                // Visible tiles are counted first because each tile's size depends on how many
                // share the strip.
                if (donnees != null && i < donnees.Length && donnees[i].visible)
                {
                    visibles++;
                }
            }

            Vector2 boite = ((RectTransform)transform).rect.size;
            int rang = 0;
            for (int i = 0; i < tuiles.Length; i++)
            {
                UI2TuileDeGain tuile = tuiles[i];
                if (tuile == null) continue;
                UI2ModeleDesResultats.Tuile donnee = donnees != null && i < donnees.Length ? donnees[i] : default;
                if (donnee.visible)
                {
                    // The layout rank counts only visible tiles, so hidden tiles leave no gap.
                    PoserLaBoite((RectTransform)tuile.transform, rang, visibles, boite);
                    rang++;
                }
                // Every tile gets its data, hidden ones included, with a default value once past
                // the data length.
                tuile.Poser(donnee);
            }

            bool attente = visibles == 0 && !string.IsNullOrEmpty(texteDuMessage);
            if (message != null)
            {
                // Sans tuile visible, le message prend la place, centré.
                message.alignment = TextAlignmentOptions.Center;
                message.text = attente ? texteDuMessage : string.Empty;
                message.gameObject.SetActive(attente);
            }

            return visibles;
        }

        public void AvancerAuTemps(float t)
        {
            int rang = 0;
            for (int i = 0; i < tuiles.Length; i++)
            {
                UI2TuileDeGain tuile = tuiles[i];
                if (tuile == null || !tuile.gameObject.activeSelf)
                {
                    continue;
                }
                // Each active tile starts 0.12 s after the previous one; earlier tiles receive
                // negative times while waiting.
                tuile.AvancerAuTemps(t - rang * 0.12f);
                rang++;
            }
        }

        // La fin du dernier compte, +0,12 s par tuile entrée plus tard.
        public static float FinDesCompteurs(int visibles) => Mathf.Max(0, visibles - 1) * 0.12f + 0.5f;

        // La fin des comptes de ce qui se voit — la durée portée par chaque tuile, le décalage
        // d'entrée compté tuile par tuile dans l'ordre où elles se posent.
        public float FinDesCompteursPoses()
        {
            float fin = 0f;
            int rang = 0;
            for (int i = 0; i < tuiles.Length; i++)
            {
                UI2TuileDeGain tuile = tuiles[i];
                if (tuile == null || !tuile.gameObject.activeSelf)
                {
                    continue;
                }
                // Example: the second tile with 2 extra levels ends at 0.12 + 1.1 = 1.22 s.
                fin = Mathf.Max(fin, rang * 0.12f + DureeDuCompte(tuile.Posee.niveauxEnPlus));
                rang++;
            }
            return fin;
        }

        // Le compte de niveaux : un pas toutes les 0,30 s avec un léger rebond, puis la
        // pose, le reflet et la montée de la jauge. Réduit : un simple fondu ; désactivé :
        // l'état final.
        public static UI2CompteDeNiveau CompteDeNiveau(float t, int niveauxEnPlus, UI2Motion.Regime regime)
        {
            int niveaux = Mathf.Max(0, niveauxEnPlus);
            var etat = new UI2CompteDeNiveau { pas = niveaux, echelle = 1f, opacite = 1f, jauge = 1f, reflet = -1f };
            if (regime == UI2Motion.Regime.Desactive)
            {
                return etat;
            }
            if (regime == UI2Motion.Regime.Reduit)
            {
                etat.opacite = Mathf.Clamp01(t / 0.16f);
                return etat;
            }
            if (t < 0f)
            {
                etat.pas = -1;
                etat.jauge = 0f;
                return etat;
            }

            // The step-by-step descent lasts at most 1 s, so from 4 levels on the steps are cut
            // short before the last one shows.
            float descente = Mathf.Min(niveaux * 0.30f, 1f);
            if (t < descente)
            {
                int pas = Mathf.Min(niveaux, Mathf.FloorToInt(t / 0.30f));
                etat.pas = pas;
                etat.jauge = 0f;
                if (pas > 0)
                {
                    // Each new step bounces from 1.05 back to 1 over 0.12 s.
                    float relie = Mathf.Clamp01((t - pas * 0.30f) / 0.12f);
                    etat.echelle = 1f + (1.05f - 1f) * (1f - UI2ChronologieDuMoment.OutQuart(relie));
                }
                return etat;
            }

            float local = t - descente;
            etat.echelle = local < 0.16f ? Mathf.LerpUnclamped(1.15f, 1f, OutBack(local / 0.16f, 1.15f)) : 1f;
            etat.reflet = local < 0.12f ? local / 0.12f : -1f;
            // The remaining time feeds the gauge; the 0.0001 floor avoids a division by zero when
            // the descent already fills the duration.
            float libre = Mathf.Max(0.0001f, DureeDuCompte(niveaux) - descente - 0.12f);
            etat.jauge = local <= 0.12f ? 0f : UI2ChronologieDuMoment.OutQuart(Mathf.Clamp01((local - 0.12f) / libre));
            return etat;
        }

        // La courbe OutBack de dépassement s.
        public static float OutBack(float p, float s)
        {
            float a = p - 1f;
            return 1f + (s + 1f) * a * a * a + s * a * a;
        }

        // La durée du compte d'une tuile posée — 0,5 + 0,3 s par niveau en plus, plafond
        // 1,5 s.
        public static float DureeDuCompte(int niveauxEnPlus)
        {
            // Example: 2 levels give 1.1 s; 4 or more are capped at 1.5 s.
            return Mathf.Min(0.5f + 0.3f * Mathf.Max(0, niveauxEnPlus), 1.5f);
        }

        // La progression du compte d'une tuile. À 1,5 s c'est le chiffre ferme de chaque tuile.
        public static float ProgressionDuCompte(float t, int niveauxEnPlus)
        {
            // At 1.5 s every tile reads its final figure, matching the cap in DureeDuCompte.
            if (t >= 1.5f)
            {
                return 1f;
            }
            float duree = DureeDuCompte(niveauxEnPlus);
            return Mathf.Clamp01(t / duree);
        }

        private void PoserLaBoite(RectTransform r, int rang, int visibles, Vector2 boite)
        {
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            if (grille)
            {
                int ligne = rang / 2;
                int colonne = rang % 2;
                // Rows round up: 3 tiles give 2 rows, the odd last tile taking the full width.
                int rangees = (visibles + 1) / 2;
                float largeur = colonne == 0 && rang == visibles - 1
                    ? boite.x - 2f * pad
                    : (boite.x - 2f * pad - jour) * 0.5f;
                float hauteur = (boite.y - 2f * pad - jour * (rangees - 1)) / Mathf.Max(1, rangees);
                r.sizeDelta = new Vector2(largeur, hauteur);
                r.anchoredPosition = new Vector2(pad + colonne * (largeur + jour), -pad - ligne * (hauteur + jour));
                return;
            }
            // Example: width 300, 3 tiles, pad 12, gap 10 gives (300 - 24 - 20) / 3 ≈ 85.3 each;
            // with zero tiles the divisor stays 1.
            float unique = (boite.x - 2f * pad - jour * (visibles - 1)) / Mathf.Max(1, visibles);
            r.sizeDelta = new Vector2(unique, boite.y - 2f * pad);
            r.anchoredPosition = new Vector2(pad + rang * (unique + jour), -pad);
        }
    }
}
