using System;
using UnityEngine;
using SOLVEDEX.MiseAJour;

namespace SOLVEDEX
{
    /// <summary>
    /// Canal de distribution du client, lu dans une ressource embarquee.
    /// </summary>
    public static class SolvedexCanalDeDistribution
    {
        /// <summary>
        /// Chemin de la ressource sous <c>Assets/Resources</c>.
        /// </summary>
        public const string CheminDeLaRessource = "distribution-channel";

        public const string FichierDeLaRessource = "Assets/Resources/" +
            CheminDeLaRessource + ".json";

        public const string EtatNonLu = "non-lu";
        public const string EtatAbsent = "absent";
        public const string EtatIllisible = "illisible";
        public const string EtatCanalInconnu = "canal-inconnu";
        public const string EtatIgnoreEditeur = "ignore-editeur";
        public const string EtatLu = "lu";

        /// <summary>
        /// Resoudre sets s_resolu before loading, so a failed load is not retried until
        /// ResetForTests runs.
        /// </summary>
        private static bool s_resolu;
        private static SolvedexCanal s_canal = SolvedexCanal.Inconnu;
        private static string s_etat = EtatNonLu;

        public static SolvedexCanal Canal
        {
            get { Resoudre(); return s_canal; }
        }

        public static string Etat
        {
            get { Resoudre(); return s_etat; }
        }

        /// <summary>
        /// La mise a jour du code n'est active que pour un client construit
        /// du canal <c>site</c>, sur Windows ou macOS, hors editeur et hors
        /// mode batch.
        /// </summary>
        public static bool MiseAJourDuCodeActive
        {
            get
            {
                // The Canal getter triggers the one-time resource read, which may log an error the
                // first time.
                return EstActive(Canal, Application.platform, Application.isEditor,
                    Application.isBatchMode);
            }
        }

        /// <summary>
        /// Variante pure de <see cref="MiseAJourDuCodeActive"/>.
        /// </summary>
        public static bool EstActive(SolvedexCanal canal, RuntimePlatform plateforme,
            bool estEditeur, bool enBatch)
        {
            // All four conditions are required. In particular, a Steam or store build never
            // updates code.
            return canal == SolvedexCanal.Site
                && (plateforme == RuntimePlatform.WindowsPlayer
                    || plateforme == RuntimePlatform.OSXPlayer)
                && !estEditeur
                && !enBatch;
        }

        /// <summary>
        /// Lecture pure, testee sans ressource ni build : accepte le seul
        /// document bien forme dont le contenu est l'un des quatre canaux
        /// de l'enum, et refuse tout le reste.
        /// </summary>
        public static SolvedexCanal Lire(string json, bool estEditeur, out string etat)
        {
            if (json == null)
            {
                etat = EtatAbsent;
                return SolvedexCanal.Inconnu;
            }

            // A missing resource is reported as absent even in the editor, because that check
            // comes first.
            if (estEditeur)
            {
                etat = EtatIgnoreEditeur;
                return SolvedexCanal.Inconnu;
            }

            // The document must be an object with exactly one member, so extra fields make it
            // unreadable rather than being ignored.
            if (!SolvedexJsonStrict.TryLire(json, out SolvedexValeurJson document,
                    out _)
                || document.Genre != SolvedexGenreJson.Objet
                || document.Membres.Count != 1)
            {
                etat = EtatIllisible;
                return SolvedexCanal.Inconnu;
            }

            // The single member must be named "channel" and hold a string. A number or null is
            // unreadable.
            SolvedexValeurJson canal = document.Membre("channel");
            if (canal == null || canal.Genre != SolvedexGenreJson.Texte)
            {
                etat = EtatIllisible;
                return SolvedexCanal.Inconnu;
            }

            etat = EtatLu;
            // Matching is exact and case-sensitive, so "Steam" yields canal-inconnu.
            switch (canal.Texte)
            {
                case "site":
                    return SolvedexCanal.Site;
                case "steam":
                    return SolvedexCanal.Steam;
                case "appstore":
                    return SolvedexCanal.AppStore;
                case "googleplay":
                    return SolvedexCanal.GooglePlay;
                default:
                    etat = EtatCanalInconnu;
                    return SolvedexCanal.Inconnu;
            }
        }

        private static void Resoudre()
        {
            if (s_resolu)
            {
                return;
            }

            s_resolu = true;
            string brut = null;
            try
            {
                TextAsset ressource = Resources.Load<TextAsset>(CheminDeLaRessource);
                brut = ressource == null ? null : ressource.text;
            }
            catch (Exception)
            {
                s_etat = EtatIllisible;
                s_canal = SolvedexCanal.Inconnu;
                // Echouer en silence rendrait l'absence de mise a jour
                // invisible, et avec elle sa consequence.
                UnityEngine.Debug.LogError("[SolvedexMiseAJourCoquille] CANAL_ILLISIBLE"
                    + " consequence=aucune-mise-a-jour-de-code");
                return;
            }

            // An absent resource or the editor state yields Inconnu without logging an error. Only
            // malformed content or an unknown channel is logged.
            s_canal = Lire(brut, Application.isEditor, out s_etat);
            if (s_etat == EtatIllisible || s_etat == EtatCanalInconnu)
            {
                // For example, the state "canal-inconnu" produces the tag "CANAL_CANAL_INCONNU".
                UnityEngine.Debug.LogError("[SolvedexMiseAJourCoquille] CANAL_"
                    + s_etat.ToUpperInvariant().Replace('-', '_')
                    + " ressource=" + CheminDeLaRessource
                    + " consequence=aucune-mise-a-jour-de-code");
            }
        }

        public static void ResetForTests()
        {
            s_resolu = false;
            s_canal = SolvedexCanal.Inconnu;
            s_etat = EtatNonLu;
        }
    }

    /// <summary>
    /// Hote de la mise a jour dans la scene.
    /// </summary>
    public sealed class SolvedexHoteDeMiseAJour : MonoBehaviour
    {
    }

    /// <summary>
    /// Bilan du demarrage de la mise a jour.
    /// </summary>
    public sealed class SolvedexBilanDeDemarrage
    {
        public bool RestaurationLancee;

        public SolvedexResultatDEchange Resultat;

        public bool EchangeAbandonne;

        public string ProgrammeNeuf;

        public int PreparationsRetirees;

        public string ManifesteInstalle;

        public string ManifesteInstalleMisDeCote;

        public bool AbandonLeve;
    }
}
