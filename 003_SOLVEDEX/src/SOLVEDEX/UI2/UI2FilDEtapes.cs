/*
 * Shows progress along a row of step dots: Poser records the current step and whether it waits on
 * the player, shows the waiting icon on that one step in place of its number, has PoserLesCoches
 * put check marks on earlier steps, then tints each dot by whether it is past, current or ahead.
 * The arrays are matched by step index and may hold nulls. marquePosee and cochesDerivees keep
 * state between calls.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2FilDEtapes : MonoBehaviour
    {
        public UI2Surface[] pastilles;
        public UI2Surface[] pilules;
        public TextMeshProUGUI[] numeros;
        public TextMeshProUGUI[] libelles;
        public Image[] attentes;
        public const string NomDeLaCoche = "VoeuValide";
        public int Courante { get; private set; }
        public bool AttendLeJoueur { get; private set; }

        /// <summary>
        /// Check image per dot index: slot 0 is the template, the others are clones made on demand
        /// and reused.
        /// </summary>
        private Image[] cochesDerivees;

        public void Poser(int courante) => Poser(courante, false);
        public void Poser(int courante, bool attendLeJoueur)
        {
            Courante = courante;
            AttendLeJoueur = attendLeJoueur;
            int comptable = attentes != null ? attentes.Length : 0;
            // Step that shows its waiting icon, or -1 when not waiting or it has no icon; with
            // courante 2 and waiting on, only attentes[2] is turned on.
            int cible = attendLeJoueur && courante >= 0 && courante < comptable
                && attentes[courante] != null
                ? courante : -1;
            for (int i = 0; i < comptable; i++)
            {
                if (attentes[i] != null) attentes[i].gameObject.SetActive(i == cible);
            }
            // The number hidden for the waiting icon is restored and moved only when that step
            // changes.
            if (marquePosee != cible)
            {
                if (marquePosee >= 0 && numeros != null
                    && marquePosee < numeros.Length && numeros[marquePosee] != null)
                {
                    numeros[marquePosee].gameObject.SetActive(true);
                }
                if (cible >= 0 && numeros != null
                    && cible < numeros.Length && numeros[cible] != null)
                {
                    numeros[cible].gameObject.SetActive(false);
                }
                marquePosee = cible;
            }
            PoserLesCoches(courante, cible);
            int total = pastilles != null ? pastilles.Length : 0;
            // Two-layer painting happens only when every dot has a matching pill slot.
            bool enPilules = pilules != null && pilules.Length == total && total > 0;
            for (int i = 0; i < total; i++)
            {
                if (pastilles[i] == null) continue;
                bool courant = i == courante;
                bool passe = i < courante;
                Color teinteLibelle = i > courante ? UI2Clair.EncreDouce : UI2Clair.Encre;
                if (enPilules && pilules[i] != null)
                {
                    Peindre(pilules[i], courant ? UI2Surface.Preset.ContourClair
                        : passe ? UI2Surface.Preset.Or : UI2Surface.Preset.Vide,
                        courant || passe ? UnityEngine.Color.white : UI2Clair.Teinte);
                    Peindre(pastilles[i], courant ? UI2Surface.Preset.Primaire
                        : passe ? UI2Surface.Preset.ContourClair : UI2Surface.Preset.Vide,
                        courant || passe ? UnityEngine.Color.white : UI2Clair.TeinteFoncee);
                    if (courant) teinteLibelle = UI2Clair.Primaire;
                }
                else
                {
                    UI2Surface.Preset preset = courant ? UI2Surface.Preset.ContourClair
                        : passe ? UI2Surface.Preset.Or : UI2Surface.Preset.VoileSur;
                    pastilles[i].PoserLePreset(preset, enPilule: true);
                }
                // In pill mode, numbers of future steps turn white and the current label keeps
                // plain ink while its number uses the primary colour.
                if (numeros != null && i < numeros.Length && numeros[i] != null)
                    numeros[i].color = enPilules && i > courante ? UI2Clair.Blanc : teinteLibelle;
                if (libelles != null && i < libelles.Length && libelles[i] != null)
                    libelles[i].color = enPilules && courant ? UI2Clair.Encre : teinteLibelle;
            }
        }
        private void PoserLesCoches(int courante, int cible)
        {
            int total = pastilles != null ? pastilles.Length : 0;
            // The check template must sit under dot 0; without it no check or number is changed
            // here.
            Transform modele = total > 0 && pastilles[0] != null
                ? pastilles[0].transform.Find(NomDeLaCoche) : null;
            Image coche = modele != null ? modele.GetComponent<Image>() : null;
            if (coche == null) return;
            // The cache is rebuilt when the dot count changes, dropping clones made for the old
            // count.
            if (cochesDerivees == null || cochesDerivees.Length != total)
                cochesDerivees = new Image[total];
            // Dot 0 already holds the template itself, so it is toggled rather than cloned.
            cochesDerivees[0] = coche;
            for (int i = 0; i < total; i++)
            {
                if (pastilles[i] == null) continue;
                // With courante 2, dots 0 and 1 get a check and lose their number.
                bool validee = i < courante;
                if (validee && cochesDerivees[i] == null)
                {
                    cochesDerivees[i] = Instantiate(coche, pastilles[i].transform, false);
                    cochesDerivees[i].name = NomDeLaCoche;
                }
                if (cochesDerivees[i] != null) cochesDerivees[i].gameObject.SetActive(validee);
                // The waiting step keeps the number state set in Poser.
                if (i != cible && numeros != null && i < numeros.Length && numeros[i] != null)
                    numeros[i].gameObject.SetActive(!validee);
            }
        }

        private static void Peindre(UI2Surface surface, UI2Surface.Preset preset,
            UnityEngine.Color teinte)
        {
            surface.PoserLePreset(preset, enPilule: true);
            if (surface.TryGetComponent(out Image image)) image.color = teinte;
        }
        /// <summary>
        /// Step whose number is hidden for the waiting icon, or -1.
        /// </summary>
        private int marquePosee = -1;
    }
}
