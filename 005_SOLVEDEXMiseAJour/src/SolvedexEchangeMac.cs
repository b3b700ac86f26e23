/*
 * Builds a "preparation" copy of the macOS app bundle from a manifest, atomically exchanges it
 * with the installed Bundle, can exchange it back to restore the previous version, and afterwards
 * resumes an interrupted exchange and cleans up. Assembler fills the preparation, copying from the
 * Bundle any file that does not match the manifest. It then removes extras, sets modes, lifts
 * quarantine, and stores a snapshot of every entry's state in mac.PreuveDeLaPreparation. Echanger
 * requires that snapshot, stamped with the same shellId, and re-reads the tree just before
 * swapping, so Assembler must run first. Files in the work directory (echange-en-cours.txt,
 * retour-en-cours.txt, resultat.json and the validation) carry state between runs. Every method
 * reports failure as a short reason string and success as null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>L'adaptateur Mac : il assemble la préparation (pose ce qui manque, retire ce qui est en trop, remet les modes, retire les quarantaines, relève la preuve), puis l'échange avec le Bundle ou remet l'ancienne.</summary>
    public static class SolvedexEchangeMac
    {
        /// <summary>rwxr-xr-x (0755).</summary>
        private const int ModeExecutable = 493;
        /// <summary>L'errno d'un attribut étendu absent.</summary>
        private const int ErrnoAttributAbsent = 93;

        public static string Assembler(SolvedexManifesteDeCoquille manifeste, SolvedexAgencementMac mac, string shellId, CancellationToken jeton, out SolvedexBilanDAssemblageMac bilan)
        {
            // The out summary is created before any early return, so the caller gets counters even
            // when assembly stops partway.
            bilan = new SolvedexBilanDAssemblageMac();
            string preparation = mac.Preparation(shellId);
            if (manifeste == null || preparation == null) return "fichier-manquant";
            // A non-null verification result is the refusal reason, returned before anything in
            // the preparation is touched.
            string paire = SolvedexCoquilleMac.VerifierLaPreparation(mac, shellId, false);
            if (paire != null) return paire;

            SolvedexEtatMac etatDePreparation;
            // The preparation's volume is kept for later: a subdirectory on another volume is
            // refused and deletions are bounded to this one.
            mac.Systeme.EtatSansSuivre(preparation, out etatDePreparation);
            // Both sets hold '/'-separated relative paths and compare case-insensitively. The
            // directory set gets every ancestor of each manifest file, so the removal pass knows
            // which directories to descend into.
            HashSet<string> fichierAttendu = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> dossierAttendu = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SolvedexFichierDeCoquille fichier in manifeste.Fichiers)
            {
                jeton.ThrowIfCancellationRequested();
                fichierAttendu.Add(fichier.Chemin);
                int barre = fichier.Chemin.LastIndexOf('/');
                // For "a/b/c.txt", barre starts at 3 and adds "a/b", then LastIndexOf('/', 2)
                // gives 1 and adds "a", then the search from 0 finds nothing and the loop ends.
                // The test barre > 0 keeps a leading slash from adding an empty directory.
                while (barre > 0) { dossierAttendu.Add(fichier.Chemin.Substring(0, barre)); barre = fichier.Chemin.LastIndexOf('/', barre - 1); }
                string dedans = SolvedexCoquilleMac.Joindre(preparation, fichier.Chemin);
                string dedansBundle = SolvedexCoquilleMac.Joindre(mac.Bundle, fichier.Chemin);
                // A null from Joindre is read as a path that cannot be formed and is reported as
                // too long.
                if (dedans == null || dedansBundle == null) return "chemin-trop-long";
                // The analysis-point check on the preparation comes before its content is compared
                // or overwritten.
                if (!SolvedexCheminDeCoquille.SansPointDAnalyse(preparation, fichier.Chemin)) return "point-d-analyse-refuse";
                if (!SolvedexComparaisonDeFichier.Correspond(dedans, fichier))
                {
                    // A file is copied only if the Bundle's own copy passes the same check and
                    // matches the manifest; otherwise the file counts as missing.
                    if (!SolvedexCheminDeCoquille.SansPointDAnalyse(mac.Bundle, fichier.Chemin) || !SolvedexComparaisonDeFichier.Correspond(dedansBundle, fichier)) return "fichier-manquant";
                    string errreurCopie = Recopier(dedansBundle, dedans, fichier);
                    if (errreurCopie != null) return errreurCopie;
                    // FichiersRecopies and OctetsRecopies count only the files actually copied,
                    // using the manifest size.
                    bilan.FichiersRecopies++;
                    bilan.OctetsRecopies += fichier.Taille;
                }
            }
            // Removal runs after every copy, once the expected sets are complete, so no needed
            // file or directory is taken for an extra.
            string resultat = RetirerCeQuiEstEnTrop(preparation, preparation, fichierAttendu, dossierAttendu, mac.Systeme, etatDePreparation.Volume, bilan, jeton);
            if (resultat != null) return resultat;
            // Modes and quarantine are set only after extras are gone, so the walk visits just the
            // final tree.
            resultat = PoserModesEtQuarantaine(preparation, preparation, mac.Systeme, bilan, jeton);
            if (resultat != null) return resultat;
            // The old proof is cleared first, so any failure below leaves no proof and Echanger
            // refuses with "(preuve absente)".
            mac.PreuveDeLaPreparation = null;
            SolvedexPreuveDeLaPreparation avant;
            // The tree is snapshotted, every file is checked against the manifest again, and the
            // tree is snapshotted once more. Any difference between the two snapshots means
            // something changed during the check.
            string relevee = ReleverLaPreparation(preparation, mac.Systeme, out avant);
            if (relevee != null) return relevee;
            foreach (SolvedexFichierDeCoquille fichier in manifeste.Fichiers)
            {
                jeton.ThrowIfCancellationRequested();
                if (!SolvedexComparaisonDeFichier.Correspond(SolvedexCoquilleMac.Joindre(preparation, fichier.Chemin), fichier)) return "fichier-manquant";
            }
            SolvedexPreuveDeLaPreparation apres;
            relevee = ReleverLaPreparation(preparation, mac.Systeme, out apres);
            if (relevee != null) return relevee;
            if (avant.Difference(apres) != null) return "fichier-manquant";
            // The proof is stamped with the shellId and stored only after the whole check
            // succeeds; Echanger compares that stamp before swapping.
            apres.ShellId = shellId;
            mac.PreuveDeLaPreparation = apres;
            return null;
        }

        /// <summary>Relève l'état nominal de tout ce qui compose la préparation.</summary>
        public static string ReleverLaPreparation(string preparation, ISolvedexSystemeMac systeme, out SolvedexPreuveDeLaPreparation preuve)
        {
            // preuve is never null on return, even on failure, but it is only complete when the
            // method returns null.
            preuve = new SolvedexPreuveDeLaPreparation();
            if (systeme == null || string.IsNullOrEmpty(preparation)) return "bundle-introuvable";
            // An explicit stack walks the tree depth-first without recursion. The root is pushed
            // first and recorded under the empty key.
            Stack<string> aVoir = new Stack<string>();
            aVoir.Push(preparation);
            try
            {
                while (aVoir.Count > 0)
                {
                    string passant = aVoir.Pop();
                    SolvedexEtatMac etat;
                    int erreur = systeme.EtatSansSuivre(passant, out etat);
                    // A nonzero errno from the no-follow stat becomes a reason through
                    // MotifDErrno, with "fichier-manquant" as the default.
                    if (erreur != 0) return SolvedexCoquilleMac.MotifDErrno(erreur, "fichier-manquant");
                    // A link anywhere in the tree, the root included, refuses the whole snapshot,
                    // so the walk never follows one.
                    if (etat.EstUnLien) return "point-d-analyse-refuse";
                    // Relative keys use the same '/' form as the manifest, so the snapshots from
                    // Assembler and Echanger can be compared key by key.
                    string relatif = passant.Length == preparation.Length ? string.Empty : Relatif(preparation, passant);
                    preuve.Entrees[relatif] = etat;
                    // Only directories are expanded. Links never reach this line because of the
                    // check above.
                    if (etat.EstUnDossier) foreach (string enfant in Directory.GetFileSystemEntries(passant)) aVoir.Push(enfant);
                }
                return null;
            }
            catch (Exception erreurEcriture) when (erreurEcriture is IOException || erreurEcriture is UnauthorizedAccessException)
            {
                // An IO or access failure while listing a directory ends the snapshot with
                // "ecriture-impossible".
                return "ecriture-impossible";
            }
        }

        /// <summary>Copie le fichier du Bundle en le relisant dans le même mouvement que son empreinte.</summary>
        private static string Recopier(string source, string cible, SolvedexFichierDeCoquille attendu)
        {
            // The writer hands this delegate the destination stream. Hashing and writing the same
            // buffer in one pass means the checked digest covers exactly the bytes written, even
            // if the source changes meanwhile.
            Action<Stream> aEcrire = delegate(Stream ecriture)
            {
                long octets = 0;
                string empreinte;
                using (SHA256 sha = SHA256.Create())
                using (FileStream lecture = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                {
                    byte[] tampon = new byte[1024 * 1024];
                    int lu;
                    while ((lu = lecture.Read(tampon, 0, tampon.Length)) > 0)
                    {
                        sha.TransformBlock(tampon, 0, lu, null, 0);
                        ecriture.Write(tampon, 0, lu);
                        octets += lu;
                    }
                    // The final empty block closes the hash after the loop has fed every byte
                    // through TransformBlock.
                    sha.TransformFinalBlock(tampon, 0, 0);
                    empreinte = SolvedexEmpreinte.Hex(sha.Hash);
                }
                // A size or digest mismatch throws, so the write is abandoned rather than
                // completed with wrong content.
                if (!SolvedexComparaisonDeFichier.MemeContenu(octets, empreinte, attendu)) throw new SolvedexContenuRefuseException("fichier-manquant");
            };
            string motif = SolvedexEcritureSure.Ecrire(cible, aEcrire, null);
            // A "contenu-refuse" reason from Ecrire becomes "fichier-manquant"; any other reason
            // becomes "copie-impossible".
            return motif == null ? null : (motif == "contenu-refuse" ? "fichier-manquant" : "copie-impossible");
        }

        /// <summary>Retire ce qui n'est pas dans l'arbre attendu. Un lien, un fichier à la place d'un dossier ou l'inverse sont des intrus comme les autres : la relecture suivante l'aurait refusé.</summary>
        private static string RetirerCeQuiEstEnTrop(string racine, string dossier, HashSet<string> fichiers, HashSet<string> dossiers, ISolvedexSystemeMac systeme, long volume, SolvedexBilanDAssemblageMac bilan, CancellationToken jeton)
        {
            // racine stays fixed through the recursion so relative paths always match the
            // manifest's keys, while dossier is the directory currently being listed.
            try
            {
                foreach (string passant in Directory.GetFileSystemEntries(dossier))
                {
                    jeton.ThrowIfCancellationRequested();
                    string relatif = Relatif(racine, passant);
                    SolvedexEtatMac etat;
                    // An entry that cannot be stat'ed without following links stops the pass,
                    // because it could be neither kept nor safely removed.
                    if (systeme.EtatSansSuivre(passant, out etat) != 0) return "ecriture-impossible";
                    // Only a real, expected directory is descended into. One on another volume,
                    // such as a mount point, refuses the assembly instead of being walked.
                    if (!etat.EstUnLien && etat.EstUnDossier && dossiers.Contains(relatif))
                    {
                        if (etat.Volume != volume) return "point-d-analyse-refuse";
                        string trop = RetirerCeQuiEstEnTrop(racine, passant, fichiers, dossiers, systeme, volume, bilan, jeton);
                        if (trop != null) return trop;
                        continue;
                    }
                    // Everything else is removed: a link, an unexpected directory, a directory
                    // where a file is expected, or a file not in the manifest. Only expected
                    // regular files survive. Removed directories also count in FichiersEnTrop.
                    if (etat.EstUnLien || etat.EstUnDossier || !fichiers.Contains(relatif))
                    {
                        bilan.FichiersEnTrop++;
                        // The deletion is given the preparation's volume, so the removal stays
                        // bounded to that volume.
                        if (!SolvedexCoquilleMac.SupprimerSansSuivre(passant, systeme, volume)) return "ecriture-impossible";
                    }
                }
                return null;
            }
            catch (Exception erreurEcriture) when (erreurEcriture is IOException || erreurEcriture is UnauthorizedAccessException)
            {
                return "ecriture-impossible";
            }
        }

        /// <summary>Pose les modes attendus et retire la quarantaine, dossier par dossier ; une quarantaine absente n'est pas une erreur.</summary>
        private static string PoserModesEtQuarantaine(string racine, string chemin, ISolvedexSystemeMac systeme, SolvedexBilanDAssemblageMac bilan, CancellationToken jeton)
        {
            // Directories get 0755. Files get whatever ModeAttendu gives for their path.
            if (systeme == null) return "echange-atomique-indisponible";
            bool dossier = Directory.Exists(chemin);
            int voulu = dossier ? ModeExecutable : SolvedexCoquilleMac.ModeAttendu(chemin);
            // A directory's own mode is set before its entries are listed, so it stays readable
            // and searchable for the walk below.
            if (systeme.PoserLeMode(chemin, voulu) != 0) return "ecriture-impossible";
            // Only files ending with 0755 are counted as executables, not directories.
            if (voulu == ModeExecutable && !dossier) bilan.Executables++;
            int erreur = systeme.RetirerLaQuarantaine(chemin);
            // Errno 93, the attribute being absent, is accepted silently. Success counts a removed
            // quarantine, and any other errno stops with "quarantaine-non-retiree".
            if (erreur == 0) bilan.QuarantainesRetirees++; else if (erreur != ErrnoAttributAbsent) return "quarantaine-non-retiree";
            if (!dossier) return null;
            try
            {
                // Children are visited depth-first, and the first child error ends the whole pass.
                foreach (string enfant in Directory.GetFileSystemEntries(chemin)) { jeton.ThrowIfCancellationRequested(); string erreurEnfant = PoserModesEtQuarantaine(racine, enfant, systeme, bilan, jeton); if (erreurEnfant != null) return erreurEnfant; }
                return null;
            }
            catch (Exception erreurEcriture) when (erreurEcriture is IOException || erreurEcriture is UnauthorizedAccessException)
            {
                return "ecriture-impossible";
            }
        }

        /// <summary>
        /// Trailing separators on racine are ignored. For racine "/x/prep/" and complet
        /// "/x/prep/a\b", depart is "/x/prep" (7 chars), the substring from 8 is "a\b", and the
        /// result is "a/b". complet must begin with racine plus one separator.
        /// </summary>
        private static string Relatif(string racine, string complet)
        {
            string depart = racine.TrimEnd('/', '\\');
            return complet.Substring(depart.Length + 1).Replace('\\', '/');
        }

        /// <summary>
        /// Rehearses the final step on a work file before anything real changes. It writes the
        /// exact bytes, has the relauncher prepare its end, runs Conclure in rehearsal mode, then
        /// reads the file back to compare.
        /// </summary>
        private static string Repeter(SolvedexAgencementMac mac, byte[] octets, ISolvedexRelanceurMac relanceur)
        {
            string travail = mac.DansLeTravail("repetition");
            if (!SolvedexCoquilleMac.EcrireAtomiquement(travail, octets))
            {
                // The rehearsal file is deleted on every path, so no rehearsal leaves a file in
                // the work directory.
                SolvedexCoquilleMac.Supprimer(travail);
                return "ecriture-impossible";
            }
            bool passationPreparee;
            // Any exception from PreparerLaFin, except running out of memory, counts as a failed
            // preparation and becomes "erreur-interne".
            try { passationPreparee = relanceur.PreparerLaFin(); }
            catch (Exception erreur) when (!(erreur is OutOfMemoryException)) { passationPreparee = false; }
            if (!passationPreparee)
            {
                SolvedexCoquilleMac.Supprimer(travail);
                return "erreur-interne";
            }
            bool ecrit = Conclure(mac, travail, octets, relanceur, true, null, null);
            // The read-back is bounded to the expected length, and the rehearsal fails unless
            // Conclure succeeded and the bytes are identical.
            byte[] lu = SolvedexFichierBorne.Lire(travail, octets.Length);
            SolvedexCoquilleMac.Supprimer(travail);
            if (!ecrit || !MemesOctets(lu, octets)) return "ecriture-impossible";
            Etape(mac, "repetition");
            return null;
        }

        /// <summary>Le résultat écrit, le mandataire prévenu.</summary>
        private static bool Conclure(SolvedexAgencementMac mac, string cible, byte[] octets, ISolvedexRelanceurMac relanceur, bool repetition, string etapeAvant, string etapeApres)
        {
            // The hook fires around the write, letting a caller observe each durable step. A null
            // step name is skipped by Etape.
            Etape(mac, etapeAvant);
            bool ecrit = SolvedexCoquilleMac.EcrireAtomiquement(cible, octets);
            Etape(mac, etapeApres);
            // Terminer is called even when the write failed. The result is true only if both the
            // write and the relauncher succeeded.
            bool lance = relanceur.Terminer(0, repetition);
            return ecrit && lance;
        }

        private static int EchangerPuisConclure(SolvedexAgencementMac mac, string app, string resultat, byte[] octets, ISolvedexRelanceurMac relanceur, string etapeEchange, string etapeResultat)
        {
            // Conclure runs only after a successful swap. The caller sees only the swap's errno,
            // not whether writing the result or ending succeeded.
            int erreur = mac.Systeme.EchangerAtomiquement(app, mac.Bundle);
            if (erreur == 0) Conclure(mac, resultat, octets, relanceur, false, etapeEchange, etapeResultat);
            return erreur;
        }

        private static bool MemesOctets(byte[] a, byte[] b)
        {
            // Null arrays or different lengths are never equal, so a failed read-back always fails
            // the rehearsal.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int passant = 0; passant < a.Length; passant++) if (a[passant] != b[passant]) return false;
            return true;
        }

        public static string Echanger(SolvedexAgencementMac mac, string shellId, string ancienShellId, ISolvedexRelanceurMac relanceur)
        {
            string preparation = mac.Preparation(shellId);
            string journal = mac.DansLeTravail("echange-en-cours.txt");
            string resultat = mac.DansLeTravail("resultat.json");
            // Step order: check the preparation, prepare the "installee" result, forget markers,
            // rehearse, write validation and journal, compare with the proof, swap. Each refusal
            // before the swap is logged as "rien-touche".
            if (preparation == null || relanceur == null || !SolvedexVersionDeCoquille.EstCanonique(ancienShellId)) return "bundle-introuvable";
            string preuve = SolvedexCoquilleMac.VerifierLaPreparation(mac, shellId, false);
            if (preuve != null)
            {
                SolvedexCoquilleMac.Journaliser(mac.Travail, "echange=refuse motif=" + preuve + " shell_id=" + shellId + " rien-touche");
                return preuve;
            }
            byte[] nonDemarree;
            // The success result is serialized up front, so a serialization failure stops the
            // exchange before anything is written.
            try { nonDemarree = new SolvedexResultatDEchange("installee", shellId, ancienShellId, string.Empty, DateTime.UtcNow).EnOctets(); }
            catch (InvalidOperationException) { return "ecriture-impossible"; }
            if (!SolvedexValidationMac.OublierLesMarqueurs(mac.Travail, shellId))
            {
                SolvedexCoquilleMac.Journaliser(mac.Travail, "echange=refuse motif=ecriture-impossible etape=marqueurs shell_id=" + shellId + " rien-touche");
                EcrireLeResultat(resultat, "non-installee", shellId, ancienShellId, "ecriture-impossible");
                return "ecriture-impossible";
            }
            // The rehearsal uses the same bytes that Conclure will write into resultat.json after
            // a real swap.
            string raison = Repeter(mac, nonDemarree, relanceur);
            if (raison != null)
            {
                SolvedexCoquilleMac.Journaliser(mac.Travail, "echange=refuse motif=" + raison + " etape=repetition shell_id=" + shellId + " rien-touche");
                EcrireLeResultat(resultat, "non-installee", shellId, ancienShellId, raison);
                return raison;
            }
            SolvedexValidationMac validation = new SolvedexValidationMac { ShellId = shellId, AncienShellId = ancienShellId, Installation = mac.Installation };
            // This journal text is what LireLeJournal accepts: the exact header line first, then
            // shell_id and ancien_shell_id. If the validation was written but the journal was not,
            // the validation is withdrawn below.
            if (!validation.Ecrire(mac.Travail) || !SolvedexCoquilleMac.EcrireAtomiquement(journal, new UTF8Encoding(false).GetBytes(
                "solvedex-shell-swap-journal-mac-v1\nshell_id=" + shellId + "\nancien_shell_id=" + ancienShellId + "\nbundle=" + mac.NomDuBundle + "\npreparation=" + Path.GetFileName(mac.Conteneur(shellId)) + "/app\n")))
            {
                SolvedexValidationMac.Retirer(mac.Travail);
                SolvedexCoquilleMac.Journaliser(mac.Travail, "echange=refuse motif=ecriture-impossible shell_id=" + shellId);
                return "ecriture-impossible";
            }
            SolvedexCoquilleMac.Journaliser(mac.Travail, "echange=imminent shell_id=" + shellId + " ancien=" + ancienShellId);
            // From here, an interruption leaves the journal in place, and ReprendreLeJournal
            // decides the outcome from which shell is running.
            Etape(mac, "journal");

            // Dernière relecture de la préparation, juste avant l'échange.
            SolvedexPreuveDeLaPreparation entreeChangee;
            string errreuReleve = SolvedexEchangeMac.ReleverLaPreparation(preparation, mac.Systeme, out entreeChangee);
            SolvedexPreuveDeLaPreparation preuveAEchanger = mac.PreuveDeLaPreparation;
            // divergence stays null only when the re-read succeeded and a proof stamped with this
            // shellId shows no difference. Otherwise it holds a short description for the log.
            string divergence = errreuReleve != null
                ? "(releve " + errreuReleve + ")"
                : (preuveAEchanger == null || !string.Equals(preuveAEchanger.ShellId, shellId, StringComparison.Ordinal)
                    ? "(preuve absente)" : preuveAEchanger.Difference(entreeChangee));
            if (divergence != null)
            {
                // A refused link or mount point keeps its own reason; every other divergence is
                // reported as "fichier-manquant".
                string motifAppui = errreuReleve == "point-d-analyse-refuse" ? "point-d-analyse-refuse" : "fichier-manquant";
                // Spaces in the description become underscores so the log line stays a sequence of
                // key=value tokens.
                SolvedexCoquilleMac.Journaliser(mac.Travail, "echange=refuse motif=" + motifAppui + " cause=preparation-changee-depuis-sa-verification entree=" + divergence.Replace(' ', '_') + " shell_id=" + shellId + " rien-touche");
                EcrireLeResultat(resultat, "non-installee", shellId, ancienShellId, motifAppui);
                // Nothing was swapped, so the journal and validation are removed and a restart
                // finds no exchange in progress.
                SolvedexCoquilleMac.Supprimer(journal);
                SolvedexValidationMac.Retirer(mac.Travail);
                Etape(mac, "journal-retire");
                return motifAppui;
            }

            int erreur = EchangerPuisConclure(mac, preparation, resultat, nonDemarree, relanceur, "echange", "resultat");
            // On success the journal is left in place; ReprendreLeJournal on the next start
            // records the outcome and deletes it.
            if (erreur == 0) return null;
            string motif = SolvedexCoquilleMac.MotifDErrno(erreur, "echange-mac-refuse");
            SolvedexCoquilleMac.Journaliser(mac.Travail, "echange=refuse errno=" + erreur.ToString(CultureInfo.InvariantCulture) + " motif=" + motif + " shell_id=" + shellId + " rien-touche");
            // Only errnos that SolvedexRefusDurableMac deems durable are recorded against this
            // installation and shellId.
            if (SolvedexRefusDurableMac.EstDurable(erreur)) SolvedexRefusDurableMac.Memoriser(mac.Travail, mac.Installation, shellId, motif);
            EcrireLeResultat(resultat, "non-installee", shellId, ancienShellId, motif);
            Etape(mac, "resultat");
            SolvedexCoquilleMac.Supprimer(journal);
            SolvedexValidationMac.Retirer(mac.Travail);
            Etape(mac, "journal-retire");
            return motif;
        }

        public static string RemettreLAncienne(SolvedexAgencementMac mac, SolvedexValidationMac validation, ISolvedexRelanceurMac relanceur, double delaiDAcquittementSecondes)
        {
            // The preparation path for the current shellId is the swap target. After the forward
            // exchange, it holds the previous app, which PreparerLeRetour checks through its
            // Info.plist version.
            if (!SolvedexValidationMac.RetourArrierePermis(mac.Travail, validation)) return "retour-non-permis";
            string shellId = validation.ShellId;
            string ancienne = mac.Preparation(shellId);
            string journal = mac.DansLeTravail("retour-en-cours.txt");
            byte[] nonDemarree;
            string erreur = PreparerLeRetour(mac, validation, ancienne, journal, relanceur, out nonDemarree);
            // A failure before the handover removes the rollback journal and records the rollback
            // as abandoned.
            if (erreur != null)
            {
                SolvedexCoquilleMac.Supprimer(journal);
                AbandonnerLeRetour(mac, validation, erreur);
                return erreur;
            }
            // The handover waits up to the given delay for acknowledgement. If it fails, only the
            // journal is removed and no abandon marker is written.
            string acquittement = SolvedexPassationMac.Passer(relanceur, mac.Bundle, mac.Travail, delaiDAcquittementSecondes);
            if (acquittement != null)
            {
                SolvedexCoquilleMac.Supprimer(journal);
                return acquittement;
            }
            SolvedexCoquilleMac.Journaliser(mac.Travail, "retour=imminent shell_id=" + shellId + " ancien=" + validation.AncienShellId + " echecs=" + validation.Echecs.ToString(CultureInfo.InvariantCulture));
            // A successful swap back writes the "non-installee" result with reason
            // "mise-a-jour-non-demarree" into resultat.json.
            int erreurEchange = EchangerPuisConclure(mac, ancienne, mac.DansLeTravail("resultat.json"), nonDemarree, relanceur, "retour-echange", "retour-resultat");
            if (erreurEchange == 0) return null;
            string motif = SolvedexCoquilleMac.MotifDErrno(erreurEchange, "echange-mac-refuse");
            SolvedexCoquilleMac.Supprimer(journal);
            // liberee is true if the abandon marker was written or if the validation file no
            // longer exists. Only then is the relauncher told to end; otherwise the log records
            // that no end was triggered.
            bool liberee = AbandonnerLeRetour(mac, validation, motif);
            SolvedexValidationMac.Retirer(mac.Travail);
            liberee |= !File.Exists(mac.DansLeTravail("validation.txt"));
            SolvedexCoquilleMac.Journaliser(mac.Travail, "retour=refuse errno=" + erreurEchange.ToString(CultureInfo.InvariantCulture) + " consequence=" + (liberee ? "la-neuve-reste" : "essai-non-clos_aucune-fin"));
            if (liberee) relanceur.Terminer(0, false);
            return motif;
        }

        /// <summary>Prépare le retour avant l'acquittement : vérification de l'ancienne, répétition, puis journal du retour.</summary>
        private static string PreparerLeRetour(SolvedexAgencementMac mac, SolvedexValidationMac validation, string ancienne, string journal, ISolvedexRelanceurMac relanceur, out byte[] nonDemarree)
        {
            nonDemarree = null;
            string preuve = SolvedexCoquilleMac.VerifierLaPreparation(mac, validation.ShellId, false);
            if (preuve != null) return preuve;
            // The Info.plist is read with a 1 MiB bound, and its CFBundleShortVersionString must
            // equal the previous shell id exactly. Otherwise the rollback target counts as
            // missing.
            if (!string.Equals(SolvedexCoquilleMac.ChaineDuPlist(SolvedexFichierBorne.Lire(Path.Combine(Path.Combine(ancienne, "Contents"), "Info.plist"), 1048576L), "CFBundleShortVersionString"), validation.AncienShellId, StringComparison.Ordinal))
                return "fichier-manquant";
            try { nonDemarree = new SolvedexResultatDEchange("non-installee", validation.ShellId, validation.AncienShellId, "mise-a-jour-non-demarree", DateTime.UtcNow).EnOctets(); }
            catch (InvalidOperationException) { return "ecriture-impossible"; }
            // The same rehearsal as the forward exchange, run with the rollback's own result
            // bytes.
            string planque = Repeter(mac, nonDemarree, relanceur);
            if (planque != null) return planque;
            // The rollback journal is written only after the rehearsal passes, and it has its own
            // header, distinct from the exchange journal.
            if (!SolvedexCoquilleMac.EcrireUnEtat(journal, "solvedex-shell-rollback-journal-mac-v1", "shell_id", validation.ShellId, "ancien_shell_id", validation.AncienShellId)) return "ecriture-impossible";
            Etape(mac, "retour-journal");
            return null;
        }

        /// <summary>Le marqueur d'abord, l'issue ensuite. Rend vrai si le marqueur d'abandon a été posé.</summary>
        private static bool AbandonnerLeRetour(SolvedexAgencementMac mac, SolvedexValidationMac validation, string motif)
        {
            // The marker's outcome is logged as "relu" or "impossible", and resultat.json is set
            // to "restauration-incomplete" either way.
            bool marqueur = SolvedexValidationMac.MarquerLAbandonDuRetour(mac.Travail, validation, motif);
            EcrireLeResultat(mac.DansLeTravail("resultat.json"), "restauration-incomplete", validation.ShellId, validation.AncienShellId, "mise-a-jour-non-demarree");
            SolvedexCoquilleMac.Journaliser(mac.Travail, "retour=abandonne shell_id=" + validation.ShellId + " motif=" + motif + " marqueur=" + (marqueur ? "relu" : "impossible") + " consequence=la-neuve-reste_le-site");
            return marqueur;
        }

        private static void Etape(SolvedexAgencementMac mac, string nom)
        {
            // The hook is optional; a null step name or a missing hook makes this a no-op.
            if (nom != null && mac.ApresUneEtapeDurable != null) mac.ApresUneEtapeDurable(nom);
        }

        /// <summary>L'issue que voit l'app à son démarrage.</summary>
        private static void EcrireLeResultat(string chemin, string issue, string shellId, string ancien, string motif)
        {
            byte[] octets;
            // Best effort: a serialization failure skips the write, and the write's own outcome is
            // not reported to callers.
            try { octets = new SolvedexResultatDEchange(issue, shellId, ancien, motif, DateTime.UtcNow).EnOctets(); }
            catch (InvalidOperationException) { return; }
            SolvedexCoquilleMac.EcrireAtomiquement(chemin, octets);
        }

        /// <summary>Reprend un échange interrompu, puis retire les préparations dépassées.</summary>
        public static Reprise Reprendre(SolvedexAgencementMac mac, string coquilleQuiTourne)
        {
            // The journal is handled first, then the cleanup count is filled into the same
            // summary.
            Reprise bilan = ReprendreLeJournal(mac, coquilleQuiTourne);
            bilan.PreparationsRetirees = RetirerLesPreparationsDepassees(mac, coquilleQuiTourne);
            return bilan;
        }

        /// <summary>La reprise d'un échange interrompu, à part du ménage.</summary>
        public static Reprise ReprendreLeJournal(SolvedexAgencementMac mac, string coquilleQuiTourne)
        {
            Reprise bilan = new Reprise();
            string journal = mac.DansLeTravail("echange-en-cours.txt");
            string resultat = mac.DansLeTravail("resultat.json");
            // Journal exists but fails to parse -> "illisible". Running shell is the new one ->
            // the swap happened. Running shell is the old one -> it did not. Anything else ->
            // "perime". An existing resultat.json is never overwritten here.
            if (File.Exists(journal))
            {
                string shell; string ancien;
                // The journal read is bounded to 4096 bytes.
                if (!LireLeJournal(SolvedexFichierBorne.Lire(journal, 4096L), out shell, out ancien))
                {
                    bilan.Journal = "illisible";
                }
                else if (string.Equals(coquilleQuiTourne, shell, StringComparison.Ordinal))
                {
                    bilan.Journal = "installee";
                    if (!File.Exists(resultat)) EcrireLeResultat(resultat, "installee", shell, ancien, string.Empty);
                }
                else if (string.Equals(coquilleQuiTourne, ancien, StringComparison.Ordinal))
                {
                    bilan.Journal = "non-installee";
                    if (!File.Exists(resultat)) EcrireLeResultat(resultat, "non-installee", shell, ancien, "echange-interrompu");
                    // The validation is withdrawn only when it belongs to the shell whose swap did
                    // not happen.
                    SolvedexValidationMac pendant = SolvedexValidationMac.Lire(mac.Travail);
                    if (pendant != null && string.Equals(pendant.ShellId, shell, StringComparison.Ordinal))
                        SolvedexValidationMac.Retirer(mac.Travail);
                }
                else
                {
                    bilan.Journal = "perime";
                }
                // The journal is deleted in every case once seen, even when unreadable, so the
                // same journal is never handled twice.
                SolvedexCoquilleMac.Supprimer(journal);
                SolvedexCoquilleMac.Journaliser(mac.Travail, "reprise journal=" + bilan.Journal + " qui_tourne=" + coquilleQuiTourne);
            }
            return bilan;
        }

        public static bool LireLeJournal(byte[] octets, out string shellId, out string ancien)
        {
            shellId = null; ancien = null;
            if (octets == null) return false;
            string texte;
            // Strict UTF-8 decoding throws on invalid bytes, and that makes the journal unreadable
            // rather than partly read.
            try { texte = new UTF8Encoding(false, true).GetString(octets); }
            catch (ArgumentException) { return false; }
            string[] lignes = texte.Split('\n');
            // At least three lines are needed and the first must equal the header exactly. Other
            // keys such as bundle and preparation are ignored.
            if (lignes.Length < 3 || !string.Equals(lignes[0], "solvedex-shell-swap-journal-mac-v1", StringComparison.Ordinal)) return false;
            foreach (string ligne in lignes)
            {
                // If a key appears twice, the later line wins. Both ids must come out canonical
                // for the journal to count as read.
                if (ligne.StartsWith("shell_id=", StringComparison.Ordinal)) shellId = ligne.Substring("shell_id=".Length);
                else if (ligne.StartsWith("ancien_shell_id=", StringComparison.Ordinal)) ancien = ligne.Substring("ancien_shell_id=".Length);
            }
            return SolvedexVersionDeCoquille.EstCanonique(shellId) && SolvedexVersionDeCoquille.EstCanonique(ancien);
        }

        /// <summary>Retire, à côté du Bundle et dans le travail, les préparations dépassées ; à côté du Bundle, seulement celles qui portent le marqueur de la présente installation.</summary>
        public static int RetirerLesPreparationsDepassees(SolvedexAgencementMac mac, string coquilleQuiTourne)
        {
            // Nothing is cleaned if the running version is not canonical, there is no system
            // access, or a validation is still pending for the running shell.
            if (!SolvedexVersionDeCoquille.EstCanonique(coquilleQuiTourne)
                || mac.Systeme == null
                || SolvedexValidationMac.EnAttente(mac.Travail, coquilleQuiTourne)) return 0;
            SolvedexEtatMac etatDuBundle;
            // The Bundle must be a real directory, not a link. Its volume bounds every deletion
            // next to it.
            if (mac.Systeme.EtatSansSuivre(mac.Bundle, out etatDuBundle) != 0 || etatDuBundle.EstUnLien || !etatDuBundle.EstUnDossier) return 0;
            string refusee; string preuve = SolvedexRefusDurableMac.VersionRefusee(mac.Travail, mac.Installation, out refusee);
            string parent = Path.GetDirectoryName(mac.Bundle.TrimEnd('/', '\\'));
            int retires = 0;
            foreach (string nom in Entrees(parent))
            {
                // Only siblings named ".solvedex-maj-" followed by a canonical version are
                // candidates.
                string version = VersionDuNom(nom, ".solvedex-maj-");
                if (version != null && ADepasser(version, coquilleQuiTourne, preuve))
                {
                    // The backup carrying the running version's own number is kept until a success
                    // has been recorded for that version.
                    if (string.Equals(version, coquilleQuiTourne, StringComparison.Ordinal)
                        && !SolvedexValidationMac.SuccesEnregistre(mac.Travail, coquilleQuiTourne))
                    { SolvedexCoquilleMac.Journaliser(mac.Travail, "menage garde=sauvegarde-de-la-coquille-qui-tourne version=" + version + " cause=succes-non-enregistre"); continue; }
                    SolvedexEtatMac etatNom;
                    // A sibling is removed only if it is a real directory on the Bundle's volume,
                    // sits directly in the parent, and carries this installation's marker for that
                    // version.
                    if (mac.Systeme.EtatSansSuivre(nom, out etatNom) != 0 || etatNom.EstUnLien || !etatNom.EstUnDossier
                        || etatNom.Volume != etatDuBundle.Volume || !string.Equals(Path.GetDirectoryName(nom), parent, StringComparison.Ordinal)
                        || !SolvedexCoquilleMac.PorteLeMarqueur(nom, mac.Installation, version))
                    { SolvedexCoquilleMac.Journaliser(mac.Travail, "menage garde=a-cote-du-bundle version=" + version + " cause=sans-preuve"); continue; }
                    if (SolvedexCoquilleMac.SupprimerSansSuivre(nom, mac.Systeme, etatDuBundle.Volume))
                    {
                        retires++;
                        SolvedexCoquilleMac.Journaliser(mac.Travail, "menage retire=a-cote-du-bundle version=" + version);
                    }
                    else
                    {
                        SolvedexCoquilleMac.Journaliser(mac.Travail, "menage non-retire version=" + version);
                    }
                }
            }
            SolvedexEtatMac etat;
            if (mac.Systeme.EtatSansSuivre(mac.Travail, out etat) == 0 && !etat.EstUnLien && etat.EstUnDossier)
            {
                // In the work directory, candidates are entries whose whole name is a canonical
                // version. Failed deletions there are not logged.
                foreach (string nom in Entrees(mac.Travail))
                {
                    string version = VersionDuNom(nom, string.Empty);
                    if (version != null && ADepasser(version, coquilleQuiTourne, preuve)
                        && SolvedexCoquilleMac.SupprimerSansSuivre(nom, mac.Systeme, etat.Volume))
                    {
                        retires++;
                        SolvedexCoquilleMac.Journaliser(mac.Travail, "menage retire=travail version=" + version);
                    }
                }
                // Leftover "relance-*" files are removed on every cleanup.
                foreach (string residu in Fichiers(mac.Travail, "relance-*")) SolvedexCoquilleMac.Supprimer(residu);
                // Et les temporaires des écritures coupées, passé l'âge
                // auquel l'une peut encore se finir.
                SolvedexEcritureSure.RetirerLesTemporairesOrphelins(mac.Travail, SolvedexCoquilleMac.AgeDUnTemporaireOrphelin, DateTime.UtcNow);
            }
            // Les dossiers de sonde vides à côté du Bundle.
            foreach (string sonde in new[] { ".solvedex-sonde-maj-a", ".solvedex-sonde-maj-b" })
            {
                string chemin = Path.Combine(parent, sonde);
                SolvedexEtatMac etatSonde;
                // Directory.Delete without recursion only removes an empty probe directory. A
                // non-empty or busy one throws and is left in place.
                if (mac.Systeme.EtatSansSuivre(chemin, out etatSonde) == 0 && !etatSonde.EstUnLien && etatSonde.EstUnDossier)
                    try { Directory.Delete(chemin, false); } catch (Exception erreur) when (erreur is IOException || erreur is UnauthorizedAccessException) { /* non vide ou encore tenu : laissé en place */ }
            }
            return retires;
        }

        /// <summary>Une version à dépasser : pas plus neuve que celle qui tourne, ou celle d'un refus durable.</summary>
        private static bool ADepasser(string version, string quiTourne, string refusee)
        {
            // A Comparer result of 0 or less means the same or an older version. A version under a
            // durable refusal is removed even when it is newer than the running one.
            return SolvedexVersionDeCoquille.Comparer(version, quiTourne) <= 0
                || (refusee != null && string.Equals(version, refusee, StringComparison.Ordinal));
        }

        /// <summary>La version qui suit le préfixe dans le nom, si elle est canonique ; sinon null.</summary>
        private static string VersionDuNom(string chemin, string prefixe)
        {
            // With the prefix ".solvedex-maj-", the name ".solvedex-maj-X" yields "X" if
            // canonical. With an empty prefix, the whole name must be canonical.
            string nom = Path.GetFileName(chemin);
            if (!nom.StartsWith(prefixe, StringComparison.Ordinal)) return null;
            string version = nom.Substring(prefixe.Length);
            return SolvedexVersionDeCoquille.EstCanonique(version) ? version : null;
        }

        /// <summary>Les entrées du dossier ; vide s'il manque ou ne se lit pas.</summary>
        private static string[] Entrees(string dossier)
        {
            // A missing, empty or unreadable path gives an empty array, so the cleanup loops just
            // skip it.
            try { return string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier) ? new string[0] : Directory.GetFileSystemEntries(dossier); }
            catch (Exception erreur) when (erreur is IOException || erreur is UnauthorizedAccessException) { return new string[0]; }
        }

        /// <summary>Les fichiers du dossier selon le motif ; vide si la lecture échoue.</summary>
        private static string[] Fichiers(string dossier, string motif)
        {
            // The pattern is matched by Directory.GetFiles in this directory only, without
            // subdirectories.
            try { return Directory.GetFiles(dossier, motif); }
            catch (Exception erreur) when (erreur is IOException || erreur is UnauthorizedAccessException) { return new string[0]; }
        }

        /// <summary>Le bilan d'une reprise : l'issue du journal et le nombre de préparations retirées.</summary>
        public sealed class Reprise
        {
            public int PreparationsRetirees;
            /// <summary>
            /// "aucun" stays when no exchange journal was found.
            /// </summary>
            public string Journal = "aucun";
            public Reprise() { }
        }
    }

    /// <summary>Ce que le démarrage du mandataire a fait du mécanisme.</summary>
    public sealed class SolvedexBilanDuDemarrageMac
    {
        public int Echecs;
        public string MotifDuRetour;
        /// <summary>
        /// The string fields start at "aucun" or "aucune" and Echecs at zero, meaning nothing was
        /// done at startup.
        /// </summary>
        public string Journal = "aucun";
        public string Retour = "aucun";
        public string Validation = "aucune";
        public string EtatPerdu = "aucun";
        public SolvedexBilanDuDemarrageMac() { }
    }
}
