using System;
using System.Globalization;
using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'identifiant public du joueur local. Ce script ne demande rien au réseau:
    /// pseudo et tag viennent de l'instantané du compte vérifié.
    ///
    /// Une forme « pseudo#tag » refusée retombe seulement sur le handle entier que le backend
    /// porte déjà; le client n'invente aucun autre fragment.
    /// </summary>
    public static class UI2MonIdentifiant
    {
        public const string CopieTag = "UI2_MON_ID_COPIE";

        /// <summary>Titre du toast de copie.</summary>
        public const string TermeCopie = "ui2_mon_id_copie";

        /// <summary>Libellé qui précède l'identifiant.</summary>
        public const string TermeLibelle = "ui2_mon_id";

        public const string TermeTitre = "ui2_mon_id_titre";
        public const string TermeExplication = "ui2_mon_id_explication";

        /// <summary>Compte sans identifiant lisible.</summary>
        public const string TermeSansId = "ui2_compte_sans_identifiant";

        public const string Ellipse = "…";

        /// <summary>Identifiant « pseudo#tag » du compte vérifié, sinon le handle du backend s'il
        /// est valide; vide hors ligne.</summary>
        public static string Handle
        {
            get
            {
                UI2BackendSnapshot snap = UI2Stubs.BackendSnapshot;
                if (snap == null || !UI2Stubs.BackendEnLigne)
                {
                    return string.Empty; // jamais un id inventé hors ligne
                }
                string pseudo = (UI2Stubs.Pseudo ?? string.Empty).Trim();
                string tag = (snap.Tag ?? string.Empty).Trim();
                // The composed "pseudo#tag" takes priority; the backend's raw handle is only used
                // when that form is not valid.
                string propre = UI2Handle.Composer(pseudo, tag);
                if (UI2Handle.FormeValide(propre))
                {
                    return propre;
                }
                string brut = (snap.Handle ?? string.Empty).Trim();
                return UI2Handle.FormeValide(brut) ? brut : string.Empty;
            }
        }

        /// <summary>Faux tant qu'aucun compte vérifié n'expose un identifiant lisible.</summary>
        public static bool Connu
        {
            get { return Handle.Length > 0; }
        }

        /// <summary>L'identifiant retenu avec le tag teinté.</summary>
        public static string Riche(Color teinteDuTag)
        {
            string handle = Handle;
            return handle.Length == 0 ? string.Empty : UI2Handle.Riche(handle, UI2Stubs.Pseudo, teinteDuTag);
        }

        /// <summary>
        /// Identifiant mis en forme qui tient dans la largeur donnée: le pseudo est abrégé par
        /// graphèmes, suivi d'une ellipse, le tag reste entier.
        /// </summary>
        public static string Tenir(TMP_Text cible, string format, float largeur, Color teinteDuTag, bool riche)
        {
            string handle = Handle;
            string pseudo, tag;
            if (handle.Length == 0 || !UI2Handle.TryDecouper(handle, out pseudo, out tag))
            {
                return string.Empty;
            }
            string modele = string.IsNullOrEmpty(format) ? "{0}" : format;
            string complet = Poser(modele, pseudo, tag, teinteDuTag, riche);
            if (cible == null || largeur <= 0f
                || cible.GetPreferredValues(complet).x <= largeur)
            {
                return complet;
            }
            // The pseudo is cut by text elements so that a combining sequence or a surrogate pair
            // is never split.
            StringInfo graphèmes = new StringInfo(pseudo);
            int total = graphèmes.LengthInTextElements;
            // This is a binary search for the longest prefix that fits, between 1 element and
            // total minus 1. The one-element form is the result when even the shortest try
            // overflows.
            int gardé = 1;
            // For example, a 5-element pseudo tries prefixes of 1 to 4 elements: first 2, then 3
            // or 1, and so on.
            int jusqu = Math.Max(1, total - 1);
            string trouvé = Poser(modele,
                graphèmes.SubstringByTextElements(0, 1) + "…", tag, teinteDuTag, riche);
            while (gardé <= jusqu)
            {
                int milieu = (gardé + jusqu) / 2;
                string essai = Poser(modele,
                    graphèmes.SubstringByTextElements(0, milieu) + "…", tag, teinteDuTag, riche);
                if (cible.GetPreferredValues(essai).x <= largeur)
                {
                    trouvé = essai;
                    gardé = milieu + 1;
                }
                else
                {
                    jusqu = milieu - 1;
                }
            }
            return trouvé;
        }

        private static string Poser(string modele, string pseudo, string tag,
            Color teinteDuTag, bool riche)
        {
            string porté = riche
                ? UI2Handle.Riche(pseudo + "#" + tag, pseudo, teinteDuTag)
                : UI2Handle.Neutraliser(pseudo + "#" + tag);
            // Replace plutôt qu'un format, pour que des accolades dans un pseudo ne soient
            // pas relues comme un format.
            return modele.Replace("{0}", porté);
        }

        /// <summary>
        /// Copie l'identifiant dans le presse-papiers; Copie.Rien s'il n'y en a pas ou si la
        /// copie échoue.
        /// </summary>
        public static Copie Copier()
        {
            string handle = Handle;
            if (handle.Length == 0)
            {
                Debug.Log("[BBBUI2] " + CopieTag + " resultat=refus cause=aucun-identifiant");
                return Copie.Rien;
            }
            try
            {
                // Any exception from the clipboard is turned into Copie.Rien, so callers never see
                // it.
                GUIUtility.systemCopyBuffer = handle;
            }
            catch (Exception erreur)
            {
                Debug.LogWarning("[BBBUI2] " + CopieTag + " resultat=echec type="
                    + erreur.GetType().Name);
                return Copie.Rien;
            }
            Debug.Log("[BBBUI2] " + CopieTag + " resultat=copie quoi=" + Copie.Handle);
            return Copie.Handle;
        }

        /// <summary>Toast de succès après une copie réussie; rien sinon.</summary>
        public static void AccuserLaCopie(Copie quoi)
        {
            if (quoi != Copie.Handle)
            {
                return;
            }
            string langue = UI2Strings.CurrentLanguageCode();
            UI2Toasts.Montrer(UI2Toast.Type.Succes,
                UI2Strings.Resolve(TermeCopie, langue, "ID copied"),
                UI2Handle.Neutraliser(Handle), null);
        }

        public enum Copie
        {
            Rien,
            Handle,
        }
    }
}
