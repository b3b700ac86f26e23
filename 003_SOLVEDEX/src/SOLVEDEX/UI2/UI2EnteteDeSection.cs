/*
 * Drives one collapsible section header in a friends list. Montrer records the section, its count
 * and expanded state, then refreshes the label and chevron from them.
 */
using System.Globalization;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2 {
    public sealed class UI2EnteteDeSection : MonoBehaviour {
        public UI2ButtonStyle bouton;
        public Image chevron;
        public TextMeshProUGUI libelle;
        [System.NonSerialized] public bool cablee;
        [System.NonSerialized] private UI2AmisSections.Section section;
        [System.NonSerialized] private bool depliee;
        [System.NonSerialized] private int compte;

        // Rotation du chevron quand la section est repliée.
        public const float RotationRepliee = 90f;

        public UI2AmisSections.Section Section => section;
        public bool Depliee => depliee;
        public int Compte => compte;

        public void Montrer(UI2AmisSections.Section section, int compte, bool depliee, string langue) {
            this.section = section;
            this.compte = compte;
            this.depliee = depliee;
            if (libelle != null) {
                var terme = UI2AmisSections.TermeDeLaSection(section);
                var localize = libelle.GetComponent<Localize>();
                // The term is set only when it differs, and the label text is then overwritten
                // with the formatted string that includes the count.
                if (localize != null && localize.Term != terme) localize.SetTerm(terme);
                // The count is formatted with the invariant culture, so digits do not change with
                // the UI language.
                libelle.text = UI2Strings.Format(terme, langue, UI2AmisSections.RepliDeLaSection(section), compte.ToString(CultureInfo.InvariantCulture));
            }
            // An expanded section's chevron sits at 0°, and a collapsed one at RotationRepliee.
            if (chevron != null) chevron.rectTransform.localRotation = Quaternion.Euler(0f, 0f, depliee ? 0f : RotationRepliee);
        }
    }
}
