using System;
using UnityEngine;
using UnityEngine.Networking;
using SOLVEDEX.Online;
using SOLVEDEX.UI2;

namespace SOLVEDEX
{
    /// <summary>
    /// Indique au serveur la plateforme et le canal de distribution du
    /// client, par deux en-tetes HTTP.
    /// </summary>
    public static class SolvedexCibleDuClient
    {
        /// <summary>
        /// Both headers are set together on every request passed to Poser.
        /// </summary>
        public const string EnTeteDePlateforme = "X-SOLVEDEX-Client-Platform";
        public const string EnTeteDeCanal = "X-SOLVEDEX-Client-Channel";

        /// <summary>
        /// Variables d'environnement qui forcent la plateforme et le canal
        /// annonces.
        /// </summary>
        public const string VariableDePlateforme = "SOLVEDEX_CLIENT_PLATFORM";

        public const string VariableDeCanal = "SOLVEDEX_CLIENT_CHANNEL";

        public const string PlateformeWindows = "windows";
        public const string PlateformeAndroid = "android";
        public const string PlateformeIos = "ios";
        public const string PlateformeMacos = "macos";

        public const string CanalSite = "site";
        public const string CanalGooglePlay = "googleplay";
        public const string CanalAppStore = "appstore";
        public const string CanalSteam = "steam";

        /// <summary>
        /// Code d'erreur du serveur quand la plateforme ou le canal n'est
        /// pas admis.
        /// </summary>
        public const string CodeCibleRefusee = "client_target_invalid";

        /// <summary>
        /// Longueur maximale d'une valeur forcee par variable.
        /// </summary>
        private const int LongueurMaximaleForcee = 32;

        /// <summary>
        /// Resolution runs once per process, on first access. ResetForTests and
        /// ResoudreCommeUnPlayerPourLesTests are the only ways to redo it.
        /// </summary>
        private static bool s_resolue;
        private static string s_plateforme;
        private static string s_canal;

        /// <summary>
        /// Plateforme annoncee au serveur : une variable de processus bien
        /// formee gagne sur la plateforme reelle.
        /// </summary>
        public static string Plateforme
        {
            get { Resoudre(); return s_plateforme; }
        }

        /// <summary>
        /// Canal annonce au serveur : une variable de processus bien formee
        /// gagne sur le canal du build.
        /// </summary>
        public static string Canal
        {
            get { Resoudre(); return s_canal; }
        }

        /// <summary>
        /// Pose les deux en-tetes sur une requete. Sans effet si elle est nulle.
        /// </summary>
        public static void Poser(UnityWebRequest requete)
        {
            if (requete == null)
            {
                return;
            }

            // Resolution happens before the headers are set, so the header values are never null
            // after it.
            Resoudre();
            requete.SetRequestHeader(EnTeteDePlateforme, s_plateforme);
            requete.SetRequestHeader(EnTeteDeCanal, s_canal);
        }

        /// <summary>
        /// Journalise un refus de cible si le corps porte le code du
        /// serveur ; rend vrai dans ce cas.
        /// </summary>
        /// <param name="route">
        /// Route fonctionnelle, telle que l'appelant la nomme.
        /// </param>
        public static bool JournaliserUnRefusDeCible(string client, string route, string corps)
        {
            // Only an exact ordinal match of the service error code counts. An empty body is never
            // treated as a refusal.
            if (string.IsNullOrEmpty(corps)
                || !string.Equals(SolvedexOnlineServicePrimitives.ReadServiceError(corps),
                    CodeCibleRefusee, StringComparison.Ordinal))
            {
                return false;
            }

            UnityEngine.Debug.LogError("[SOLVEDEXOnline] CIBLE_CLIENT_REFUSEE client=" + client
                + " route=" + route
                + " plateforme=" + Plateforme
                + " canal=" + Canal
                + " consequence=erreur-generique");
            return true;
        }

        /// <summary>
        /// Nom de plateforme annonce pour une plateforme Unity ; toute
        /// plateforme non reconnue compte comme Windows.
        /// </summary>
        public static string PlateformeDe(RuntimePlatform plateforme)
        {
            // Editor platforms other than the macOS one fall to default, so the Windows and Linux
            // editors both report "windows".
            switch (plateforme)
            {
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                    return PlateformeMacos;
                case RuntimePlatform.Android:
                    return PlateformeAndroid;
                case RuntimePlatform.IPhonePlayer:
                    return PlateformeIos;
                default:
                    return PlateformeWindows;
            }
        }

        /// <summary>
        /// Variante pure : le canal de distribution du client.
        /// </summary>
        public static string CanalDe(string plateforme, System.Func<SolvedexCanal> canalDuBuild)
        {
            // Desktop and unknown platforms never report a store channel other than steam.
            bool mobile = string.Equals(plateforme, PlateformeAndroid, StringComparison.Ordinal)
                || string.Equals(plateforme, PlateformeIos, StringComparison.Ordinal);

            if (!mobile)
            {
                bool bureau = string.Equals(plateforme, PlateformeWindows, StringComparison.Ordinal)
                    || string.Equals(plateforme, PlateformeMacos, StringComparison.Ordinal);
                // Steam is reported only on windows or macos. A forced unrecognised platform
                // always gets "site".
                return bureau && canalDuBuild != null && canalDuBuild() == SolvedexCanal.Steam
                    ? CanalSteam : CanalSite;
            }

            // The build channel is read at most once per call, and a missing provider counts as
            // Inconnu.
            SolvedexCanal canal = canalDuBuild == null ? SolvedexCanal.Inconnu : canalDuBuild();
            if (string.Equals(plateforme, PlateformeAndroid, StringComparison.Ordinal)
                && canal == SolvedexCanal.Site)
            {
                return CanalSite;
            }

            if (canal == SolvedexCanal.GooglePlay)
            {
                return CanalGooglePlay;
            }
            if (canal == SolvedexCanal.AppStore)
            {
                return CanalAppStore;
            }

            // Canal du build non reconnu : magasin de la plateforme mobile.
            return string.Equals(plateforme, PlateformeIos, StringComparison.Ordinal)
                ? CanalAppStore : CanalGooglePlay;
        }

        /// <summary>
        /// Forme d'une valeur forcee : un mot ascii, point, tiret ou
        /// soulignement compris, jusqu'a 32 caracteres. Refuse tout le
        /// reste, y compris les espaces en bordure, et toute valeur vide.
        /// Pure pour que ce critere se teste sur des faux, comme le reste.
        /// </summary>
        public static bool FormeForceeValide(string valeur)
        {
            // The 32-character cap and the ASCII-only set keep a forced value short and free of
            // spaces and control characters.
            if (string.IsNullOrEmpty(valeur) || valeur.Length > LongueurMaximaleForcee)
            {
                return false;
            }

            for (int i = 0; i < valeur.Length; i++)
            {
                char caractere = valeur[i];
                bool accepte = (caractere >= 'a' && caractere <= 'z')
                    || (caractere >= 'A' && caractere <= 'Z')
                    || (caractere >= '0' && caractere <= '9')
                    || caractere == '.' || caractere == '_' || caractere == '-';
                if (!accepte)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resolution pure des deux identites : une variable forcee bien
        /// formee remplace la valeur calculee, une variable mal formee est
        /// ignoree et nommee dans <paramref name="ignorees"/>.
        /// </summary>
        public static void Resoudre(RuntimePlatform plateformeReelle,
            System.Func<SolvedexCanal> canalDuBuild, string plateformeForcee,
            string canalForce, out string plateforme, out string canal,
            out string ignorees)
        {
            ignorees = null;
            plateforme = PlateformeDe(plateformeReelle);
            // A null forced value means the variable is absent, which is not reported. Only a
            // present but malformed value is listed as ignored.
            if (plateformeForcee != null)
            {
                if (FormeForceeValide(plateformeForcee))
                {
                    plateforme = plateformeForcee;
                }
                else
                {
                    ignorees = VariableDePlateforme;
                }
            }

            // The channel derives from the final platform, so a forced platform changes the
            // computed channel. For example, forcing "android" with no build channel gives
            // "googleplay".
            canal = CanalDe(plateforme, canalDuBuild);
            if (canalForce != null)
            {
                if (FormeForceeValide(canalForce))
                {
                    canal = canalForce;
                }
                else
                {
                    // If both variables are ignored, the list is
                    // "SOLVEDEX_CLIENT_PLATFORM,SOLVEDEX_CLIENT_CHANNEL".
                    ignorees = ignorees == null ? VariableDeCanal : ignorees + "," + VariableDeCanal;
                }
            }
        }

        private static void Resoudre()
        {
            if (s_resolue)
            {
                return;
            }

            ResoudreDepuis(Application.platform, () => SolvedexCanalDeDistribution.Canal);
        }

        /// <summary>
        /// Recalcule les deux identites du processus depuis une plateforme
        /// et un canal donnes par le test.
        /// </summary>
        public static void ResoudreCommeUnPlayerPourLesTests(RuntimePlatform plateformeReelle,
            System.Func<SolvedexCanal> canalDuBuild)
        {
            ResoudreDepuis(plateformeReelle, canalDuBuild);
        }

        private static void ResoudreDepuis(RuntimePlatform plateformeReelle,
            System.Func<SolvedexCanal> canalDuBuild)
        {
            Resoudre(plateformeReelle, canalDuBuild,
                LireLaVariable(VariableDePlateforme), LireLaVariable(VariableDeCanal),
                out s_plateforme, out s_canal, out string ignorees);
            // The flag is set only after both values are assigned, so the getters never see a
            // half-resolved state.
            s_resolue = true;

            if (ignorees != null)
            {
                UnityEngine.Debug.LogWarning("[SOLVEDEXOnline] CIBLE_CLIENT_VARIABLE_IGNOREE"
                    + " variables=" + ignorees
                    + " consequence=valeur-de-la-plateforme-reelle");
            }

            UnityEngine.Debug.Log("[SOLVEDEXOnline] CIBLE_CLIENT plateforme=" + s_plateforme
                + " canal=" + s_canal + " runtime=" + plateformeReelle);
        }

        /// <summary>
        /// Lit une variable d'environnement par la lecture gardee ; une
        /// valeur vide vaut null.
        /// </summary>
        private static string LireLaVariable(string nom)
        {
            string valeur = UI2Dev.ReadGuardedEnvironmentVariable(nom);
            // An empty variable counts as absent, so it is neither applied nor reported as
            // ignored.
            return string.IsNullOrEmpty(valeur) ? null : valeur;
        }

        public static void ResetForTests()
        {
            s_resolue = false;
            s_plateforme = null;
            s_canal = null;
        }
    }
}
