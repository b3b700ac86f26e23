using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using SOLVEDEX.MiseAJour;

namespace SOLVEDEX
{
    /// <summary>
    /// L'échange fichier par fichier sous Windows : la préparation est revérifiée (manifeste
    /// signé, chaque fichier en place ou préparé), puis SolvedexMiseAJour.exe est lancé avec le
    /// plan ; il attend la fin du jeu, remplace les fichiers préparés un à un en notant chaque
    /// déplacement au journal, et relance la version neuve.
    /// </summary>
    public static class SolvedexEchangeFichierParFichier
    {
        private const string Tag = "[SolvedexMiseAJourCoquille]";

        public sealed class Lancement
        {
            public bool Reussie;
        }

        public static Lancement LancerLaVersionNeuve(string racine, string shellId, out string erreur,
            SolvedexClePubliqueDeCoquille cle, string baseEmbarquee, string coquilleLocale)
        {
            var lancement = new Lancement();
            erreur = Verifier(racine, shellId, cle, baseEmbarquee, coquilleLocale);
            if (erreur != null)
            {
                return lancement;
            }
            string programme = SolvedexCheminDeCoquille.Joindre(racine, "SolvedexMiseAJour.exe");
            int pid;
            using (Process courant = Process.GetCurrentProcess())
            {
                pid = courant.Id;
            }
            try
            {
                var infos = new ProcessStartInfo(programme,
                    "--echanger " + shellId + " --pid " + pid.ToString(CultureInfo.InvariantCulture) + " --relancer")
                {
                    WorkingDirectory = racine,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using (Process lance = Process.Start(infos))
                {
                    lancement.Reussie = lance != null;
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning(Tag + " ECHANGE_NON_LANCE type=" + ex.GetType().Name);
                lancement.Reussie = false;
            }
            if (!lancement.Reussie)
            {
                erreur = SolvedexPreparationDeCoquille.MotifLancementImpossible;
                return lancement;
            }
            UnityEngine.Debug.Log(Tag + " ECHANGE_LANCE shell_id=" + shellId + " ancien=" + coquilleLocale);
            return lancement;
        }

        /// <summary>Null quand la préparation et le plan tiennent ; le motif sinon.</summary>
        private static string Verifier(string racine, string shellId, SolvedexClePubliqueDeCoquille cle,
            string baseEmbarquee, string coquilleLocale)
        {
            string programme = SolvedexCheminDeCoquille.Joindre(racine, "SolvedexMiseAJour.exe");
            if (programme == null || !File.Exists(programme))
            {
                return SolvedexPreparationDeCoquille.MotifProgrammeAbsent;
            }
            string plan = SolvedexCheminDeCoquille.Joindre(racine, SolvedexDossierDeMiseAJour.Plan(shellId));
            string manifeste = SolvedexCheminDeCoquille.Joindre(racine, SolvedexDossierDeMiseAJour.ManifestePrepare(shellId));
            string signature = SolvedexCheminDeCoquille.Joindre(racine, SolvedexDossierDeMiseAJour.SignaturePreparee(shellId));
            if (plan == null || manifeste == null || signature == null || !File.Exists(plan))
            {
                return SolvedexPreparationDeCoquille.MotifEcritureImpossible;
            }
            var lecture = SolvedexLecteurDeManifesteDeCoquille.VerifierPuisLire(
                SolvedexFichierBorne.Lire(manifeste, SolvedexCoquilleInstallee.PlafondDuManifeste),
                SolvedexFichierBorne.Lire(signature, SolvedexCoquilleInstallee.PlafondDeLaSignature),
                cle,
                new SolvedexAttentesDuManifeste
                {
                    BaseEmbarquee = baseEmbarquee,
                    CoquilleAttendue = shellId,
                    CoquilleLocale = coquilleLocale,
                });
            if (!lecture.Reussie)
            {
                return lecture.Motif;
            }
            // Every file must be correct either at its final place or in the preparation.
            foreach (SolvedexFichierDeCoquille fichier in lecture.Manifeste.Fichiers)
            {
                string final = SolvedexCheminDeCoquille.Joindre(racine, fichier.Chemin);
                string prepare = SolvedexCheminDeCoquille.Joindre(racine, SolvedexDossierDeMiseAJour.FichierPrepare(shellId, fichier.Chemin));
                if (final == null || prepare == null)
                {
                    return SolvedexPreparationDeCoquille.MotifCheminTropLong;
                }
                if (!SolvedexComparaisonDeFichier.Correspond(final, fichier)
                    && !SolvedexComparaisonDeFichier.Correspond(prepare, fichier))
                {
                    return SolvedexPreparationDeCoquille.MotifObjetCorrompu;
                }
            }
            return null;
        }
    }
}
