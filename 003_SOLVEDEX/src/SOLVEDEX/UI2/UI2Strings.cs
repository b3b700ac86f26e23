using System;
using System.Collections.Generic;
using I2.Loc;
using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Résolution des libellés du chantier UI2.
    ///
    /// Deux sources, dans cet ordre :
    ///   1. I2, quand la langue est chargée et le terme connu :
    ///      LocalizationManager.GetTranslation.
    ///   2. Un dictionnaire embarqué, pour les termes au préfixe ui2_.
    ///
    /// Quand aucune des deux ne répond, le manque est signalé une fois
    /// (MissingLabelTag) et le libellé de repli est rendu.
    /// </summary>
    public static partial class UI2Strings
    {
        public const string TermPrefix = "ui2_";

        public const string ValeurVide = "—";
        public const string MarqueDAttente = "…";

        public const string PivotLanguageCode = "en";
        public const string FrenchLanguageCode = "fr";
        public const string MissingLabelTag = "UI2_TERME_SANS_LIBELLE";

        static readonly Dictionary<string, string[]> labels = ImporterLibelles();

        /// <summary>
        /// Termes livrés volontairement sans libellé.
        /// </summary>
        static readonly HashSet<string> intentionallyEmpty = new HashSet<string>();

        static readonly HashSet<string> reportedMissing = new HashSet<string>(StringComparer.Ordinal);
        static string languageOverrideForTests;

        public static IEnumerable<string> KnownTerms => labels.Keys;
        public static int KnownCount => labels.Count;

        /// <summary>
        /// Un terme livré intentionnellement sans libellé.
        /// </summary>
        public static bool IsIntentionallyEmpty(string term)
        {
            return !string.IsNullOrEmpty(term) && intentionallyEmpty.Contains(term);
        }

        public static bool IsKnown(string term) => !string.IsNullOrEmpty(term) && labels.ContainsKey(term);
        public static bool IsUi2Term(string term) => !string.IsNullOrEmpty(term)
            && term.StartsWith(TermPrefix, StringComparison.Ordinal);

        /// <summary>
        /// Libellé embarqué. Un libellé français vide retombe sur l'anglais,
        /// sauf pour un terme volontairement vide.
        /// </summary>
        public static bool TryGetLabel(string term, string languageCode, out string label)
        {
            label = null;
            if (string.IsNullOrEmpty(term) || !labels.TryGetValue(term, out var row))
            {
                return false;
            }

            // Column 0 is English and column 1 French. For example, a row {"Save", ""} asked for
            // "fr" gives "Save" through the fallback below, unless the term is intentionally
            // empty.
            label = IsFrench(languageCode) ? row[1] : row[0];
            // An intentionally empty term keeps its empty French label. TryGetLabel still returns
            // true, so Resolve returns "" rather than the prefab fallback.
            if (string.IsNullOrEmpty(label) && !intentionallyEmpty.Contains(term))
            {
                label = row[0];
            }
            return true;
        }

        static bool IsFrench(string languageCode) => IsFrenchLanguageCode(languageCode);

        public static bool IsFrenchLanguageCode(string languageCode)
        {
            // Matched as a case-insensitive prefix, so "fr", "FR" and "fr-CA" all count as French.
            return !string.IsNullOrEmpty(languageCode)
                && languageCode.StartsWith(FrenchLanguageCode, StringComparison.OrdinalIgnoreCase);
        }

        public static bool CurrentLanguageIsFrench() => IsFrenchLanguageCode(CurrentLanguageCode());

        /// <summary>
        /// Accord du nombre : en français 0 et 1 sont au singulier, ailleurs seul 1 l'est.
        /// </summary>
        public static bool AuSingulier(int nombre, string languageCode)
        {
            // Only the magnitude matters: -1 agrees like 1, and in French 0 and 1 both take the
            // singular.
            int valeur = nombre < 0 ? -nombre : nombre;
            return IsFrenchLanguageCode(languageCode) ? valeur < 2 : valeur == 1;
        }

        public static string CurrentLanguageCode()
        {
            // A test override wins over I2, so tests can pick a language without I2 being
            // initialised.
            if (!string.IsNullOrEmpty(languageOverrideForTests))
            {
                return languageOverrideForTests;
            }
            try
            {
                var cached = I2.Loc.LocalizationManager.CurrentLanguageCode;
                if (!string.IsNullOrEmpty(cached))
                {
                    return cached;
                }
            }
            catch (Exception)
            {
                // pas d'initialisation I2 en mode headless (tests unitaires)
            }
            // With no override and no usable I2 code, the pivot language "en" is used.
            return PivotLanguageCode;
        }

        // --- source 1 : I2 -------------------------------------------------

        /// <summary>
        /// Lit la table I2 de la langue active. Chaîne vide si I2 n'est pas
        /// disponible ou si le terme n'y est pas traduit. Ne lance jamais.
        /// </summary>
        public static string TryI2(string term)
        {
            try
            {
                var translated = I2.Loc.LocalizationManager.GetTranslation(
                    term,
                    true,
                    0,
                    true,
                    false,
                    null,
                    null,
                    true);
                // I2 can hand back the term itself when it has no translation. Treating that as
                // "not translated" lets the embedded table or the fallback take over instead of
                // showing the raw key.
                if (!string.IsNullOrEmpty(translated) && translated != term)
                {
                    return translated;
                }
            }
            catch (Exception)
            {
                // pas d'initialisation I2 en mode headless (tests unitaires)
            }
            return string.Empty;
        }

        /// <summary>
        /// Résout un terme paramétré : « {0} » est remplacé par la valeur de
        /// l'usager, « {1} », « {2} » par leurs suivants dans l'ordre.
        ///
        /// Le remplacement ne passe pas par string.Format : une valeur venue du jeu
        /// peut contenir des accolades.
        /// </summary>
        public static string Format(string term, string languageCode, string fallback, string valeur)
        {
            // Each value is inserted with plain Replace, so braces inside a game value are kept as
            // typed. A missing value becomes an empty string, not "null".
            return Resolve(term, languageCode, fallback).Replace("{0}", valeur ?? string.Empty);
        }

        public static string Format(string term, string languageCode, string fallback,
                                     string valeur, string seconde)
        {
            return Resolve(term, languageCode, fallback)
                .Replace("{0}", valeur ?? string.Empty)
                .Replace("{1}", seconde ?? string.Empty);
        }

        public static string Format(string term, string languageCode, string fallback,
                                     string valeur, string seconde, string troisieme)
        {
            return Resolve(term, languageCode, fallback)
                .Replace("{0}", valeur ?? string.Empty)
                .Replace("{1}", seconde ?? string.Empty)
                .Replace("{2}", troisieme ?? string.Empty);
        }

        public static string Resolve(string term, string languageCode, string fallback)
        {
            // I2 is tried first, so a translation added in I2 always beats the embedded table for
            // the same term.
            var fromI2 = TryI2(term);
            if (!string.IsNullOrEmpty(fromI2))
            {
                return fromI2;
            }
            if (TryGetLabel(term, languageCode, out var fromTable))
            {
                return fromTable;
            }
            // Reached only when neither source knows the term. The caller's fallback, usually the
            // prefab text, is returned as is.
            ReportMissing(term);
            return fallback;
        }

        // --- application sur des prefabs fraîchement instanciés -----------

        /// <summary>
        /// Applique les libellés embarqués aux textes de l'arbre de <paramref name="root"/>.
        /// Retourne le nombre de textes appliqués.
        /// </summary>
        public static int Apply(GameObject root)
        {
            if (root == null)
            {
                return 0;
            }
            // true includes inactive children, so texts under hidden panels are labelled before
            // they are shown.
            return ApplySur(root.GetComponentsInChildren<TextMeshProUGUI>(true));
        }

        /// <summary>
        /// Apply sur l'arbre de <paramref name="root"/> sauf les sous-arbres exclus.
        /// </summary>
        public static int Apply(GameObject root, IList<Transform> exclus)
        {
            if (root == null)
            {
                return 0;
            }
            // With no exclusions this is the same as the full-tree Apply.
            if (exclus == null || exclus.Count == 0)
            {
                return Apply(root);
            }
            var collected = new List<TextMeshProUGUI>();
            UI2ContratsDOuverture.Relever(root.transform, exclus, collected);
            return ApplySur(collected);
        }

        static int ApplySur(IList<TextMeshProUGUI> texts)
        {
            // The language is read once for the whole list, so every text in one pass uses the
            // same language.
            var language = CurrentLanguageCode();
            var applied = 0;
            for (var i = 0; i < texts.Count; i++)
            {
                if (AppliquerUn(texts[i], language))
                {
                    applied++;
                }
            }
            return applied;
        }

        /// <summary>
        /// Applique la liste à partir de <paramref name="debut"/> dans la limite de
        /// <paramref name="budgetMs"/>. Retourne l'index du premier texte non traité,
        /// la longueur quand tout est passé.
        /// </summary>
        public static int ApplyParTranche(IList<TextMeshProUGUI> texts, int debut, double budgetMs)
        {
            // A null list returns 0, which is indistinguishable from "stopped at index 0".
            if (texts == null)
            {
                return 0;
            }
            // The language is read again for each batch. A language change between batches
            // therefore applies to the remaining texts.
            var language = CurrentLanguageCode();
            var pas = new UI2Tranche.Pas(budgetMs);
            int i = debut;
            // The returned index is where the next call should resume. If the budget is already
            // spent, debut is returned unchanged. The loop counts every visited text, applied or
            // not.
            while (i < texts.Count && pas.Encore())
            {
                AppliquerUn(texts[i], language);
                i++;
            }
            return i;
        }

        /// <summary>
        /// Applique le libellé embarqué quand I2 ne traduit pas le terme ui2_ du texte.
        /// </summary>
        static bool AppliquerUn(TextMeshProUGUI text, string language)
        {
            var localize = TermeDeLaPasse(text);
            // When I2 translates the term, the Localize component already displays it, so this
            // pass leaves the text alone and does not count it.
            if (localize == null || !string.IsNullOrEmpty(TryI2(localize.mTerm)))
            {
                return false;
            }

            if (!TryGetLabel(localize.mTerm, language, out var label))
            {
                ReportMissing(localize.mTerm);
                return false;
            }
            // Assign only on change, so a text that already shows the label is not marked dirty
            // and rebuilt for nothing.
            if (text.text != label)
            {
                text.text = label;
            }
            return true;
        }

        /// <summary>
        /// Vrai pour un TextMeshProUGUI portant un Localize à terme ui2_.
        /// </summary>
        public static bool EstReecritParLaPasse(TMP_Text text)
        {
            return text is TextMeshProUGUI && TermeDeLaPasse(text) != null;
        }

        static Localize TermeDeLaPasse(TMP_Text text)
        {
            if (text == null)
            {
                return null;
            }
            var localize = text.GetComponent<Localize>();
            // Only a Localize carrying a ui2_ term is handled here. Other terms are left entirely
            // to I2.
            return localize != null && IsUi2Term(localize.mTerm) ? localize : null;
        }

        static void ReportMissing(string term)
        {
            // Only ui2_ terms are reported, and HashSet.Add returns false for a term already seen.
            // Each missing term is logged at most once until ResetForTests clears the set.
            if (!IsUi2Term(term) || !reportedMissing.Add(term))
            {
                return;
            }
            UnityEngine.Debug.LogWarning($"[BBBUI2] {MissingLabelTag} terme={term} " +
                "consequence=le-repli-du-prefab-reste-affiche (un libelle de developpement, souvent anglais, part en production)");
        }

        /// <summary>Termes sans libellé signalés cette session.</summary>
        public static int MissingReports => reportedMissing.Count;

        public static void OverrideLanguageForTests(string languageCode)
        {
            languageOverrideForTests = languageCode;
        }

        public static void ResetForTests()
        {
            reportedMissing.Clear();
            languageOverrideForTests = null;
        }

    }
}
