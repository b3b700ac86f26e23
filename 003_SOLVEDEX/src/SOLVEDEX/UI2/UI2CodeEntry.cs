/*
 * Drives a row of character boxes from a single TMP input field. The active boxes set the expected
 * code length, the field's text is mirrored into them, and each typed character is filtered to
 * digits or uppercase letters. Cabler must run once (Awake calls it) to hook value changes,
 * submission and the character filter. Configurer then picks how many boxes show, recenters and
 * scales them, and trims the text. Paste, virtual keys, backspace and clear all rewrite the field
 * and then call Rafraichir, which paints the boxes and raises Change; submission raises Valide.
 */
using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    public sealed class UI2CodeEntry : MonoBehaviour
    {
        public const string ChangedTag = "UI2_CODE_SAISI";
        public TMP_InputField champ;
        /// <summary>
        /// Array order sets box positions; null entries are skipped everywhere.
        /// </summary>
        public UI2CodeCase[] cases = new UI2CodeCase[0];
        public bool chiffresSeulement;
        public Action Change;
        public Action Valide;

        public string Code => champ != null ? champ.text : string.Empty;
        /// <summary>
        /// Counts non-null boxes whose own active flag is on, ignoring their parents; with six
        /// boxes of which four are active, the result is 4.
        /// </summary>
        public int LongueurAttendue
        {
            get
            {
                var nombre = 0;
                for (var i = 0; i < cases.Length; i++)
                {
                    var affichage = cases[i];
                    if (affichage != null && affichage.gameObject.activeSelf) nombre++;
                }
                return nombre;
            }
        }
        public bool EstComplet
        {
            get
            {
                var attendu = LongueurAttendue;
                // With no active box the expected length is 0, and the code is never complete.
                return attendu > 0 && Code.Length >= attendu;
            }
        }
        public bool ALeFocus => champ != null && champ.isFocused;
        public int IndexDeLaCaseActive
        {
            get
            {
                var attendu = LongueurAttendue;
                // With four boxes and the text "AB" the index is 2; with "ABCD" it clamps to 3, so
                // the last box stays highlighted instead of pointing past the row.
                return attendu <= 0 ? -1 : Mathf.Clamp(Code.Length, 0, attendu - 1);
            }
        }

        // `cable` garantit un unique abonnement et un unique validateur de
        // caractères, même lorsque l'écran réaffiche le même composant.
        private bool cable;
        public const float RespirationDeRangee = 24f;
        // La géométrie d'origine des cases est relevée une seule fois avant
        // toute réduction ; ne jamais la relire depuis leur propre rect sous
        // peine d'aligner sur une taille déjà réduite.
        private float pasAuthore, largeurAuthoree;
        private Vector2 tailleAuthoree;
        private bool geometrieRelevee;

        private void Awake() { Cabler(); }

        public void Cabler()
        {
            // The flag makes repeated calls no-ops, so listeners are not stacked.
            if (cable || champ == null) return;
            cable = true;
            AppliquerLaLongueur();
            champ.lineType = TMP_InputField.LineType.SingleLine;
            champ.onValueChanged.AddListener(_ => Rafraichir());
            champ.onSubmit.AddListener(UI2MenuBase.EnSaisieSeulement(champ, Soumettre, false));
            // Returning '\0' from this callback rejects the typed character.
            champ.onValidateInput = ValiderCaractere;
        }

        public void Configurer(int longueur, bool chiffresSeulement)
        {
            this.chiffresSeulement = chiffresSeulement;
            // Visibility follows array position, so the first longueur slots are shown and a
            // longueur above the box count is clamped to it.
            var attendu = Mathf.Clamp(longueur, 0, cases.Length);
            for (var i = 0; i < cases.Length; i++)
            {
                var affichage = cases[i];
                if (affichage == null) continue;
                var visible = i < attendu;
                if (affichage.gameObject.activeSelf != visible) affichage.gameObject.SetActive(visible);
            }
            RecentrerLesCases(attendu);
            // Tronquer returns at once if the text already fits, so this call only cuts text that
            // is too long.
            if (attendu < cases.Length || attendu < Code.Length) Tronquer(attendu);
            // With zero visible boxes the previous characterLimit is left in place.
            AppliquerLaLongueur();
            if (champ != null && cable) champ.onValidateInput = ValiderCaractere;
            if (champ != null)
                champ.keyboardType = chiffresSeulement
                    ? TouchScreenKeyboardType.NumberPad : TouchScreenKeyboardType.Default;
            Rafraichir();
            Debug.Log("[BBBUI2] UI2_CODE_SAISI configure=" + attendu + " chiffres=" + (chiffresSeulement ? 1 : 0) + " cases=" + cases.Length);
        }

        // Le groupe de cases visibles reste centré dans la zone disponible.
        private void RecentrerLesCases(int longueur)
        {
            // At least two boxes are needed to measure the spacing between them.
            if (cases.Length < 2 || longueur <= 0) return;
            RelemerLaGeometrieAuthoree();
            // A zero pitch means the boxes share one x position, so there is nothing to spread
            // out.
            if (Mathf.Approximately(pasAuthore, 0f)) return;
            // Le gabarit éditeur peut dépasser la largeur disponible. Le ratio
            // de réduction est donc appliqué au pas comme à la taille des cases.
            var disponible = LargeurDisponible();
            // Example: a pitch of 100, box width 80, six boxes and 400 available give a raw width
            // of 580, a ratio of about 0.69, a pitch of about 69 and a start of about -172.
            var brut = (longueur - 1) * pasAuthore + largeurAuthoree;
            var ratio = brut > disponible && brut > 0f ? disponible / brut : 1f;
            var pas = pasAuthore * ratio;
            var depart = -(longueur - 1) * pas * 0.5f;
            // Hidden boxes are placed too, so they already sit correctly if a later Configurer
            // shows them.
            for (var i = 0; i < cases.Length; i++)
            {
                var rect = Rect(i);
                if (rect == null) continue;
                rect.anchoredPosition = new Vector2(depart + i * pas, rect.anchoredPosition.y);
                rect.sizeDelta = tailleAuthoree * ratio;
            }
        }

        private float LargeurDisponible()
        {
            var rect = transform as RectTransform;
            var largeur = rect != null ? rect.rect.width : 0f;
            // A width of 1 or less is treated as unlimited space, so no shrinking happens.
            if (largeur <= 1f) return float.MaxValue;
            // A margin of RespirationDeRangee is kept on each side.
            return largeur - 2f * RespirationDeRangee;
        }

        private void RelemerLaGeometrieAuthoree()
        {
            // If either of the first two boxes is missing, the flag stays false and the next call
            // tries again.
            if (geometrieRelevee) return;
            var premiere = Rect(0);
            var seconde = Rect(1);
            if (premiere == null || seconde == null) return;
            geometrieRelevee = true;
            // The pitch is the x gap between the first and second box centres.
            pasAuthore = seconde.anchoredPosition.x - premiere.anchoredPosition.x;
            tailleAuthoree = premiere.sizeDelta;
            largeurAuthoree = tailleAuthoree.x;
        }

        private RectTransform Rect(int index)
        {
            var affichage = index >= 0 && index < cases.Length ? cases[index] : null;
            return affichage != null ? affichage.transform as RectTransform : null;
        }

        private void AppliquerLaLongueur()
        {
            var attendu = LongueurAttendue;
            if (champ != null && attendu > 0) champ.characterLimit = attendu;
        }

        private void Tronquer(int longueur)
        {
            if (champ == null || longueur < 0 || champ.text.Length <= longueur) return;
            champ.text = champ.text.Substring(0, longueur);
        }

        private char ValiderCaractere(string texte, int position, char ajoute)
        {
            // In digit mode only 0–9 pass. Otherwise letters are uppercased and only ASCII A–Z or
            // digits are kept, so 'b' becomes 'B' while 'é' is rejected.
            var chiffre = ajoute >= '0' && ajoute <= '9';
            if (chiffresSeulement) return chiffre ? ajoute : '\0';
            var lettre = char.ToUpperInvariant(ajoute);
            return (lettre >= 'A' && lettre <= 'Z') || chiffre ? lettre : '\0';
        }

        public bool Coller()
        {
            string brut;
            // Reading the system clipboard can throw; that counts as a failed paste.
            try { brut = GUIUtility.systemCopyBuffer; }
            catch (Exception) { return false; }
            return CollerLeTexte(brut);
        }

        public bool CollerLeTexte(string brut)
        {
            if (champ == null || string.IsNullOrEmpty(brut)) return false;
            var attendu = LongueurAttendue;
            if (attendu <= 0) return false;
            if (chiffresSeulement)
            {
                string code;
                // Digit codes are normalised by UI2Auth.NormaliserLeCode, and on refusal the field
                // is left unchanged.
                if (!UI2Auth.NormaliserLeCode(brut, attendu, out code))
                {
                    Debug.Log("[BBBUI2] UI2_CODE_SAISI collage=refuse-forme attendue=" + attendu + " consequence=saisie-intacte-aucun-envoi");
                    return false;
                }
                champ.text = code;
                Rafraichir();
                Debug.Log("[BBBUI2] UI2_CODE_SAISI collage=accepte longueur=" + code.Length);
                return true;
            }
            var nouveau = new StringBuilder(attendu);
            // Letter mode filters character by character and stops once full; "ab-12cd" with four
            // boxes becomes "AB12".
            for (var i = 0; i < brut.Length && nouveau.Length < attendu; i++)
            {
                var caractere = ValiderCaractere(null, 0, brut[i]);
                if (caractere != '\0') nouveau.Append(caractere);
            }
            // If no character survived the filter, the current text is kept.
            if (nouveau.Length == 0) return false;
            champ.text = nouveau.ToString();
            Rafraichir();
            return true;
        }

        public bool Frapper(char touche)
        {
            if (champ == null) return false;
            var attendu = LongueurAttendue;
            // Refuses when the row is full, so typing never overwrites earlier characters.
            if (attendu <= 0 || Code.Length >= attendu) return false;
            var caractere = ValiderCaractere(null, 0, touche);
            if (caractere == '\0') return false;
            champ.text = Code + caractere;
            Rafraichir();
            return true;
        }

        public bool Reculer()
        {
            var courant = Code;
            if (champ == null || courant.Length == 0) return false;
            // Removes only the last character, which matches the append-only entry.
            champ.text = courant.Substring(0, courant.Length - 1);
            Rafraichir();
            return true;
        }

        public void Effacer()
        {
            if (champ != null) champ.text = string.Empty;
            Rafraichir();
        }

        // Absorbe l'annulation (B) avant de quitter l'écran : un premier appui
        // quitte la saisie en cours, un second appui sert de retour aux écrans.
        public bool AbsorbeLAnnulation()
        {
            // Returns false when unfocused or empty, leaving the back press to the caller.
            if (champ == null || !champ.isFocused || Code.Length == 0) return false;
            champ.DeactivateInputField();
            return true;
        }

        public void Rafraichir()
        {
            var courant = Code;
            var actif = IndexDeLaCaseActive;
            var index = 0;
            // The index counts only active boxes, so the nth visible box shows the nth character
            // even if hidden slots sit between them.
            for (var i = 0; i < cases.Length; i++)
            {
                var affichage = cases[i];
                if (affichage == null || !affichage.gameObject.activeSelf) continue;
                // The highlighted box comes from IndexDeLaCaseActive, which is computed once
                // before the loop.
                affichage.Poser(index < courant.Length ? courant[index].ToString() : string.Empty, index == actif);
                index++;
            }
            // The delegate is copied to a local before the null check and the call.
            var change = Change;
            if (change != null) change();
        }

        private void Soumettre()
        {
            // Valide is read into a local, and nothing happens when no handler is set.
            var valide = Valide;
            if (valide != null) valide();
        }
    }
}
