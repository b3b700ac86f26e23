// Stand-in for I2 Localization: no language source is loaded, so a translation is the term itself; the Localize component shows its term in its text.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        private static string currentLanguage = "English";
        private static string currentLanguageCode = "en";

        public delegate void OnLocalizeCallback();

        public static event OnLocalizeCallback OnLocalizeEvent;

        public static string CurrentLanguage
        {
            get { return currentLanguage; }
            set
            {
                if (string.IsNullOrEmpty(value) || value == currentLanguage) return;
                currentLanguage = value;
                LocalizeAll();
            }
        }

        public static string CurrentLanguageCode
        {
            get { return currentLanguageCode; }
            set
            {
                if (string.IsNullOrEmpty(value) || value == currentLanguageCode) return;
                currentLanguageCode = value;
                LocalizeAll();
            }
        }

        public static bool HasLanguage(string language, bool allowDiscartingRegion = true, bool initialize = true, bool skipDisabled = true)
        {
            return false;
        }

        public static List<string> GetAllLanguages(bool skipDisabled = true)
        {
            return new List<string>();
        }

        /// <summary>The term itself: there is no translation to give.</summary>
        public static string GetTranslation(string Term, bool FixForRTL = true, int maxLineLengthForRTL = 0, bool ignoreRTLnumbers = true, bool applyParameters = false, GameObject localParametersRoot = null, string overrideLanguage = null, bool allowLocalizedParameters = true)
        {
            return Term;
        }

        public static bool TryGetTranslation(string Term, out string Translation, bool FixForRTL = true, int maxLineLengthForRTL = 0, bool ignoreRTLnumbers = true, bool applyParameters = false, GameObject localParametersRoot = null, string overrideLanguage = null)
        {
            Translation = Term;
            return false;
        }

        public static string GetTermTranslation(string Term, bool FixForRTL = true, int maxLineLengthForRTL = 0, bool ignoreRTLnumbers = true, bool applyParameters = false, GameObject localParametersRoot = null, string overrideLanguage = null, bool allowLocalizedParameters = true)
        {
            return Term;
        }

        /// <summary>Tells every Localize component and listener that the language changed.</summary>
        public static void LocalizeAll(bool Force = false)
        {
            foreach (Localize l in Localize.All.ToArray())
            {
                if (l != null) l.OnLocalize(Force);
            }
            OnLocalizeEvent?.Invoke();
        }
    }

    [Serializable]
    public struct LocalizedString
    {
        public string mTerm;
        public bool mRTL_IgnoreArabicFix;
        public int mRTL_MaxLineLength;
        public bool mRTL_ConvertNumbers;
        public bool m_DontLocalizeParameters;

        public LocalizedString(string term)
        {
            mTerm = term;
            mRTL_IgnoreArabicFix = false;
            mRTL_MaxLineLength = 0;
            mRTL_ConvertNumbers = false;
            m_DontLocalizeParameters = false;
        }

        public static implicit operator string(LocalizedString s)
        {
            return s.ToString();
        }

        public static implicit operator LocalizedString(string term)
        {
            return new LocalizedString(term);
        }

        public override string ToString()
        {
            return LocalizationManager.GetTranslation(mTerm);
        }
    }

    /// <summary>Sets the text of its object (TextMeshPro or UI Text) to the translation of its term.</summary>
    public class Localize : MonoBehaviour
    {
        internal static readonly List<Localize> All = new List<Localize>();

        public string mTerm = string.Empty;
        public string mTermSecondary = string.Empty;
        public string FinalTerm;
        public string FinalSecondaryTerm;
        public bool LocalizeOnAwake = true;
        public bool IgnoreRTL;
        public bool AllowLocalizedParameters = true;
        public UnityEngine.Events.UnityEvent LocalizeEvent = new UnityEngine.Events.UnityEvent();

        public string Term
        {
            get { return mTerm; }
            set { SetTerm(value); }
        }

        public string SecondaryTerm
        {
            get { return mTermSecondary; }
            set { mTermSecondary = value; }
        }

        private void Awake()
        {
            if (!All.Contains(this)) All.Add(this);
        }

        private void OnEnable()
        {
            if (!All.Contains(this)) All.Add(this);
            OnLocalize();
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        public void SetTerm(string primary)
        {
            if (!string.IsNullOrEmpty(primary)) FinalTerm = mTerm = primary;
            OnLocalize(true);
        }

        public void SetTerm(string primary, string secondary)
        {
            if (!string.IsNullOrEmpty(primary)) FinalTerm = mTerm = primary;
            FinalSecondaryTerm = mTermSecondary = secondary;
            OnLocalize(true);
        }

        public bool GetFinalTerms(out string primaryTerm, out string secondaryTerm)
        {
            primaryTerm = mTerm;
            secondaryTerm = mTermSecondary;
            return !string.IsNullOrEmpty(mTerm);
        }

        public void OnLocalize(bool Force = false)
        {
            if (!isActiveAndEnabled && !Force) return;
            if (string.IsNullOrEmpty(mTerm)) return;
            string translation = LocalizationManager.GetTranslation(mTerm);
            var tmp = GetComponent<TMPro.TMP_Text>();
            if (tmp != null)
            {
                tmp.text = translation;
            }
            else
            {
                var text = GetComponent<UnityEngine.UI.Text>();
                if (text != null) text.text = translation;
            }
            LocalizeEvent?.Invoke();
        }
    }

    /// <summary>Parameters ({[NAME]}) given to the texts under its object.</summary>
    public class LocalizationParamsManager : MonoBehaviour
    {
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>();

        public string GetParameterValue(string ParamName)
        {
            return parameters.TryGetValue(ParamName, out string value) ? value : null;
        }

        public void SetParameterValue(string ParamName, string ParamValue, bool localize = true)
        {
            parameters[ParamName] = ParamValue;
            if (localize)
            {
                foreach (Localize l in GetComponentsInChildren<Localize>()) l.OnLocalize(true);
            }
        }
    }
}
