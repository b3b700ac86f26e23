using System.Globalization;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Projection du registre d'états en termes d'affichage&#160;: une absence de donnée s'affiche
    /// en <strong>un</strong> signe (<c>—</c>, <c>…</c>), jamais en «&#160;0&#160;».
    /// </summary>
    public static class UI2EtatVisible
    {
        public const string TermeIndisponible = "ui2_etat_indisponible";
        public const string TermeSansSession = "ui2_etat_sans_session";
        public const string TermeReprendre = "ui2_etat_reprendre";

        /// <summary>
        /// Vrai quand le domaine est servi, ou quand les données de développement sont peuplées.
        /// </summary>
        public static bool DonneeAffichable(string domaine)
        {
            return UI2EtatsDeDomaine.Servi(domaine) || UI2Stubs.DonneesPeuplees;
        }

        /// <summary>
        /// Le signe de l'absence&#160;: «&#160;…&#160;» pendant le chargement, «&#160;—&#160;» sinon.
        /// </summary>
        public static string MarqueDe(string domaine)
        {
            // Inconnu and Indisponible both show "—"; only loading shows "…".
            return UI2EtatsDeDomaine.EnChargement(domaine) ? "…" : "—";
        }

        public static string Nombre(string domaine, int valeur)
        {
            // Invariant culture, so numbers never pick up locale digit grouping.
            return DonneeAffichable(domaine)
                ? valeur.ToString(CultureInfo.InvariantCulture)
                : MarqueDe(domaine);
        }

        public static string Texte(string domaine, string valeur)
        {
            if (!DonneeAffichable(domaine)) return MarqueDe(domaine);
            // A served but empty value still shows "—", never an empty label.
            return string.IsNullOrEmpty(valeur) ? "—" : valeur;
        }

        /// <summary>La phrase localisée du terme quand la donnée est affichable, sinon le signe de l'absence.</summary>
        public static string ChoixVide(string domaine, string terme, string repli)
        {
            if (!DonneeAffichable(domaine)) return MarqueDe(domaine);
            return UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), repli);
        }

        /// <summary>Vrai tant que le domaine attend encore sa réponse.</summary>
        public static bool ListeEnAttente(string domaine)
        {
            return UI2EtatsDeDomaine.EnChargement(domaine);
        }

        /// <summary>
        /// Vrai tant qu'au moins un domaine cité attend encore et qu'aucun n'a encore échoué.
        /// </summary>
        public static bool ListeEnAttenteComposite(params string[] domaines)
        {
            // Checks unavailability first: one failed domain stops the wait even if others are
            // still loading.
            if (domaines == null || domaines.Length == 0) return false;
            for (var i = 0; i < domaines.Length; i++)
            {
                if (UI2EtatsDeDomaine.Indisponible(domaines[i])) return false;
            }
            for (var i = 0; i < domaines.Length; i++)
            {
                if (UI2EtatsDeDomaine.EnChargement(domaines[i])) return true;
            }
            return false;
        }

        /// <summary>
        /// Terme d'une liste vide&#160;: vide pour que l'appelant laisse son propre repli décider,
        /// sinon le terme «&#160;indisponible&#160;» ou «&#160;sans session&#160;».
        /// </summary>
        public static string TermeDeListeVide(string domaine)
        {
            if (UI2EtatsDeDomaine.EnChargement(domaine)) return string.Empty;
            if (UI2EtatsDeDomaine.Indisponible(domaine))
            {
                return string.Equals(UI2EtatsDeDomaine.Raison(domaine), UI2EtatsDeDomaine.RaisonSansSession, System.StringComparison.Ordinal)
                    ? TermeSansSession
                    : TermeIndisponible;
            }
            // Aucune hydratation tentée : sous --stub, les données de développement tiennent lieu de contenu.
            if (UI2EtatsDeDomaine.EtatDu(domaine) == UI2EtatsDeDomaine.Etat.Inconnu && UI2Stubs.DonneesPeuplees)
                return string.Empty;
            // Reaching here means Servi or Inconnu under stub data; an empty term lets the
            // caller's own fallback speak.
            return UI2EtatsDeDomaine.EtatDu(domaine) == UI2EtatsDeDomaine.Etat.Inconnu ? TermeSansSession : string.Empty;
        }

        /// <summary>La phrase localisée du terme — vide quand le domaine cité a du contenu ou attend encore.</summary>
        public static string PhraseDeListeVide(string domaine)
        {
            var terme = TermeDeListeVide(domaine);
            return string.IsNullOrEmpty(terme) ? string.Empty : UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), string.Empty);
        }

        /// <summary>
        /// Terme d'une liste vide composée de plusieurs domaines&#160;: le premier domaine tombé
        /// l'emporte, puis un domaine en chargement ou servi rend vide, sinon le terme du premier domaine.
        /// </summary>
        public static string TermeDeListeVideComposite(params string[] domaines)
        {
            if (domaines == null || domaines.Length == 0) return string.Empty;
            for (var i = 0; i < domaines.Length; i++)
            {
                if (UI2EtatsDeDomaine.Indisponible(domaines[i])) return TermeDeListeVide(domaines[i]);
            }
            for (var i = 0; i < domaines.Length; i++)
            {
                if (UI2EtatsDeDomaine.EnChargement(domaines[i])) return string.Empty;
            }
            for (var i = 0; i < domaines.Length; i++)
            {
                if (UI2EtatsDeDomaine.Servi(domaines[i])) return string.Empty;
            }
            // Every domain is Inconnu here, so the first domain's term decides.
            return TermeDeListeVide(domaines[0]);
        }

        public static string PhraseDeListeVideComposite(params string[] domaines)
        {
            var terme = TermeDeListeVideComposite(domaines);
            return string.IsNullOrEmpty(terme) ? string.Empty : UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), string.Empty);
        }

        /// <summary>
        /// La phrase par capacité&#160;: vide quand la capacité est disponible, sinon le texte de la
        /// raison de son indisponibilité.
        /// </summary>
        public static string PhraseDeListeVideParCapacite(string capacite)
        {
            if (string.IsNullOrEmpty(capacite) || UI2Capabilities.IsAvailable(capacite)) return string.Empty;
            return UI2Capabilities.ReasonText(UI2Capabilities.ResolveReasonCode(capacite));
        }
    }

    /// <summary>
    /// Ajustement d'une étiquette à la taille de son texte rendu.
    /// </summary>
    public static class UI2Etiquette
    {
        /// <summary>
        /// Dimensionne la boîte parente sur le texte réellement rendu, marges comprises, en réduisant
        /// la police si la largeur maximale est dépassée.
        /// </summary>
        public static void Ajuster(TMPro.TMP_Text texte, float largeurMaximale = float.PositiveInfinity)
        {
            // Empty or whitespace text leaves the box as it is; a parent RectTransform is
            // required.
            if (texte == null || string.IsNullOrWhiteSpace(texte.text)) return;
            var boite = texte.transform.parent as UnityEngine.RectTransform;
            if (boite == null) return;

            texte.enableWordWrapping = false;
            texte.enableAutoSizing = false;
            texte.overflowMode = TMPro.TextOverflowModes.Overflow;

            // Margins are floored at 10 horizontally and 4 vertically, then zeroed during
            // measurement so they are not counted twice; they are restored at the end.
            var marge = texte.margin;
            marge.x = UnityEngine.Mathf.Max(10f, marge.x);
            marge.z = UnityEngine.Mathf.Max(10f, marge.z);
            marge.y = UnityEngine.Mathf.Max(4f, marge.y);
            marge.w = UnityEngine.Mathf.Max(4f, marge.w);
            texte.margin = UnityEngine.Vector4.zero;

            var taille = MesurerLeRendu(texte);
            var paddingMin = marge.x;
            var paddingMax = marge.z;
            var largeurContenu = largeurMaximale - paddingMin - paddingMax;
            // Shrinks the font in proportion: 300 wide into 200 of content at size 24 gives 16,
            // never below 12. A wide text at the floor may still overflow.
            if (taille.x > largeurContenu && largeurContenu > 0f)
            {
                texte.fontSize = UnityEngine.Mathf.Max(12f, texte.fontSize * largeurContenu / taille.x);
                taille = MesurerLeRendu(texte);
            }

            // Width 117.3 plus margins 10+10 becomes 138 after rounding up.
            boite.SetSizeWithCurrentAnchors(UnityEngine.RectTransform.Axis.Horizontal,
                UnityEngine.Mathf.Ceil(taille.x + paddingMin + paddingMax));
            boite.SetSizeWithCurrentAnchors(UnityEngine.RectTransform.Axis.Vertical,
                UnityEngine.Mathf.Ceil(taille.y + marge.y + marge.w));

            // Le texte remplit sa boîte.
            var triangle = texte.rectTransform;
            triangle.anchorMin = UnityEngine.Vector2.zero;
            triangle.anchorMax = UnityEngine.Vector2.one;
            triangle.offsetMin = triangle.offsetMax = UnityEngine.Vector2.zero;
            texte.margin = marge;
        }

        private static UnityEngine.Vector2 MesurerLeRendu(TMPro.TMP_Text texte)
        {
            // Takes the larger of the preferred and the rendered size, after a forced mesh
            // rebuild, so glyphs that overhang are not clipped.
            var soiDisant = texte.GetPreferredValues(texte.text, float.PositiveInfinity, float.PositiveInfinity);
            texte.ForceMeshUpdate(true, true);
            return UnityEngine.Vector2.Max(soiDisant, texte.GetRenderedValues(false));
        }
    }
}
