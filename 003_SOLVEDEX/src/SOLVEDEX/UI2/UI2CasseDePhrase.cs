using System.Text;
using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Casse de phrase appliquée au rendu d’un texte TMP : un texte entièrement
    // en capitales est récrit en minuscules, avec une majuscule au début de
    // chaque phrase. Un texte qui contient déjà une minuscule, ou aucune
    // lettre, reste tel quel. Les balises <...> sont recopiées sans changement.
    //
    // Le composant s’enregistre comme préprocesseur du texte à l’activation et
    // ne retire le hook que s’il en est encore le détenteur.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TMP_Text))]
    public sealed class UI2CasseDePhrase : MonoBehaviour, ITextPreprocessor
    {
        private TMP_Text texte;

        private void Awake()
        {
            texte = GetComponent<TMP_Text>();
        }

        private void OnEnable()
        {
            Poser();
        }

        public void Poser()
        {
            if (texte == null) texte = GetComponent<TMP_Text>();
            // Reassigns only when another preprocessor, or none, is installed, to avoid redundant
            // dirtying. SetAllDirty forces the text to re-render with the new case.
            if (texte != null && texte.textPreprocessor != (ITextPreprocessor)this)
            {
                texte.textPreprocessor = this;
                texte.SetAllDirty();
            }
        }

        private void OnDisable()
        {
            // Clears the hook only if this component still holds it, so a preprocessor installed
            // since then is kept.
            if (texte != null && texte.textPreprocessor == (ITextPreprocessor)this)
                texte.textPreprocessor = null;
        }

        public string PreprocessText(string text)
        {
            return EnPhrase(text);
        }

        // Casse de phrase sur une chaîne, mêmes règles que le préprocesseur,
        // hors contexte de rendu.
        public static string EnPhrase(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            bool aLettre = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A single lowercase letter anywhere means the text is already cased and it is
                // returned as is. Casing is not checked inside tags.
                if (char.IsLower(c)) return text;
                if (char.IsLetter(c)) aLettre = true;
            }
            if (!aLettre) return text;

            StringBuilder sortie = new StringBuilder(text.Length);
            bool debutDePhrase = true;
            bool balise = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Balise de texte enrichi (<b>…</b>) : recopiée telle quelle.
                if (c == '<') balise = true;
                if (balise)
                {
                    sortie.Append(c);
                    if (c == '>') balise = false;
                    continue;
                }
                if (char.IsLetter(c))
                {
                    // Invariant casing is independent of the device culture. "HELLO. WORLD"
                    // becomes "Hello. World".
                    sortie.Append(debutDePhrase ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
                    debutDePhrase = false;
                    continue;
                }
                sortie.Append(c);
                // Une nouvelle phrase commence après un point, un point
                // d’exclamation ou d’interrogation suivi d’un blanc.
                if ((c == '.' || c == '!' || c == '?')
                    && i + 1 < text.Length && char.IsWhiteSpace(text[i + 1]))
                    debutDePhrase = true;
            }
            return sortie.ToString();
        }
    }
}
