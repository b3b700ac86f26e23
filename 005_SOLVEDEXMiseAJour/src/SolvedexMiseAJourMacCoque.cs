using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Démarrage de la coque macOS après une mise à jour : le journal de retour est soldé, la
    /// version qui tourne est mise en validation, et l'ancienne est remise si ses essais échouent.
    /// </summary>
    public static class SolvedexDemarrageMac
    {
        /// <summary>
        /// Instruit l'état de l'échange au démarrage : solde un retour en cours, reprend le
        /// journal, puis fait avancer la validation de la version qui tourne ou tente le retour.
        /// </summary>
        public static SolvedexBilanDuDemarrageMac Demarrer(SolvedexAgencementMac mac, string quiTourne,
                                                      ISolvedexRelanceurMac relanceur, double delaiDAcquittementSecondes)
        {
            SolvedexBilanDuDemarrageMac bilan = new SolvedexBilanDuDemarrageMac();
            if (mac == null || string.IsNullOrEmpty(mac.Travail) || !SolvedexVersionDeCoquille.EstCanonique(quiTourne))
            {
                return bilan;
            }
            string journalDuRetour = mac.DansLeTravail("retour-en-cours.txt");
            if (File.Exists(journalDuRetour))
            {
                Dictionary<string, string> etat = SolvedexCoquilleMac.LireUnEtat(journalDuRetour,
                    "solvedex-shell-rollback-journal-mac-v1");
                string installee = null;
                string echangee = null;
                if (etat != null)
                {
                    etat.TryGetValue("shell_id", out installee);
                    etat.TryGetValue("ancien_shell_id", out echangee);
                }
                // The rollback counts as done only if the game now runs the version the journal
                // swapped out, and the version it replaced is canonical. That installed version is
                // then refused durably, so it is not offered again.
                if (etat != null && string.Equals(quiTourne, echangee, StringComparison.Ordinal) &&
                    SolvedexVersionDeCoquille.EstCanonique(installee))
                {
                    bilan.Retour = "fait";
                    EcrireLeResultatDuRetour(mac, installee, echangee);
                    SolvedexRefusDurableMac.Memoriser(mac.Travail, mac.Installation, installee, "mise-a-jour-non-demarree");
                    SolvedexValidationMac.Retirer(mac.Travail);
                }
                else
                {
                    // Still running the installed version means the swap back never took effect,
                    // so it is "a-refaire". Any other case, including an unreadable journal, is
                    // "perime".
                    bilan.Retour = etat != null && string.Equals(quiTourne, installee, StringComparison.Ordinal)
                        ? "a-refaire"
                        : "perime";
                }
                // The journal is deleted on every branch, so one rollback is settled once and
                // never replayed at the next start.
                SolvedexCoquilleMac.Supprimer(journalDuRetour);
                SolvedexCoquilleMac.Journaliser(mac.Travail, "demarrage retour=" + bilan.Retour + " qui_tourne=" + quiTourne);
            }

            // The exchange journal is resumed only after any rollback journal is settled, so it
            // sees the result of that rollback.
            bilan.Journal = SolvedexEchangeMac.ReprendreLeJournal(mac, quiTourne).Journal;

            SolvedexValidationMac validation = SolvedexValidationMac.Lire(mac.Travail);
            if (validation == null)
            {
                // Un échange ou un retour achevé sans rien retirer laisse ses états en place :
                // tant qu'une version antérieure est sauvegardée, son essai n'a pas réussi.
                validation = InstruireUnEtatPerdu(mac, quiTourne, bilan);
                if (validation == null)
                {
                    return bilan;
                }
            }
            // State written for another version or another installation says nothing about this
            // launch. It is dropped without counting a failure.
            if (!string.Equals(validation.ShellId, quiTourne, StringComparison.Ordinal) ||
                !string.Equals(validation.Installation, mac.Installation, StringComparison.Ordinal))
            {
                bilan.Validation = "perimee";
                SolvedexValidationMac.Retirer(mac.Travail);
                return bilan;
            }
            // A recorded success ends validation for good. The state is removed, so later starts
            // never roll back this version.
            if (SolvedexValidationMac.SuccesEnregistre(mac.Travail, quiTourne))
            {
                bilan.Validation = "succes";
                SolvedexValidationMac.Retirer(mac.Travail);
                SolvedexCoquilleMac.Journaliser(mac.Travail, "validation=succes-enregistre shell_id=" + quiTourne +
                    " consequence=aucun-retour-arriere");
                return bilan;
            }
            // Once the rollback has been given up, the state is left as it stands and nothing
            // further is counted or attempted.
            if (SolvedexValidationMac.RetourAbandonne(mac.Travail, quiTourne))
            {
                bilan.Validation = "retour-abandonne";
                return bilan;
            }
            // A validation still marked in progress and not held means the previous launch started
            // its trial but never recorded success, so that launch counts as one more failure. For
            // example, two failures become three.
            if (validation.EnCours && !validation.Retenu)
            {
                validation.Echecs++;
            }
            bilan.Echecs = validation.Echecs;
            if (SolvedexValidationMac.RetourArrierePermis(mac.Travail, validation))
            {
                bilan.Validation = "retour-tente";
                SolvedexCoquilleMac.Journaliser(mac.Travail, "validation=echec shell_id=" + quiTourne + " echecs=" +
                    validation.Echecs.ToString(CultureInfo.InvariantCulture) + " consequence=retour-arriere");
                bilan.MotifDuRetour = SolvedexEchangeMac.RemettreLAncienne(mac, validation, relanceur,
                    delaiDAcquittementSecondes);
                // A non-null reason means the swap back did not start.
                if (bilan.MotifDuRetour != null)
                {
                    // Rien n'a été touché : le jeu tourne sous la version visée, son journal reste.
                    bilan.Validation = "retour-refuse";
                    SolvedexCoquilleMac.Journaliser(mac.Travail, "retour=impossible motif=" + bilan.MotifDuRetour);
                }
                return bilan;
            }
            // The state is set in progress before the game goes on. If no success is recorded
            // before the next start, that start counts a failure.
            validation.EnCours = true;
            validation.Retenu = false;
            validation.Ecrire(mac.Travail, mac.GesteDEcriture("validation.txt"));
            bilan.Validation = "en-cours";
            SolvedexCoquilleMac.Journaliser(mac.Travail, "validation=demarrage shell_id=" + quiTourne + " echecs=" +
                validation.Echecs.ToString(CultureInfo.InvariantCulture));
            return bilan;
        }

        /// <summary>
        /// Reconstitue l'état de validation perdu tant qu'une version antérieure est sauvegardée :
        /// repris du temporaire s'il concorde, reconstruit sinon. S'il ne peut être écrit
        /// durablement, l'issue est reconstruction-impossible.
        /// </summary>
        public static SolvedexValidationMac InstruireUnEtatPerdu(SolvedexAgencementMac mac, string quiTourne,
                                                            SolvedexBilanDuDemarrageMac bilan)
        {
            // Without a saved older version there is nothing to roll back to, so no state is
            // rebuilt.
            string echangee = AncienneVersionSauvegardee(mac, quiTourne);
            if (echangee == null)
            {
                return null;
            }
            string temporaire = SolvedexCoquilleMac.AncienTemporaire(mac.DansLeTravail("validation.txt"));
            SolvedexValidationMac reprise = SolvedexValidationMac.LireDepuis(temporaire);
            SolvedexValidationMac etat;
            string issue;
            // The temporary copy is reused only if it matches the running version, the
            // installation and the saved version. Otherwise its failure count could belong to
            // another exchange.
            if (reprise != null && string.Equals(reprise.ShellId, quiTourne, StringComparison.Ordinal) &&
                string.Equals(reprise.Installation, mac.Installation, StringComparison.Ordinal) &&
                string.Equals(reprise.AncienShellId, echangee, StringComparison.Ordinal))
            {
                etat = reprise;
                issue = "repris-du-temporaire";
            }
            else
            {
                etat = new SolvedexValidationMac { ShellId = quiTourne, AncienShellId = echangee,
                    Installation = mac.Installation };
                issue = "reconstruit";
            }
            // If the state cannot be written durably, no validation is run. The backup is kept, so
            // a later start can try again.
            if (!etat.EcrireDurablement(mac.Travail))
            {
                bilan.EtatPerdu = "reconstruction-impossible";
                SolvedexCoquilleMac.Journaliser(mac.Travail, "validation=etat-perdu shell_id=" + quiTourne +
                    " consequence=reconstruction-impossible_la-sauvegarde-reste");
                return null;
            }
            // The temporary is removed only after the durable write, so a crash before that point
            // still leaves it for recovery.
            SolvedexCoquilleMac.Supprimer(temporaire);
            bilan.EtatPerdu = issue;
            SolvedexCoquilleMac.Journaliser(mac.Travail, "validation=etat-perdu shell_id=" + quiTourne +
                " ancien=" + echangee + " issue=" + issue + " echecs=" +
                etat.Echecs.ToString(CultureInfo.InvariantCulture) + " consequence=recuperation-instruite_la-sauvegarde-reste");
            // The state is read back from disk, so the caller works on what was actually stored.
            return SolvedexValidationMac.Lire(mac.Travail);
        }

        /// <summary>
        /// L'ancienne version qu'un échange a sauvegardée : un identifiant canonique, plus petit,
        /// dont sa propre précaution existe encore. Aucun n'aboutit sinon.
        /// </summary>
        public static string AncienneVersionSauvegardee(SolvedexAgencementMac mac, string quiTourne)
        {
            // No rollback target exists once success is recorded, once the rollback is abandoned,
            // or when the preparation of the running version fails its check.
            if (mac == null || mac.Systeme == null || !SolvedexVersionDeCoquille.EstCanonique(quiTourne) ||
                SolvedexValidationMac.SuccesEnregistre(mac.Travail, quiTourne) ||
                SolvedexValidationMac.RetourAbandonne(mac.Travail, quiTourne) ||
                SolvedexCoquilleMac.VerifierLaPreparation(mac, quiTourne, false) != null)
            {
                return null;
            }
            string info = Path.Combine(Path.Combine(mac.Preparation(quiTourne), "Contents"), "Info.plist");
            // The plist is read with a bound of 1 MiB (1048576 bytes).
            string ancienne = SolvedexCoquilleMac.ChaineDuPlist(SolvedexFichierBorne.Lire(info, 1048576L),
                                                           "CFBundleShortVersionString");
            // Only a strictly older version is a rollback target. An equal or newer one yields
            // null.
            if (!SolvedexVersionDeCoquille.EstCanonique(ancienne) || SolvedexVersionDeCoquille.Comparer(ancienne, quiTourne) >= 0)
            {
                return null;
            }
            return ancienne;
        }

        /// <summary>
        /// resultat.json déposé dans le répertoire de travail. Lu une fois, supprimé : un
        /// échange qui n'a pas été bouclé ne doit pas résonner au démarrage suivant.
        /// absent = aucun résultat n'a été déposé, rien n'est supprimé.
        /// </summary>
        public static SolvedexResultatDEchange LireLeResultat(SolvedexAgencementMac mac, string quiTourne, out string etat)
        {
            etat = "absent";
            string fichier = mac.DansLeTravail("resultat.json");
            if (!File.Exists(fichier))
            {
                return null;
            }
            // The result is read with a bound of 16 KiB. A file that cannot be read within it is
            // treated as unreadable.
            byte[] octets = SolvedexFichierBorne.Lire(fichier, 16384L);
            SolvedexResultatDEchange resultat;
            if (octets == null || !SolvedexResultatDEchange.TryLire(octets, out resultat))
            {
                resultat = null;
                etat = "illisible";
            }
            // The file is deleted before its content is judged, so unreadable and incoherent
            // results are consumed as well.
            SolvedexCoquilleMac.Supprimer(fichier); // consommé d'un coup, lu ou non
            // A result saying "installee" for a version other than the running one contradicts the
            // launch. It is reported as incoherent and not returned.
            if (resultat != null && resultat.Issue == "installee" &&
                !string.Equals(resultat.ShellId, quiTourne, StringComparison.Ordinal))
            {
                etat = "incoherent";
                return null;
            }
            if (resultat != null)
            {
                etat = "lu";
            }
            return resultat;
        }

        /// <summary>
        /// Retour après un démarrage inachevé : le résultat non-installee est déposé pour être
        /// lu au démarrage suivant.
        /// </summary>
        private static void EcrireLeResultatDuRetour(SolvedexAgencementMac mac, string installee, string echangee)
        {
            byte[] octets;
            try
            {
                octets = new SolvedexResultatDEchange("non-installee", installee, echangee,
                    "mise-a-jour-non-demarree", DateTime.UtcNow).EnOctets();
            }
            catch (InvalidOperationException)
            {
                // EnOctets throws on a non-canonical identifier. In that case no result file is
                // written.
                return; // un identifiant non canonique : rien ne peut être écrit sans le dire
            }
            SolvedexCoquilleMac.EcrireAtomiquement(mac.DansLeTravail("resultat.json"), octets);
        }
    }

    /// <summary>
    /// Relais détaché qui relance le jeu macOS après une mise à jour.
    ///
    /// Le relais relève pid + heure de départ (ps -o lstart, avec LC_ALL=C) pendant que le jeu
    /// vit et les écrit dans le fichier d'acquittement par un temporaire renommé. Il ne termine
    /// le processus qu'après avoir lu le feu du jeu, et revérifie l'identité : un pid recyclé
    /// n'est pas terminé.
    /// </summary>
    public static class SolvedexRelanceMac
    {
        public const string EnteteDAcquittement = "solvedex-relance-acquit-v1";
        public const string DecisionFeu = "feu";
        public const string DecisionAnnule = "annule";

        /// <summary>
        /// Source unique : Tools/mac/solvedex-relance-mac.sh. Le test d'égalité EditMode compare
        /// Script à ce fichier octet par octet. Règle du projet : éditer le fichier, recopier la
        /// constante entre les guillemets, puis relancer le test.
        /// </summary>
        public const string Script =
@"#!/bin/sh
# solvedex-relance-mac.sh - relance de CaldeVik apres une mise a jour (lot mac-maj-auto, 27/10/2026 ; revue R1 : I1, I6).
# Source unique : Tools/mac/solvedex-relance-mac.sh ; copie dans SolvedexRelanceMac.Script (test d'egalite EditMode).
# 1. Releve l'identite du jeu (pid + heure de depart, LC_ALL=C ps) PENDANT qu'il vit, l'ecrit dans l'acquittement.
# 2. Attend la decision du jeu : feu (il a verifie l'acquittement) ou annule ; sans feu, ne touche a rien.
# 3. Attend la fin du jeu, le termine apres SOLVEDEX_MAJ_ATTENTE s (identite verifiee), puis l'ouvre par open.
set -u
trap '' HUP
pid=""${SOLVEDEX_MAJ_PID:-}""
app=""${SOLVEDEX_MAJ_APP:-}""
journal=""${SOLVEDEX_MAJ_JOURNAL:-/dev/null}""
acquit=""${SOLVEDEX_MAJ_ACQUIT:-}""
decision=""${SOLVEDEX_MAJ_DECISION:-}""
attente=""${SOLVEDEX_MAJ_ATTENTE:-30}""
grace=""${SOLVEDEX_MAJ_GRACE:-10}""
delai=""${SOLVEDEX_MAJ_DELAI_FEU:-60}""
ouvrir=""${SOLVEDEX_MAJ_OUVRIR:-/usr/bin/open}""
pause=""${SOLVEDEX_MAJ_PAUSE:-1}""
log() { printf '%s relance %s\n' ""$(date -u +%Y-%m-%dT%H:%M:%SZ)"" ""$*"" >> ""$journal"" 2>/dev/null || true; }
case ""$pid"" in ''|*[!0-9]*) log ""refus=pid-invalide""; exit 2 ;; esac
case ""$attente"" in ''|*[!0-9]*) attente=30 ;; esac
case ""$grace"" in ''|*[!0-9]*) grace=10 ;; esac
case ""$delai"" in ''|*[!0-9]*) delai=60 ;; esac
case ""$pause"" in ''|*[!0-9]*) pause=1 ;; esac
if [ -z ""$app"" ] || [ -z ""$acquit"" ] || [ -z ""$decision"" ]; then log ""refus=parametres""; exit 2; fi
depart() { LC_ALL=C ps -o lstart= -p ""$1"" 2>/dev/null; }
etat() { ps -o stat= -p ""$1"" 2>/dev/null | tr -d ' '; }
# L'identite, relevee PENDANT que le jeu vit : il attend cet acquittement avant tout geste.
debut=""$(depart ""$pid"")""
case ""$(etat ""$pid"")"" in ''|Z*) debut="""" ;; esac
if [ -z ""$debut"" ]; then log ""refus=jeu-introuvable""; exit 5; fi
vivant() {
  case ""$(etat ""$pid"")"" in ''|Z*) return 1 ;; esac
  [ ""$(depart ""$pid"")"" = ""$debut"" ]
}
if ! { printf '%s\npid=%s\nlstart=%s\n' 'solvedex-relance-acquit-v1' ""$pid"" ""$debut"" > ""$acquit.tmp"" && mv -f ""$acquit.tmp"" ""$acquit""; }; then
  log ""refus=acquittement-impossible""; exit 5
fi
log ""acquittement pid=$pid""
# La decision du jeu : rien n'est termine ni ouvert sans le feu.
fin() { rm -f ""$acquit"" ""$acquit.tmp"" ""$decision"" 2>/dev/null; }
n=0
limite=$(( delai * 5 ))
while :; do
  if [ -f ""$decision"" ]; then
    if [ ""$(cat ""$decision"" 2>/dev/null)"" = feu ]; then break; fi
    log ""relance=annulee cause=decision-du-jeu""; fin; exit 6
  fi
  if ! vivant; then log ""relance=annulee cause=jeu-ferme-sans-feu""; fin; exit 6; fi
  if [ ""$n"" -ge ""$limite"" ]; then log ""relance=annulee cause=pas-de-feu""; fin; exit 6; fi
  sleep 0.2
  n=$(( n + 1 ))
done
fin
log ""feu attente_s=$attente""
attendre() {
  limite=$(( $1 * 5 ))
  n=0
  while vivant; do
    [ ""$n"" -ge ""$limite"" ] && return 1
    sleep 0.2
    n=$(( n + 1 ))
  done
  return 0
}
if ! attendre ""$attente""; then
  if vivant; then
    kill -KILL ""$pid"" 2>/dev/null
    log ""jeu=termine-par-la-relance apres_s=$attente""
  fi
  if ! attendre ""$grace""; then
    log ""jeu=toujours-ouvert consequence=pas-de-relance""
    exit 4
  fi
fi
log ""jeu=ferme""
if [ ! -d ""$app"" ]; then log ""refus=app-absente""; exit 2; fi
# LaunchServices apprend la fin du jeu de facon asynchrone : un open trop tot n'ouvrirait rien ; trois essais.
essai=1
while :; do
  sleep ""$pause""
  ""$ouvrir"" ""$app"" >/dev/null 2>&1
  code=$?
  log ""ouverture essai=$essai code=$code""
  [ ""$code"" -eq 0 ] || [ ""$essai"" -ge 3 ] && break
  essai=$(( essai + 1 ))
done
exit ""$code""
";

        public static string Ecrire(string travail)
        {
            if (string.IsNullOrEmpty(travail))
            {
                return null;
            }
            string fichier = Path.Combine(travail, "relance.sh");
            // The script is encoded as UTF-8 without a byte order mark, so the "#!" line is the
            // first bytes of the file.
            if (!SolvedexCoquilleMac.EcrireAtomiquement(fichier, new UTF8Encoding(false).GetBytes(Script)))
            {
                return null;
            }
            return fichier;
        }

        /// <summary>
        /// L'acquittement tel que le relais le consigne : en-tête, pid, heure de départ.
        /// </summary>
        public static bool LireLAcquittement(byte[] octets, out int pid, out string depart)
        {
            pid = 0;
            depart = null;
            string texte;
            try
            {
                // The decoder throws on invalid UTF-8, so malformed bytes give false instead of
                // replacement characters.
                texte = octets == null ? null : new UTF8Encoding(false, true).GetString(octets);
            }
            catch (ArgumentException)
            {
                return false;
            }
            if (texte == null)
            {
                return false;
            }
            // The relay writes three lines ending in a newline, so a valid file splits into at
            // least three parts. The header must be the first of them.
            string[] lignes = texte.Split('\n');
            if (lignes.Length < 3 || !string.Equals(lignes[0], EnteteDAcquittement, StringComparison.Ordinal))
            {
                return false;
            }
            string pidBrut = null;
            // When a key appears more than once, its last occurrence wins.
            foreach (string ligne in lignes)
            {
                if (ligne.StartsWith("pid=", StringComparison.Ordinal))
                {
                    pidBrut = ligne.Substring(4);
                }
                else if (ligne.StartsWith("lstart=", StringComparison.Ordinal))
                {
                    depart = ligne.Substring(7);
                }
            }
            // NumberStyles.None rejects signs, spaces and separators, and a pid must be positive.
            // The start time must also still hold text once normalised.
            if (int.TryParse(pidBrut, NumberStyles.None, CultureInfo.InvariantCulture, out pid) && pid > 0)
            {
                return !string.IsNullOrEmpty(NormaliserLeDepart(depart));
            }
            return false;
        }

        /// <summary>
        /// ps -o lstart rend par exemple "Mon Oct  5 09:29:45 2026" : les blancs successifs sont
        /// ramenés à une seule espace, ceux des bords retirés.
        /// </summary>
        public static string NormaliserLeDepart(string depart)
        {
            if (depart == null)
            {
                return null;
            }
            StringBuilder sortie = new StringBuilder();
            bool espace = false;
            string nettoye = depart.Trim();
            // "Mon Oct  5 09:29:45 2026" becomes "Mon Oct 5 09:29:45 2026". Tabs count as blanks.
            for (int i = 0; i < nettoye.Length; i++)
            {
                char c = nettoye[i];
                if (c == ' ' || c == '\t')
                {
                    espace = true;
                    continue;
                }
                // No space is emitted before the first character. The Trim above already removed
                // blanks at both ends.
                if (espace && sortie.Length > 0)
                {
                    sortie.Append(' ');
                }
                espace = false;
                sortie.Append(c);
            }
            return sortie.ToString();
        }

        private static readonly string[] Jours = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
        private static readonly string[] Mois = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep",
                                                 "Oct", "Nov", "Dec" };

        /// <summary>
        /// Même champs que ps -o lstart, par exemple "Mon Oct 5 09:29:45 2026".
        /// Null hors calendrier.
        /// </summary>
        public static string FormaterLeDepart(int jourDeLaSemaine, int mois, int jour,
                                              int heure, int minute, int seconde, int annee)
        {
            // The weekday and the month are zero-based: mois 0 gives "Jan" and jourDeLaSemaine 0
            // gives "Sun". The day of the month is not padded, so the output matches
            // NormaliserLeDepart output rather than raw ps output. Other fields are not
            // range-checked.
            if (jourDeLaSemaine < 0 || jourDeLaSemaine > 6 || mois < 0 || mois > 11)
            {
                return null;
            }
            return Jours[jourDeLaSemaine] + " " + Mois[mois] + " " +
                   jour.ToString(CultureInfo.InvariantCulture) + " " +
                   heure.ToString("00", CultureInfo.InvariantCulture) + ":" +
                   minute.ToString("00", CultureInfo.InvariantCulture) + ":" +
                   seconde.ToString("00", CultureInfo.InvariantCulture) + " " +
                   annee.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Écriture d'un fichier de l'échange, sans suivre le lien qui l'occupe déjà.
    ///
    /// Tout est écrit dans un temporaire au nom frais, puis renommé sur la cible : qui lit
    /// l'échange n'y voit jamais qu'un fichier entier.
    /// </summary>
    public static class SolvedexEcritureSure
    {
        public static bool EstWindows
        {
            // Windows is detected by its directory separator alone.
            get { return Path.DirectorySeparatorChar == '\\'; }
        }

        /// <summary>
        /// Un nom frais pour un fichier voisin : huit octets aléatoires, en hexadécimal —
        /// seize caractères, chiffres et minuscules — suivis du suffixe des temporaires.
        /// </summary>
        public static string NomDeTemporaire(string cible)
        {
            byte[] octets = new byte[8];
            using (System.Security.Cryptography.RandomNumberGenerator generateur =
                       System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                generateur.GetBytes(octets);
            }
            // For example, "w/validation.txt" gives "w/validation.txt.<16 hex digits>.tmp", next
            // to the target and on the same volume.
            return cible + "." + SolvedexEmpreinte.Hex(octets) + SuffixeDuTemporaire;
        }

        /// <summary>
        /// Vrai pour un nom de la forme que NomDeTemporaire produit.
        /// </summary>
        public static bool EstUnTemporaire(string nom)
        {
            if (string.IsNullOrEmpty(nom) || !nom.EndsWith(SuffixeDuTemporaire, StringComparison.Ordinal))
            {
                return false;
            }
            int fin = nom.Length - SuffixeDuTemporaire.Length;
            int debut = fin - 16;
            // The sixteen digits must be preceded by a dot and at least one more character.
            if (debut < 2 || nom[debut - 1] != '.')
            {
                return false;
            }
            for (int i = debut; i < fin; i++)
            {
                char c = nom[i];
                // Only lowercase hex digits match, as produced by NomDeTemporaire.
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Écrit les octets sur la cible ; vrai si l'écriture a abouti.
        /// </summary>
        public static bool Ecrire(string cible, byte[] octets)
        {
            return Ecrire(cible, octets, null) == null;
        }

        /// <summary>
        /// Écrit les octets sur la cible ; rend null ou le nom du refus. Les gestes sont
        /// signalés en ordre quand l'appelant le demande.
        /// </summary>
        public static string Ecrire(string cible, byte[] octets, Action<string> geste)
        {
            if (octets == null)
            {
                return RefusEcriture;
            }
            return Ecrire(cible, delegate(Stream flux)
            {
                flux.Write(octets, 0, octets.Length);
            }, geste);
        }

        /// <summary>
        /// La forme au flux. La destination est jugée avant que quoi que ce soit ne soit écrit.
        /// </summary>
        public static string Ecrire(string cible, Action<Stream> ecrivain, Action<string> geste)
        {
            if (string.IsNullOrEmpty(cible) || ecrivain == null)
            {
                return RefusEcriture;
            }
            // The destination is judged before any temporary exists, so a refusal leaves nothing
            // behind.
            string refus = JugerLaDestination(cible);
            if (refus != null)
            {
                return refus;
            }
            string temporaire = NomDeTemporaire(cible);
            if (!EstWindows)
            {
                return EcrireSousUnix(cible, temporaire, ecrivain, geste);
            }
            return EcrireSousWindows(cible, temporaire, ecrivain, geste);
        }

        /// <summary>
        /// Le dossier et la cible d'abord, avant le moindre geste : ni lien ni dossier à la place
        /// de la cible, ni point d'analyse pour dossier.
        /// </summary>
        public static string JugerLaDestination(string cible)
        {
            try
            {
                string dossier = Path.GetDirectoryName(cible);
                if (string.IsNullOrEmpty(dossier))
                {
                    return RefusDossier;
                }
                // The folder is created if missing, then checked to be a real folder and not a
                // reparse point.
                Directory.CreateDirectory(dossier);
                FileAttributes etatDossier = File.GetAttributes(dossier);
                if ((etatDossier & FileAttributes.Directory) == 0 ||
                    (etatDossier & FileAttributes.ReparsePoint) != 0)
                {
                    return RefusDossier;
                }
                FileAttributes etatCible;
                try
                {
                    etatCible = File.GetAttributes(cible);
                }
                catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
                {
                    // A target that does not exist yet is accepted.
                    return null;
                }
                return (etatCible & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0
                    ? RefusCible
                    : null;
            }
            catch (Exception e)
                when (e is IOException || e is UnauthorizedAccessException ||
                      e is ArgumentException || e is NotSupportedException ||
                      e is System.Security.SecurityException)
            {
                return RefusDossier;
            }
        }

        /// <summary>
        /// Le temporaire est créé sans partage et renommé par sa poignée. Une publication que le
        /// verrou de la cible refuse de façon passagère se retente.
        /// </summary>
        private static string EcrireSousWindows(string cible, string temporaire, Action<Stream> ecrivain, Action<string> geste)
        {
            // Lecture, écriture et suppression ; aucun partage.
            Microsoft.Win32.SafeHandles.SafeFileHandle poignee = SolvedexNatifFichiers.CreerSansSuivre(temporaire,
                0xC0010000u,
                0u);
            if (poignee == null)
            {
                return RefusTemporaire;
            }
            FileStream flux = null;
            bool publie = false;
            try
            {
                flux = new FileStream(poignee, FileAccess.ReadWrite, 65536);
                ecrivain(flux);
                // Flush(true) pushes the content to disk before the rename, so the posed file is
                // never an empty or partial one.
                flux.Flush(true);
                Geste(geste, GesteTemporaireEcrit);
                int code = 0;
                // Only transient error codes are retried, at most 20 times with 25 ms between
                // tries, which is about 475 ms of waiting in total.
                for (int essai = 1; essai <= ReprisesDeLaPose; essai++)
                {
                    code = SolvedexNatifFichiers.RenommerParLaPoignee(poignee, cible, true);
                    if (code == 0 || !SolvedexNatifFichiers.EstPassager(code) || essai == ReprisesDeLaPose)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(25);
                }
                if (code != 0)
                {
                    return RefusPose;
                }
                publie = true;
                Geste(geste, GestePose);
                return null;
            }
            catch (SolvedexContenuRefuseException)
            {
                return RefusContenu;
            }
            catch (Exception e)
                when (e is IOException || e is UnauthorizedAccessException ||
                      e is NotSupportedException || e is ArgumentException)
            {
                return RefusEcriture;
            }
            finally
            {
                if (!publie)
                {
                    // The temporary is marked for deletion while the handle is still open, so
                    // closing the handle removes it.
                    SolvedexNatifFichiers.MarquerPourSuppression(poignee);
                }
                if (flux != null)
                {
                    flux.Dispose();
                }
                poignee.Dispose();
            }
        }

        private static string EcrireSousUnix(string cible, string temporaire, Action<Stream> ecrivain, Action<string> geste)
        {
            FileStream flux;
            try
            {
                // CreateNew fails if the name already exists, so an existing file or link is never
                // reused.
                flux = new FileStream(temporaire, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536);
            }
            catch (Exception e)
                when (e is IOException || e is UnauthorizedAccessException ||
                      e is NotSupportedException || e is ArgumentException)
            {
                return RefusTemporaire;
            }
            bool publie = false;
            try
            {
                ecrivain(flux);
                flux.Flush(true);
                Geste(geste, GesteTemporaireEcrit);
                if (SolvedexNatifFichiers.RenommerPosix(temporaire, cible) != 0)
                {
                    return RefusPose;
                }
                publie = true;
                Geste(geste, GestePose);
                return null;
            }
            catch (SolvedexContenuRefuseException)
            {
                return RefusContenu;
            }
            catch (Exception e)
                when (e is IOException || e is UnauthorizedAccessException ||
                      e is NotSupportedException || e is ArgumentException)
            {
                return RefusEcriture;
            }
            finally
            {
                // The stream is closed before the unpublished temporary is deleted.
                flux.Dispose();
                if (!publie)
                {
                    try
                    {
                        File.Delete(temporaire);
                    }
                    catch (Exception e)
                        when (e is IOException || e is UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        private static void Geste(Action<string> geste, string nom)
        {
            if (geste != null)
            {
                geste(nom);
            }
        }

        /// <summary>
        /// Les gestes signalés : le temporaire écrit et synchronisé, puis la cible posée.
        /// </summary>
        public const string GesteTemporaireEcrit = "temporaire-ecrit";
        public const string GestePose = "pose";

        /// <summary>
        /// Les refus qu'une écriture peut rencontrer, par leur nom dans les journaux.
        /// </summary>
        public const string RefusDossier = "dossier-refuse";
        public const string RefusCible = "cible-refusee";
        public const string RefusTemporaire = "temporaire-refuse";
        public const string RefusContenu = "contenu-refuse";
        public const string RefusEcriture = "ecriture-impossible";
        public const string RefusPose = "pose-impossible";

        /// <summary>
        /// Le suffixe des temporaires.
        /// </summary>
        public const string SuffixeDuTemporaire = ".tmp";

        /// <summary>
        /// Combien de fois la pose est retentée dans un même processus.
        /// </summary>
        public const int ReprisesDeLaPose = 20;

        /// <summary>
        /// Le ménage d'un dossier : les temporaires de cette forme plus vieux que l'âge donné
        /// sont supprimés. Rend leur nombre.
        /// </summary>
        public static int RetirerLesTemporairesOrphelins(string dossier, TimeSpan ageMinimal, DateTime maintenantUtc)
        {
            int retires = 0;
            string[] candidats;
            try
            {
                candidats = Directory.Exists(dossier) ? Directory.GetFiles(dossier, "*" + SuffixeDuTemporaire)
                                                      : new string[0];
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return retires;
            }
            foreach (string candidat in candidats)
            {
                // Only names of the exact temporary form are touched. Other ".tmp" files are left
                // alone.
                if (!EstUnTemporaire(Path.GetFileName(candidat)))
                {
                    continue;
                }
                try
                {
                    // Temporaries younger than the minimum age are kept, since a writer may still
                    // be using them.
                    if (maintenantUtc - File.GetLastWriteTimeUtc(candidat) < ageMinimal)
                    {
                        continue;
                    }
                    File.Delete(candidat);
                    retires++;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                }
            }
            return retires;
        }
    }

    /// <summary>
    /// Levée par un écrivain dont le contenu est refusé, avec son motif.
    /// </summary>
    public sealed class SolvedexContenuRefuseException : Exception
    {
        public SolvedexContenuRefuseException(string motif) : base(motif)
        {
        }
    }

    /// <summary>
    /// L'identité d'un fichier : son volume et son numéro de fichier.
    /// </summary>
    public struct SolvedexIdentiteDeFichier : IEquatable<SolvedexIdentiteDeFichier>
    {
        public uint Volume;
        public ulong Index;

        public bool Equals(SolvedexIdentiteDeFichier autre)
        {
            return Volume == autre.Volume && Index == autre.Index;
        }

        public override bool Equals(object obj)
        {
            return obj is SolvedexIdentiteDeFichier && Equals((SolvedexIdentiteDeFichier)obj);
        }

        public override int GetHashCode()
        {
            // Volume and index are combined so that equal identities give equal hashes.
            return Volume.GetHashCode() ^ Index.GetHashCode();
        }
    }
}
