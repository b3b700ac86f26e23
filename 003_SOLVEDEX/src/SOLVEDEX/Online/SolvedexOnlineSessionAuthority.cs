using System;
using System.Collections;
using UnityEngine;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Source unique du jeton d'accès de la session du joueur pour le transport du jeu.
    /// Le client du backend l'installe ; chaque changement de session (installation,
    /// révocation, retrait) avance la génération, et toute réponse tirée sous une
    /// génération passée est obsolète.
    /// </summary>
    public static class SolvedexOnlineSessionAuthority
    {
        public const string Tag = "SOLVEDEX_SESSION_AUTORITE";

        private static Func<string> source;
        private static Func<Action<bool>, IEnumerator> rafraichir;
        private static int generation;

        /// <summary>La génération de la session ; elle avance à chaque changement.</summary>
        public static int Generation => generation;

        /// <summary>Vrai quand une source de session est installée.</summary>
        public static bool Installee => source != null;

        /// <summary>Le jeton d'accès courant, tiré de la source à chaque lecture ; vide sans session.</summary>
        public static string AccessToken
        {
            get
            {
                if (source == null) return string.Empty;
                try { return source() ?? string.Empty; }
                catch (Exception) { return string.Empty; }
            }
        }

        public static void Installer(Func<string> jeton, Func<Action<bool>, IEnumerator> rafraichissement)
        {
            source = jeton;
            rafraichir = rafraichissement;
            generation++;
            Debug.Log("[SOLVEDEXOnline] " + Tag + " installee generation=" + generation);
        }

        /// <summary>La source se retire : plus aucun jeton n'est servi.</summary>
        public static void Retirer()
        {
            source = null;
            rafraichir = null;
            generation++;
            Debug.Log("[SOLVEDEXOnline] " + Tag + " retiree generation=" + generation);
        }

        /// <summary>La session est révoquée : tout ce qui a été tiré avant devient obsolète.</summary>
        public static void Revoquer(string raison)
        {
            generation++;
            Debug.Log("[SOLVEDEXOnline] " + Tag + " revoquee raison=" + (string.IsNullOrEmpty(raison) ? "-" : raison)
                + " generation=" + generation);
        }

        /// <summary>
        /// Un refus visait un accès déjà remplacé : le jeton refusé n'est plus le jeton courant.
        /// </summary>
        public static bool UnRefusVisUnAccesRemplace(string accesRefuse, string accesCourant)
        {
            return !string.IsNullOrEmpty(accesRefuse) && !string.IsNullOrEmpty(accesCourant)
                && !string.Equals(accesRefuse, accesCourant, StringComparison.Ordinal);
        }

        /// <summary>Une rotation du jeton par la source installée ; faux sans source.</summary>
        public static IEnumerator Rotate(Action<bool> fini)
        {
            var rotation = rafraichir;
            if (rotation == null)
            {
                fini?.Invoke(false);
                yield break;
            }
            bool reussie = false;
            yield return rotation(r => reussie = r);
            fini?.Invoke(reussie);
        }

        /// <summary>
        /// La rotation unique après un refus : si le jeton refusé a déjà été remplacé, le
        /// jeton courant sert sans nouvelle rotation.
        /// </summary>
        public static IEnumerator RotateApresUnRefus(string accesRefuse, Action<bool> fini)
        {
            if (UnRefusVisUnAccesRemplace(accesRefuse, AccessToken))
            {
                fini?.Invoke(true);
                yield break;
            }
            yield return Rotate(fini);
        }
    }
}
