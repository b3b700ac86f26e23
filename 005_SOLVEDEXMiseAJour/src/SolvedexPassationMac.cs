/*
 * Coordinates a two-file handshake between the parent and a relaunch script inside the work
 * directory. Passer creates a handle with fresh file names and asks the relauncher to launch. It
 * then polls Juger every 20 ms until an acknowledgement is read or the delay runs out. Conclure
 * writes "annule" when the acknowledgement is missing, unreadable, mismatched or the script has
 * stopped, and writes "feu" otherwise. Each outcome is logged, and the result is null on success
 * or a reason code.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SOLVEDEX.MiseAJour
{
    public sealed class SolvedexPoigneeDeRelance
    {
        public string Acquittement;     // pid + depart du parent, ecrits par le script.
        public string Decision;         // "feu" ou "annule", ecrite par le parent.
        public static SolvedexPoigneeDeRelance Nouvelle(string travail)
        {
            // nom aleatoire de la tentative.
            string secret = Guid.NewGuid().ToString("N").Substring(0, 16);
            return new SolvedexPoigneeDeRelance
            {
                Acquittement = Path.Combine(travail, "relance-" + secret + ".acquit"),
                Decision = Path.Combine(travail, "relance-" + secret + ".decision"),
            };
        }
    }

    public static class SolvedexPassationMac
    {
        public const string Attente = "attente";
        public const double DelaiParDefautSecondes = 10d;

        /// <summary>
        /// Returns Attente while nothing is readable, null on a matching acknowledgement, otherwise
        /// "relance-non-acquittee"; lu receives what was read, for the log.
        /// </summary>
        public static string Juger(SolvedexPoigneeDeRelance poignee, ISolvedexRelanceurMac relanceur, out string lu)
        {
            lu = null;
            // Reads at most 4096 bytes; null means not written yet, so polling continues.
            byte[] donnees = SolvedexFichierBorne.Lire(poignee.Acquittement, 4096L);
            if (donnees == null) { return Attente; }
            int pid;
            string depart;
            if (!SolvedexRelanceMac.LireLAcquittement(donnees, out pid, out depart))
            {
                lu = "illisible";
                return "relance-non-acquittee";
            }
            lu = pid.ToString(CultureInfo.InvariantCulture) + "/" + depart;
            string attendu = relanceur.DepartDeCeProcessus();
            // Pid and start must both match the relauncher's; an empty expected start rejects even
            // a matching pid, and the start comparison ignores case after normalising.
            if (pid != relanceur.Pid || string.IsNullOrEmpty(attendu)
                || !string.Equals(SolvedexRelanceMac.NormaliserLeDepart(depart), attendu, StringComparison.OrdinalIgnoreCase))
            {
                return "relance-non-acquittee";
            }
            return null;
        }

        public static bool Decider(SolvedexPoigneeDeRelance poignee, string decision)
        {
            // Decision text plus a newline, encoded as UTF-8 without a byte order mark.
            return SolvedexCoquilleMac.EcrireAtomiquement(poignee.Decision, new UTF8Encoding(false).GetBytes(decision + "\n"));
        }

        // Le parent : pose la tentative, attend l'acquittement puis tranche, journalise.
        public static string Passer(ISolvedexRelanceurMac relanceur, string app, string travail, double delaiSecondes)
        {
            if (relanceur == null || string.IsNullOrEmpty(travail)) { return "relance-non-lancee"; }
            SolvedexPoigneeDeRelance poignee = SolvedexPoigneeDeRelance.Nouvelle(travail);
            bool lance;
            // A launch that throws counts as not launched, except out-of-memory, which propagates.
            try { lance = relanceur.Lancer(app, poignee); } catch (Exception ex) when (!(ex is OutOfMemoryException)) { lance = false; }
            if (!lance)
            {
                SolvedexCoquilleMac.Journaliser(travail, "relance=non-lancee");
                return "relance-non-lancee";
            }
            Stopwatch attente = Stopwatch.StartNew();
            string lu;
            string verdict;
            // Stops at the first verdict other than Attente or once delaiSecondes elapse; with the
            // 10 s default that is at most about 500 polls.
            while ((verdict = Juger(poignee, relanceur, out lu)) == Attente && attente.Elapsed.TotalSeconds < delaiSecondes)
            {
                Thread.Sleep(20);
            }
            return Conclure(poignee, relanceur, travail, verdict, lu);
        }

        // La décision : annule si pas d'acquittement conforme ou script arrete ; sinon feu.
        public static string Conclure(SolvedexPoigneeDeRelance poignee, ISolvedexRelanceurMac relanceur, string travail, string verdict, string lu)
        {
            // A timeout becomes a refusal.
            if (verdict == Attente) { verdict = "relance-non-acquittee"; }
            // Even a conforming acknowledgement is refused if the script has already stopped.
            if (verdict == null && !relanceur.ScriptVivant())
            {
                verdict = "relance-non-acquittee";
                lu = (lu ?? "absent") + "/script-arrete";
            }
            if (verdict != null)
            {
                // The write result is ignored here; the refusal reason is returned either way.
                Decider(poignee, "annule");
                SolvedexCoquilleMac.Journaliser(travail, "relance=annulee motif=" + verdict + " acquittement=" + (lu ?? "absent"));
                return verdict;
            }
            if (!Decider(poignee, "feu"))
            {
                // When "feu" cannot be written, a cancel is still attempted.
                Decider(poignee, "annule");
                SolvedexCoquilleMac.Journaliser(travail, "relance=annulee motif=feu-impossible");
                return "ecriture-impossible";
            }
            // Checked again after "feu" is written; a script that died meanwhile is logged as
            // lost.
            if (!relanceur.ScriptVivant())
            {
                SolvedexCoquilleMac.Journaliser(travail, "relance=perdue motif=script-arrete-au-feu");
                return "relance-non-acquittee";
            }
            SolvedexCoquilleMac.Journaliser(travail, "relance=feu acquittement=conforme");
            return null;
        }
    }
}
