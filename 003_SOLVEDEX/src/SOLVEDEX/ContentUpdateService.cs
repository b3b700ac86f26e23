using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX
{
    /// <summary>
    /// La mise à jour de contenu côté client : lit la politique de contenu, reçoit la release
    /// active dans la zone de réception (manifeste puis fichiers manquants), l'installe vérifiée
    /// dans le magasin, pose le pointeur d'activation, puis monte la release. Chaque pas est publié
    /// dans <see cref="Etat"/> et annoncé par <see cref="Change"/>.
    /// </summary>
    public static class ContentUpdateService
    {
        /// <summary>Un fichier dont le flot se tait plus longtemps est coupé et repris.</summary>
        public const float InactiviteDUnFichierSecondes = 30f;

        public const int EssaisParFichier = 3;
        public const float AttenteAvantReprise = 0.5f;

        public const string EchecPolitiqueAbsente = "Remote";
        public const string EchecPolitiqueIllisible = "Parse";
        public const string EchecManifesteEmpreinte = "manifeste-empreinte-differente";
        public const string EchecManifesteIllisible = "manifeste-illisible";
        public const string EchecManifesteAutreRelease = "manifeste-d-une-autre-release";
        public const string EchecIncompatible = "contenu-incompatible-avec-la-coquille";
        public const string EchecInstallation = "installation-refusee";
        public const string EchecActivation = "activation-impossible";
        public const string EchecPlateforme = "plateforme-sans-cible-de-contenu";
        public const string EchecReleasePerimee = "release-jouee-perimee";
        public const string EchecContenuRequis = "contenu-requis";

        private static EtatDeLaPreparation s_etat = new EtatDeLaPreparation { Etat = EtatDeMiseAJourDeContenu.Inactif };
        private static bool s_pause;
        private static bool s_abandon;

        /// <summary>La vue courante de la préparation.</summary>
        public static EtatDeLaPreparation Etat => s_etat;

        /// <summary>Annoncé à chaque changement de <see cref="Etat"/>, sur le fil principal.</summary>
        public static event Action<EtatDeLaPreparation> Change;

        /// <summary>Une release est montée dans ce processus : le contenu se lit par elle.</summary>
        public static bool ContenuMonte { get; private set; }

        /// <summary>Une exécution de <see cref="Executer"/> est en cours.</summary>
        public static bool ExecutionEnCours { get; private set; }

        /// <summary>
        /// Une exécution : la politique est lue par <paramref name="lireLaPolitique"/> (null : pas
        /// de service), la coquille jugée par <paramref name="coquilleSousLeMinimum"/>, puis la
        /// release active est reçue, installée et montée. <paramref name="rendu"/> reçoit l'état final.
        /// </summary>
        public static IEnumerator Executer(
            Func<Action<string>, IEnumerator> lireLaPolitique,
            SolvedexTelechargementBorne.PolitiqueDeSchema schema,
            Func<bool> coquilleSousLeMinimum,
            Action<EtatDeLaPreparation> rendu)
        {
            if (ExecutionEnCours) yield break;
            ExecutionEnCours = true;
            s_pause = false;
            s_abandon = false;
            try
            {
                Poser(EtatDeMiseAJourDeContenu.Preparation, null, null);

                string capacites = null;
                if (lireLaPolitique != null)
                {
                    yield return lireLaPolitique(lues => capacites = lues);
                }
                if (coquilleSousLeMinimum != null && coquilleSousLeMinimum())
                {
                    s_etat.Retentable = false;
                    Poser(EtatDeMiseAJourDeContenu.CoquillePerimee, null, null);
                    yield break;
                }

                string cible;
                try { cible = ContentBuildTarget.Name(); }
                catch (Exception)
                {
                    Echouer(EchecPlateforme, null, false);
                    yield break;
                }

                SolvedexPolitiqueDeContenu politique = SolvedexLecteurDePolitiqueDeContenu.Lire(capacites, cible,
                    schema == SolvedexTelechargementBorne.PolitiqueDeSchema.HttpsOuBoucleLocale);
                s_etat.RevisionDeLaPolitique = politique.Revision;
                string installee = ContentStore.ActiveRelease;
                s_etat.ReleaseInstallee = installee;

                if (!politique.Exploitable)
                {
                    // Without a usable policy the release already installed is mounted; with none
                    // installed, the service is unavailable.
                    if (installee != null && !ContenuMonte)
                    {
                        yield return Monter(installee);
                    }
                    else if (installee == null)
                    {
                        s_etat.Echec = capacites == null ? EchecPolitiqueAbsente : EchecPolitiqueIllisible;
                        s_etat.Retentable = true;
                        Poser(EtatDeMiseAJourDeContenu.ServiceIndisponible, s_etat.Echec, politique.Refus);
                    }
                    else
                    {
                        Poser(EtatDeMiseAJourDeContenu.Pret, null, null);
                    }
                    yield break;
                }

                s_etat.ReleaseVisee = politique.ReleaseActive;
                if (string.Equals(politique.ReleaseActive, installee, StringComparison.Ordinal))
                {
                    if (ContenuMonte) Poser(EtatDeMiseAJourDeContenu.Pret, null, null);
                    else yield return Monter(installee);
                    yield break;
                }

                bool preparee = false;
                yield return Preparer(politique, schema, ok => preparee = ok);
                if (!preparee) yield break;

                // A release already mounted in this process stays in use: the new one waits for a
                // restart.
                if (ContenuMonte)
                {
                    Poser(EtatDeMiseAJourDeContenu.RedemarrageRequis, null, null);
                    yield break;
                }
                yield return Monter(politique.ReleaseActive);
            }
            finally
            {
                ExecutionEnCours = false;
                s_pause = false;
                if (rendu != null) rendu(s_etat);
            }
        }

        /// <summary>Reçoit puis installe la release de la politique ; rend vrai quand elle est active sur le disque.</summary>
        private static IEnumerator Preparer(SolvedexPolitiqueDeContenu politique,
            SolvedexTelechargementBorne.PolitiqueDeSchema schema, Action<bool> fini)
        {
            string release = politique.ReleaseActive;
            Poser(EtatDeMiseAJourDeContenu.Reception, null, null);

            // Le manifeste : sa taille et son empreinte sont celles que la politique annonce.
            string cheminDuManifeste = ContentReceptionArea.PathFor(release, ContentReceptionArea.ManifestFileName);
            SolvedexTelechargementBorne.Resultat recu = null;
            yield return SolvedexTelechargementBorne.RecevoirAvecReprises(
                new SolvedexTelechargementBorne.Demande
                {
                    UrlAbsolue = politique.UrlDuManifeste,
                    Destination = cheminDuManifeste,
                    PlafondOctets = politique.OctetsDuManifeste,
                    LongueurAttendue = politique.OctetsDuManifeste,
                    InactiviteSecondes = InactiviteDUnFichierSecondes,
                    Schema = schema,
                },
                EssaisParFichier, AttenteAvantReprise, null, () => s_abandon, r => recu = r);
            if (!Recu(recu, null)) { fini(false); yield break; }

            ContentReleaseManifest manifeste;
            try
            {
                byte[] octets = File.ReadAllBytes(cheminDuManifeste);
                if (!string.Equals(SolvedexRosterDeStudio.Sha256Hex(octets), politique.EmpreinteDuManifeste, StringComparison.Ordinal))
                {
                    Echouer(EchecManifesteEmpreinte, ContentReceptionArea.ManifestFileName, false);
                    fini(false);
                    yield break;
                }
                manifeste = ContentReleaseManifest.Parse(ContentReleaseManifest.DecoderLeJson(octets));
            }
            catch (Exception ex)
            {
                Debug.LogError("[SolvedexContentUpdates] " + EchecManifesteIllisible + " : " + ex.Message);
                Echouer(EchecManifesteIllisible, ContentReceptionArea.ManifestFileName, false);
                fini(false);
                yield break;
            }
            if (!string.Equals(manifeste.release, release, StringComparison.Ordinal))
            {
                Echouer(EchecManifesteAutreRelease, ContentReceptionArea.ManifestFileName, false);
                fini(false);
                yield break;
            }
            string incompatible = SolvedexCompatibiliteDeContenu.JugerPourCeClient(manifeste);
            if (incompatible != null)
            {
                Debug.LogWarning("[SolvedexContentUpdates] " + EchecIncompatible + " : " + incompatible);
                Echouer(EchecIncompatible, null, false);
                fini(false);
                yield break;
            }

            // Les fichiers : seuls ceux que le magasin ne tient pas déjà sont reçus, à côté du manifeste.
            VerifiedContentStore.InstallPlan plan = null;
            Task<VerifiedContentStore.InstallPlan> planifier = Task.Run(() => VerifiedContentStore.Plan(manifeste));
            while (!planifier.IsCompleted) yield return null;
            if (planifier.IsFaulted)
            {
                Echouer(EchecInstallation, null, true);
                fini(false);
                yield break;
            }
            plan = planifier.Result;
            s_etat.OctetsAttendus = manifeste.TotalLength;
            s_etat.FichiersAttendus = manifeste.files.Count;
            s_etat.OctetsRecus = manifeste.TotalLength - plan.bytesToFetch;
            s_etat.FichiersRecus = manifeste.files.Count - plan.toFetch.Count;
            s_etat.OctetsALiberer = plan.bytesToFetch;
            Publier();

            Uri base_ = new Uri(politique.UrlDuManifeste);
            for (int i = 0; i < plan.toFetch.Count; i++)
            {
                ContentReleaseManifest.Entry entree = plan.toFetch[i];
                if (ContentReceptionArea.EstDejaRecu(release, entree))
                {
                    s_etat.OctetsRecus += entree.length;
                    s_etat.FichiersRecus++;
                    Publier();
                    continue;
                }
                while (s_pause && !s_abandon) yield return null;
                if (s_abandon) { Abandonner(); fini(false); yield break; }

                long avant = s_etat.OctetsRecus;
                s_etat.TransfertsEnVol = 1;
                recu = null;
                yield return SolvedexTelechargementBorne.RecevoirAvecReprises(
                    new SolvedexTelechargementBorne.Demande
                    {
                        UrlAbsolue = new Uri(base_, entree.path).AbsoluteUri,
                        Destination = ContentReceptionArea.PathFor(release, entree.path),
                        PlafondOctets = Math.Max(1L, entree.length),
                        LongueurAttendue = entree.length,
                        InactiviteSecondes = InactiviteDUnFichierSecondes,
                        Schema = schema,
                    },
                    EssaisParFichier, AttenteAvantReprise,
                    octets => { s_etat.OctetsRecus = avant + octets; Publier(); },
                    () => s_abandon, r => recu = r);
                s_etat.TransfertsEnVol = 0;
                if (!Recu(recu, entree.path)) { fini(false); yield break; }
                s_etat.OctetsRecus = avant + entree.length;
                s_etat.FichiersRecus++;
                Publier();
            }

            // L'installation vérifie chaque fichier (SHA-256) avant de le poser dans la release.
            Poser(EtatDeMiseAJourDeContenu.Verification, null, null);
            Task<VerifiedContentStore.InstallReport> installer = Task.Run(() =>
                VerifiedContentStore.Install(new ReceivedFilesOrigin(release, "service"), manifeste,
                    octets => s_etat.OctetsVerifies = octets, VerifiedContentStore.DegreDeVerification));
            while (!installer.IsCompleted) yield return null;
            if (installer.IsFaulted)
            {
                Exception erreur = installer.Exception.GetBaseException();
                var refus = erreur as VerifiedContentStore.ContentRejectedException;
                Debug.LogError("[SolvedexContentUpdates] " + EchecInstallation + " : " + erreur.Message);
                Echouer(EchecInstallation, null, refus == null);
                fini(false);
                yield break;
            }
            try
            {
                ContentStore.SetActiveRelease(release);
            }
            catch (Exception ex)
            {
                Debug.LogError("[SolvedexContentUpdates] " + EchecActivation + " : " + ex.Message);
                Echouer(EchecActivation, null, true);
                fini(false);
                yield break;
            }
            ContentReceptionArea.Purge(release);
            s_etat.ReleaseInstallee = release;
            Publier();
            fini(true);
        }

        /// <summary>Monte la release active du magasin, par les mêmes vérifications que le listener.</summary>
        private static IEnumerator Monter(string attendue)
        {
            Poser(EtatDeMiseAJourDeContenu.Chargement, null, null);
            string release;
            string echec;
            string fichier;
            ContentReleaseManifest manifeste;
            try
            {
                manifeste = ContentUpdateServeur.Verifier(out release, out echec, out fichier);
            }
            catch (Exception ex)
            {
                Debug.LogError("[SolvedexContentUpdates] " + EchecActivation + " : " + ex.Message);
                Echouer(EchecActivation, null, true);
                yield break;
            }
            if (manifeste == null)
            {
                Echouer(echec, fichier, false);
                yield break;
            }
            if (attendue != null && !string.Equals(release, attendue, StringComparison.Ordinal))
            {
                Echouer(EchecManifesteAutreRelease, null, false);
                yield break;
            }
            string incompatible = SolvedexCompatibiliteDeContenu.JugerPourCeClient(manifeste);
            if (incompatible != null)
            {
                Echouer(EchecIncompatible, null, false);
                yield break;
            }

            s_etat.OctetsAttendus = manifeste.TotalLength;
            s_etat.FichiersAttendus = manifeste.files.Count;
            AddressablesContentGate.Resultat resultat = null;
            yield return AddressablesContentGate.OuvrirSansGeler(manifeste,
                octets => { s_etat.OctetsVerifies = octets; Publier(); }, null, r => resultat = r);
            if (resultat == null || !resultat.Reussi)
            {
                Echouer(resultat == null || string.IsNullOrEmpty(resultat.Echec) ? EchecActivation : resultat.Echec,
                    resultat == null ? null : resultat.FichierRefuse, resultat == null || resultat.AddressablesTouche);
                yield break;
            }
            ContenuMonte = true;
            s_etat.ReleaseInstallee = release;
            s_etat.ReleaseVisee = release;
            Poser(EtatDeMiseAJourDeContenu.Pret, null, null);
            Debug.Log("[SolvedexContentUpdates] CONTENU_MONTE release=" + release + " fichiers=" + manifeste.files.Count
                + " octets=" + manifeste.TotalLength);
        }

        private static bool Recu(SolvedexTelechargementBorne.Resultat resultat, string fichier)
        {
            if (resultat != null && resultat.Reussi) return true;
            if (s_abandon || (resultat != null && resultat.Echec == SolvedexTelechargementBorne.EchecAbandon))
            {
                Abandonner();
                return false;
            }
            s_etat.OctetsALiberer = resultat != null ? resultat.OctetsManquantsSurLeDisque : 0L;
            Echouer(resultat != null ? resultat.Echec : SolvedexTelechargementBorne.EchecTransport, fichier,
                resultat != null && resultat.Retentable);
            return false;
        }

        private static void Abandonner()
        {
            s_etat.Retentable = true;
            Poser(EtatDeMiseAJourDeContenu.Abandonne, SolvedexTelechargementBorne.EchecAbandon, null);
        }

        private static void Echouer(string echec, string fichier, bool retentable)
        {
            s_etat.Retentable = retentable;
            Poser(EtatDeMiseAJourDeContenu.Echec, echec, fichier);
        }

        private static void Poser(EtatDeMiseAJourDeContenu etat, string echec, string fichier)
        {
            s_etat.Etat = etat;
            s_etat.Echec = echec;
            s_etat.FichierRefuse = fichier;
            Publier();
        }

        private static void Publier()
        {
            s_etat.Revision++;
            Action<EtatDeLaPreparation> change = Change;
            if (change != null) change(s_etat);
        }

        /// <summary>Le verdict d'un montage fait hors de <see cref="Executer"/> (le listener monte avant le transport).</summary>
        public static void PoserLeVerdictDuMontage(string release, EtatDeMiseAJourDeContenu etat, string echec, string fichier)
        {
            s_etat.ReleaseVisee = release;
            if (etat == EtatDeMiseAJourDeContenu.Pret)
            {
                s_etat.ReleaseInstallee = release;
                ContenuMonte = true;
            }
            s_etat.Retentable = false;
            Poser(etat, echec, fichier);
        }

        /// <summary>Revient à l'état de départ, avant une relance ; le contenu monté le reste.</summary>
        public static void ReinitialiserLEtat()
        {
            s_etat = new EtatDeLaPreparation { Etat = EtatDeMiseAJourDeContenu.Inactif, Revision = s_etat.Revision };
            s_pause = false;
            s_abandon = false;
            Publier();
        }

        /// <summary>
        /// Vrai quand le contenu interdit d'entrer en ligne : le drapeau est allumé et la release
        /// n'est pas prête. <paramref name="raison"/> dit l'état et son échec.
        /// </summary>
        public static bool RefuseLEntreeEnLigne(out string raison)
        {
            raison = null;
            if (!ContentUpdateFlag.Enabled || s_etat.Etat == EtatDeMiseAJourDeContenu.Pret) return false;
            raison = s_etat.Etat + (string.IsNullOrEmpty(s_etat.Echec) ? string.Empty : ":" + s_etat.Echec);
            return true;
        }

        /// <summary>
        /// La release jouée est plus ancienne que celle du service : une release prête bascule en
        /// échec, sans téléchargement. Rend vrai quand l'état a basculé.
        /// </summary>
        public static bool RefuserLEntreePourReleasePerimee(string releaseActive, string releaseJouee)
        {
            if (s_etat.Etat != EtatDeMiseAJourDeContenu.Pret) return false;
            s_etat.ReleaseVisee = releaseActive;
            s_etat.Retentable = true;
            Poser(EtatDeMiseAJourDeContenu.Echec, EchecReleasePerimee, null);
            return true;
        }

        /// <summary>Le backend a refusé l'entrée pour le contenu : une release prête bascule en échec avec ce code.</summary>
        public static bool RefuserLEntreePourContenu(string code, string releaseAttendue)
        {
            if (s_etat.Etat != EtatDeMiseAJourDeContenu.Pret) return false;
            if (releaseAttendue != null) s_etat.ReleaseVisee = releaseAttendue;
            s_etat.Retentable = true;
            Poser(EtatDeMiseAJourDeContenu.Echec, code, null);
            return true;
        }

        /// <summary>Du contenu requis manque à la release montée : elle ne vaut plus « prête ».</summary>
        public static void SignalerContenuRequis(string adresse)
        {
            if (!ContentUpdateFlag.Enabled || s_etat.Etat != EtatDeMiseAJourDeContenu.Pret) return;
            s_etat.Retentable = false;
            Poser(EtatDeMiseAJourDeContenu.Echec, EchecContenuRequis, adresse);
        }

        /// <summary>Suspend la réception entre deux fichiers.</summary>
        public static void DemanderPause()
        {
            if (!ExecutionEnCours || s_pause) return;
            s_pause = true;
            if (s_etat.Etat == EtatDeMiseAJourDeContenu.Reception) Poser(EtatDeMiseAJourDeContenu.Suspendu, null, null);
        }

        public static void Reprendre()
        {
            if (!s_pause) return;
            s_pause = false;
            if (s_etat.Etat == EtatDeMiseAJourDeContenu.Suspendu) Poser(EtatDeMiseAJourDeContenu.Reception, null, null);
        }

        /// <summary>Arrête la réception en cours ; l'état finit « abandonné ».</summary>
        public static void DemanderAbandon()
        {
            if (!ExecutionEnCours) return;
            s_abandon = true;
        }
    }
}
