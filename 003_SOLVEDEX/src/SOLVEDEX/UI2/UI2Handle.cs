using System;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le format et l'affichage des handles — un pseudo, un `#` et un tag de quatre chiffres.
    /// </summary>
    public static class UI2Handle
    {
        /// <summary>Le tag du refus d'un handle malformé.</summary>
        public const string TagDeRefus = "UI2_HANDLE_MALFORME";
        /// <summary>Le séparateur du handle, entre le pseudo et le tag.</summary>
        public const char Separateur = '#';
        /// <summary>La longueur exacte du tag.</summary>
        public const int LongueurDuTag = 4;
        /// <summary>Le nombre maximal de points de code d'un pseudo accepté.</summary>
        public const int LongueurMaxiDuPseudo = 64;
        /// <summary>La taille du tag par rapport au pseudo, en pour cent.</summary>
        public const int PourcentageDuTag = 70;
        /// <summary>Le budget brut d'un handle.</summary>
        public const int LongueurMaximale = 69;
        /// <summary>La raison d'un refus de forme du handle.</summary>
        public const string RaisonForme = "handle_invalide";
        /// <summary>La clé du texte affiché pour un compte effacé.</summary>
        public const string TermeJoueurSupprime = "ui2_joueur_supprime";

        /// <summary>
        /// Découper un handle en pseudo et en tag, au DERNIER `#`.
        /// Refuser un tag dont la longueur n'est pas `LongueurDuTag`.
        /// </summary>
        public static bool TryDecouper(string handle, out string pseudo, out string tag)
        {
            pseudo = string.Empty;
            tag = string.Empty;
            if (string.IsNullOrEmpty(handle)) { return false; }
            int position = handle.LastIndexOf(Separateur);
            // The last '#' must sit exactly five chars from the end. In "Ana#0042" it is at 3 = 8
            // - 4 - 1. A '#' at 0, or no '#' at all, is refused. An earlier '#' stays in the
            // pseudo: "a#b#1234" gives "a#b".
            if (position <= 0 || position != handle.Length - LongueurDuTag - 1) { return false; }
            string aPseudo = handle.Substring(0, position);
            string aTag = handle.Substring(position + 1);
            if (!TagValide(aTag) || !PseudoValide(aPseudo)) { return false; }
            pseudo = aPseudo;
            tag = aTag;
            return true;
        }

        /// <summary>Vrai si le handle se découpe en un pseudo et un tag valides.</summary>
        public static bool FormeValide(string handle)
        {
            return TryDecouper(handle, out _, out _);
        }

        /// <summary>Un tag composé d'exactement quatre chiffres décimaux, zéros non significatifs conservés.</summary>
        public static bool TagValide(string tag)
        {
            if (tag == null || tag.Length != LongueurDuTag) { return false; }
            for (int i = 0; i < tag.Length; i++)
            {
                char c = tag[i];
                // Only ASCII 0–9 pass. char.IsDigit would also accept digits from other scripts.
                if (c < '0' || c > '9') { return false; }
            }
            return true;
        }

        /// <summary>
        /// Un pseudo non vide, sans caractère de contrôle, d'au plus
        /// <see cref="LongueurMaxiDuPseudo"/> points de code.
        /// </summary>
        public static bool PseudoValide(string pseudo)
        {
            if (string.IsNullOrEmpty(pseudo)) { return false; }
            int longueur = 0;
            for (int i = 0; i < pseudo.Length; i++)
            {
                char c = pseudo[i];
                // Control chars are refused wherever they appear, in every UTF-16 unit.
                if (char.IsControl(c)) { return false; }
                // A valid surrogate pair counts as one code point. A lone surrogate is accepted
                // and counts as one.
                if (char.IsHighSurrogate(c) && i + 1 < pseudo.Length && char.IsLowSurrogate(pseudo[i + 1]))
                {
                    i++;
                }
                longueur++;
                if (longueur > LongueurMaxiDuPseudo) { return false; }
            }
            return longueur >= 1;
        }

        /// <summary>
        /// Le nombre de points de code d'un texte — une paire de surrogates compte pour un.
        /// </summary>
        public static int PointsDeCode(string valeur)
        {
            if (string.IsNullOrEmpty(valeur)) { return 0; }
            int points = 0;
            for (int i = 0; i < valeur.Length; i++)
            {
                if (char.IsHighSurrogate(valeur[i]) && i + 1 < valeur.Length && char.IsLowSurrogate(valeur[i + 1]))
                {
                    i++;
                }
                points++;
            }
            return points;
        }

        /// <summary>Composer le handle affichable depuis le pseudo et le tag ; sans tag valide, le pseudo seul.</summary>
        public static string Composer(string pseudo, string tag)
        {
            if (string.IsNullOrEmpty(pseudo)) { return string.Empty; }
            // A bad tag is dropped together with its '#', leaving only the pseudo.
            if (!TagValide(tag)) { return pseudo; }
            return pseudo + Separateur + tag;
        }

        /// <summary>Le handle pour une URL : encodé par `Uri.EscapeDataString`, vide pour un handle vide.</summary>
        public static string PourLUrl(string handle)
        {
            // EscapeDataString turns '#' into %23, so the tag cannot be read as a URL fragment.
            return string.IsNullOrEmpty(handle) ? string.Empty : Uri.EscapeDataString(handle);
        }

        /// <summary>
        /// Le nom affiché pour un compte effacé, traduit dans la langue courante.
        /// </summary>
        public static string NomDeCompteEfface()
        {
            // The English text is used when the key has no translation.
            return UI2Strings.Resolve(
                TermeJoueurSupprime, UI2Strings.CurrentLanguageCode(), "Deleted player");
        }

        /// <summary>Le pseudo d'un handle qui se découpe, vide sinon.</summary>
        public static string PseudoDe(string handle)
        {
            return TryDecouper(handle, out string pseudo, out _) ? pseudo : string.Empty;
        }

        /// <summary>Le tag d'un handle qui se découpe, vide sinon.</summary>
        public static string TagDe(string handle)
        {
            return TryDecouper(handle, out _, out string tag) ? tag : string.Empty;
        }

        /// <summary>
        /// La clé de comparaison d'un pseudo — NFKC puis casse par l'INVARIANT ; un
        /// texte que la normalisation refuse est comparé tel quel.
        /// </summary>
        public static string ClefDeComparaison(string pseudo)
        {
            if (string.IsNullOrEmpty(pseudo)) { return string.Empty; }
            string normalise;
            // Normalize throws ArgumentException on text with invalid code points, such as a lone
            // surrogate. That text is kept as it is.
            try { normalise = pseudo.Normalize(NormalizationForm.FormKC); }
            catch (ArgumentException) { normalise = pseudo; }
            // NFKC folds compatibility forms, so fullwidth "ＡＢ" becomes "ab". Invariant casing
            // keeps the key the same in every culture.
            return normalise.ToLowerInvariant();
        }

        /// <summary>Le handle en texte brut, non anonymisé.</summary>
        public static string Brut(string handle, string displayNameDeRepli)
        {
            return Brut(handle, displayNameDeRepli, false);
        }

        /// <summary>
        /// Le handle en texte brut. Un handle qui ne se découpe pas se replie sur
        /// <paramref name="displayNameDeRepli"/> ; un compte anonymisé rend le nom de
        /// compte effacé.
        /// </summary>
        public static string Brut(string handle, string displayNameDeRepli, bool anonymise)
        {
            if (anonymise)
            {
                return NomDeCompteEfface();
            }
            // Only the fallback name is trimmed. The handle is used as given, so surrounding
            // spaces make it fail to split.
            string repli = (displayNameDeRepli ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(handle))
            {
                return repli;
            }
            if (!TryDecouper(handle, out string pseudo, out string tag))
            {
                // Only the first 24 chars of the bad handle reach the log.
                Debug.LogWarning("[BBBUI2] UI2_HANDLE_MALFORME" + " handle=" + Mot(handle) + " consequence=repli-sur-display_name");
                return repli;
            }
            return pseudo + Separateur + tag;
        }

        /// <summary>
        /// Le handle en texte riche — le pseudo neutralisé, le `#` et le tag réduits à
        /// 70 % et teintés de l'or du thème.
        /// </summary>
        public static string Riche(string handle, string displayNameDeRepli)
        {
            return Riche(handle, displayNameDeRepli, UI2Palette.Current.goldText);
        }

        /// <summary>Riche, éventuellement <b>anonymisé</b> : l'identité réelle n'entre pas.</summary>
        public static string Riche(string handle, string displayNameDeRepli, bool anonymise)
        {
            return Riche(handle, displayNameDeRepli, UI2Palette.Current.goldText, anonymise);
        }

        /// <summary>
        /// Riche sur la teinte indiquée pour le tag.
        /// </summary>
        public static string Riche(string handle, string displayNameDeRepli, Color teinteDuTag)
        {
            return Riche(handle, displayNameDeRepli, teinteDuTag, false);
        }

        /// <summary>Riche sur la teinte indiquée ; <b>anonymisé</b>, seul le nom de compte effacé sort, en encre douce.</summary>
        public static string Riche(string handle, string displayNameDeRepli, Color teinteDuTag,
                                   bool anonymise)
        {
            if (anonymise)
            {
                // When anonymised, neither the handle nor the fallback name appears in the output.
                return "<color=#" + ColorUtility.ToHtmlStringRGB(UI2Clair.EncreDouce) + ">"
                     + NomDeCompteEfface() + "</color>";
            }
            string repli = (displayNameDeRepli ?? string.Empty).Trim();
            // The fallback name also goes through Neutraliser, since it is placed in rich text.
            if (string.IsNullOrEmpty(handle) || !TryDecouper(handle, out string pseudo, out string tag))
            {
                return Neutraliser(repli);
            }

            var sb = new StringBuilder(pseudo.Length + 48);
            // Only the pseudo needs neutralising. A tag that split is four ASCII digits.
            sb.Append(Neutraliser(pseudo));
            // The invariant culture makes the size always read "70".
            sb.Append("<size=").Append(PourcentageDuTag.ToString(CultureInfo.InvariantCulture)).Append("%><color=#");
            sb.Append(ColorUtility.ToHtmlStringRGB(teinteDuTag)).Append('>');
            sb.Append(Separateur).Append(tag);
            sb.Append("</color></size>");
            return sb.ToString();
        }

        /// <summary>
        /// Écrire un texte venu d'un AUTRUI sur un TMP : le `richText` désactivé et
        /// chaque `\` remplacé par sa forme littérale, pour que TMP ne l'avale pas.
        /// </summary>
        public static void PoserLeTexteDAutrui(TMP_Text cible, string texte)
        {
            PoserLeTexteDAutrui(cible, texte, false);
        }

        /// <summary>Sur un texte d'AUTRUI <b>anonymisé</b> : rien de ses caractères n'entre — le nom effacé en encre douce.</summary>
        public static void PoserLeTexteDAutrui(TMP_Text cible, string texte, bool anonymise)
        {
            if (cible == null) { return; }
            if (anonymise)
            {
                // Le texte est entièrement le nôtre : le rich text porte la teinte.
                cible.richText = true;
                cible.text = "<color=#" + ColorUtility.ToHtmlStringRGB(UI2Clair.EncreDouce) + ">"
                    + NomDeCompteEfface() + "</color>";
                return;
            }
            // With rich text off, tags show as plain text. Backslashes are still rewritten so TMP
            // does not treat them as escapes.
            cible.richText = false;
            string t = texte ?? string.Empty;
            cible.text = t.IndexOf('\\') >= 0 ? t.Replace("\\", AntislashLitteral) : t;
        }

        /// <summary>Texte littéral pour un TMP en rich text : le `\` remplacé par sa forme
        /// littérale, puis le `<` mis hors balise, pour qu'il ne soit jamais pris pour
        /// une balise.</summary>
        public static string Neutraliser(string texte)
        {
            if (string.IsNullOrEmpty(texte)) { return string.Empty; }
            string sortie = texte;
            // The replacement for '\' itself contains a backslash, so text that is neutralised
            // twice gets escaped twice.
            if (sortie.IndexOf('\\') >= 0) { sortie = sortie.Replace("\\", AntislashLitteral); }
            return sortie.IndexOf('<') >= 0 ? sortie.Replace("<", ChevronLitteral) : sortie;
        }

        // Les graphies littérales sûres pour TMP : ni l'entité `&lt;` ni un `<` nu ne
        // rendent le caractère pur.
        private const string AntislashLitteral = "\\u005C";
        /// <summary>
        /// The '&lt;' sits inside noparse and is shown as text. Only the closing tag is parsed.
        /// </summary>
        private const string ChevronLitteral = "<noparse><</noparse>";

        private static string Mot(string valeur)
        {
            if (string.IsNullOrEmpty(valeur)) { return "(vide)"; }
            // The cut is made by UTF-16 units, so a long handle gives a log line of bounded
            // length.
            return valeur.Length <= 24 ? valeur : valeur.Substring(0, 24) + "…";
        }

    }
}
