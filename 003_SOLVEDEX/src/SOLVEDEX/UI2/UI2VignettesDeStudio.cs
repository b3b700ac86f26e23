using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Refonte.Hermes;
using UnityEngine.Networking;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La vignette des créatures de Studio : un PNG par exemplaire, téléchargé par une route de
    /// lecture signée et écrit dans un dossier à côté de celui des paquets.
    ///
    /// <para>Un 429 met les demandes en repos et rend les demandes en file ; un refus laisse la
    /// carte sans vignette jusqu'à la prochaine session. Le nombre de dossiers est plafonné : au-delà,
    /// les plus anciens partent.</para>
    /// </summary>
    public static class UI2VignettesDeStudio
    {
        public const string Tag = "UI2_VIGNETTE_DE_STUDIO";

        /// <summary>Le dossier naît à côté de celui des paquets, jamais dedans.</summary>
        public const string SuffixeDuDossier = ".vignettes";
        public const string NomDuFichier = "portrait.png";

        /// <summary>Deux à la fois.</summary>
        public const int MaximumEnVol = 2;
        /// <summary>Au plus, par session.</summary>
        public const int MaximumParSession = 96;
        /// <summary>Le plafond de dossiers ; au-delà, les plus anciens partent.</summary>
        public const int PlafondDossiers = 256;
        /// <summary>Le repos après un 429.</summary>
        public const float ReposApresLeQuotaSecondes = 600f;
        /// <summary>Combien de vignettes décodées forment un lot à signaler.</summary>
        public const int DecodagesParSignal = 8;

        private enum Etat { Inconnue, EnFile, EnVol, Prete, Refusee }

        private static readonly Dictionary<string, Etat> etats = new Dictionary<string, Etat>(System.StringComparer.Ordinal);
        private static readonly List<string> file = new List<string>();
        private static readonly Dictionary<string, UnityWebRequest> enVol = new Dictionary<string, UnityWebRequest>(System.StringComparer.Ordinal);
        private static int demandeesCetteSession;
        /// <summary>
        /// Starts at int.MinValue so the first Suivre always differs from the session generation
        /// and clears state.
        /// </summary>
        private static int generation = int.MinValue;
        /// <summary>
        /// A negative deadline means no rest period is active, since realtimeSinceStartup is never
        /// below zero.
        /// </summary>
        private static float quotaJusqua = -1f;

        private static int imageDuDernierDecodage = -1;
        private static readonly List<string> differees = new List<string>();
        private static readonly List<string> decodeesDuLot = new List<string>();
        private static readonly List<UnityEngine.Sprite> retenus = new List<UnityEngine.Sprite>();
        private static readonly HashSet<string> horsBudget = new HashSet<string>(System.StringComparer.Ordinal);
        private static bool signalDemande;
        private static bool pompeDesDecodagesEnRoute;
        private static int tourDesDecodages;

        /// <summary>Annonce l'identifiant d'une vignette prête — la carte ouverte la lit.</summary>
        public static event System.Action<string> Prete;

        /// <summary>Demandes en vol.</summary>
        public static int EnVol { get { return enVol.Count; } }
        public static int EnFile { get { return file.Count; } }
        public static int DemandeesCetteSession { get { return demandeesCetteSession; } }

        /// <summary>La clé d'une vignette : identifiant et empreinte ; une création renvoyée donne une autre clé.</summary>
        public static string Cle(string identifiant, string sha)
        {
            // The identifier is everything before the first dot; IdentifiantDe relies on the
            // identifier itself holding no dot.
            return identifiant + "." + sha;
        }

        public static string Dossier()
        {
            try
            {
                // À côté du dossier des paquets de personnages.
                string racine = UI2PaquetsDePersonnage.Racine;
                if (string.IsNullOrEmpty(racine))
                {
                    return null;
                }
                // Trailing separators are trimmed so the suffix lands on the folder name, giving a
                // sibling folder rather than a subfolder.
                return racine.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + SuffixeDuDossier;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        private static string DossierDe(string cle)
        {
            string racine = Dossier();
            return racine == null ? null : Path.Combine(racine, cle);
        }

        /// <summary>
        /// Le dossier de la vignette si elle est prête ; sinon une demande part, et la carte
        /// l'écoute (<see cref="Prete"/>) pour la voir arriver.
        /// </summary>
        public static string DossierPret(string identifiant)
        {
            // Any session change clears states, queue and in-flight requests before this lookup.
            Suivre();
            string sha = UI2CreaturesDeStudio.ShaServi(identifiant);
            // Without a served hash there is no key, so nothing is requested and the card gets no
            // thumbnail.
            if (sha.Length == 0)
            {
                return string.Empty;
            }
            string cle = Cle(identifiant, sha);
            Etat etat;
            if (!etats.TryGetValue(cle, out etat))
            {
                // The first lookup of a key in a session checks the disk, so thumbnails written in
                // earlier sessions need no download.
                etat = SurLeDisque(cle) ? Etat.Prete : Etat.Inconnue;
                etats[cle] = etat;
            }

            if (etat == Etat.Prete)
            {
                return DossierDe(cle) ?? string.Empty;
            }
            // Queued, in-flight and refused keys make no new request; only an unknown key does.
            if (etat == Etat.Inconnue)
            {
                Demander(identifiant, cle);
            }
            return string.Empty;
        }

        private static bool SurLeDisque(string cle)
        {
            try
            {
                string dossier = DossierDe(cle);
                return dossier != null && File.Exists(Path.Combine(dossier, NomDuFichier));
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private static void Demander(string identifiant, string cle)
        {
            // A request is dropped, leaving the key Inconnue, when the session budget is spent, a
            // 429 rest is running, or a game is in progress; a later call may try again.
            if (demandeesCetteSession >= MaximumParSession
                || UnityEngine.Time.realtimeSinceStartup < quotaJusqua
                || UI2PortraitsRendus.PartieEnCours)
            {
                return;
            }
            UI2BackendClient client = UI2BackendClient.Courant;
            if (!UnityEngine.Application.isPlaying || client == null || !client.SessionVivante)
            {
                return;
            }
            // The budget counts queued requests, not finished ones; a 429 gives them back.
            demandeesCetteSession++;
            etats[cle] = Etat.EnFile;
            file.Add(cle);
            Pomper();
        }

        private static void Pomper()
        {
            while (enVol.Count < MaximumEnVol && file.Count > 0)
            {
                // First in, first out, with at most MaximumEnVol requests in flight.
                string cle = file[0];
                file.RemoveAt(0);
                Lancer(cle);
            }
        }

        private static string IdentifiantDe(string cle)
        {
            int point = cle.IndexOf('.');
            // A key with no dot, or one starting with a dot, is used whole as the identifier.
            return point > 0 ? cle.Substring(0, point) : cle;
        }

        private static void Lancer(string cle)
        {
            string identifiant = IdentifiantDe(cle);
            string attendue = UI2ContenuDescripteur.RouteDePortraitAttendue(
                UI2ContenuDescripteur.Sorte.Personnage, identifiant);
            etats[cle] = Etat.EnVol;

            UI2BackendClient client = UI2BackendClient.Courant;
            string route = string.Empty;
            string raison = "client-absent";
            if (client == null || !client.SessionVivante
                || !client.TryResoudreUneRouteDeLecture(attendue, out route, out raison))
            {
                // A route that cannot be resolved marks the key refused for the session; nothing
                // is retried until the next session.
                etats[cle] = Etat.Refusee;
                UnityEngine.Debug.Log("[BBBUI2] UI2_VIGNETTE_DE_STUDIO id=" + identifiant
                    + " raison=" + raison + " consequence=carte-sans-vignette");
                return;
            }

            UnityWebRequest requete = UnityWebRequest.Get(route);
            client.SignerUneLecture(requete);
            requete.timeout = 30;
            enVol[cle] = requete;
            // The generation is captured so a reply that lands after a session change is
            // discarded.
            int tour = generation;
            requete.SendWebRequest().completed += operation => Terminer(cle, requete, tour);
        }

        private static void Terminer(string cle, UnityWebRequest requete, int tour)
        {
            UnityWebRequest courante;
            if (tour != generation || !enVol.TryGetValue(cle, out courante) || courante != requete)
            {
                // A stale reply is only disposed; it must not touch the maps, which now belong to
                // another session.
                requete.Dispose();
                return;
            }
            bool reussie = requete.result == UnityWebRequest.Result.Success;
            long statut = requete.responseCode;
            byte[] corps = null;
            // Bodies over 2 MiB are not copied; the body stays null and RefusDuCorps reports it as
            // missing.
            if (reussie && requete.downloadHandler != null && requete.downloadedBytes <= 2097152ul)
            {
                corps = requete.downloadHandler.data;
            }
            requete.Dispose();
            Recevoir(cle, reussie, statut, corps);
        }

        /// <summary>
        /// Le résultat d'une demande. Public pour les tests, qui le bâtissent sans créature rendue
        /// ni route signée : malformé, trop lourd, 429 et erratique se prouvent ainsi.
        /// </summary>
        public static bool Recevoir(string cle, bool reussie, long statut, byte[] octets)
        {
            enVol.Remove(cle);
            string identifiant = IdentifiantDe(cle);
            if (statut == 429)
            {
                // For example, a 429 at 100 s blocks new requests until 700 s.
                quotaJusqua = UnityEngine.Time.realtimeSinceStartup + ReposApresLeQuotaSecondes;
                etats[cle] = Etat.Inconnue;
                int rendues = file.Count;
                for (int i = 0; i < file.Count; i++)
                {
                    etats[file[i]] = Etat.Inconnue;
                }
                file.Clear();
                // The budget gets back the queued requests plus this one, so 3 queued give back 4;
                // clamped at zero.
                demandeesCetteSession = System.Math.Max(0, demandeesCetteSession - (rendues + 1));
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_VIGNETTE_DE_STUDIO id=" + identifiant
                    + " statut=429 rendues=" + rendues + " consequence=vignettes-en-repos");
                return false;
            }

            string raison = RefusDuCorps(reussie, octets);
            // The write is attempted only after the body passes every check.
            if (raison.Length == 0 && !Ecrire(cle, octets))
            {
                raison = "ecriture-impossible";
            }

            if (raison.Length > 0)
            {
                etats[cle] = Etat.Refusee;
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_VIGNETTE_DE_STUDIO id=" + identifiant
                    + " statut=" + statut + " raison=" + raison
                    + " consequence=carte-sans-vignette (pas de nouvel essai avant la prochaine session)");
                // A refusal frees a slot, so the queue keeps moving.
                Pomper();
                return false;
            }

            etats[cle] = Etat.Prete;
            // Cleanup runs before the event so listeners see the folder already in its final
            // place.
            Ranger(cle);
            Pomper();
            System.Action<string> prete = Prete;
            if (prete != null)
            {
                prete(identifiant);
            }
            UI2Cosmetiques.SignalerLesCreaturesDeStudio("vignette");
            return true;
        }

        private static string RefusDuCorps(bool reussie, byte[] octets)
        {
            if (!reussie)
            {
                return "lecture-refusee";
            }
            if (octets == null || octets.Length == 0)
            {
                return "corps-absent";
            }
            if (octets.Length > 2097152)
            {
                return "portrait-trop-lourd";
            }
            int largeur;
            int hauteur;
            if (!Refonte.Hermes.HermesGlbPreControle.TryLireLesDimensions(
                octets, 0, octets.Length, out largeur, out hauteur))
            {
                return "portrait-en-tete-illisible";
            }
            // Each side is capped at 1024 pixels, read from the header without decoding the image.
            if (largeur > 1024 || hauteur > 1024)
            {
                return "portrait-trop-grand";
            }
            return string.Empty;
        }

        /// <summary>
        /// Écrit d'abord un fichier temporaire, puis le met à la place de l'ancien.
        /// </summary>
        private static bool Ecrire(string cle, byte[] octets)
        {
            try
            {
                string dossier = DossierDe(cle);
                if (dossier == null)
                {
                    return false;
                }
                Directory.CreateDirectory(dossier);
                string final = Path.Combine(dossier, NomDuFichier);
                string temporaire = final + ".tmp";
                // The final name appears only after a full write, so SurLeDisque never finds a
                // half-written file.
                File.WriteAllBytes(temporaire, octets);
                if (File.Exists(final))
                {
                    File.Delete(final);
                }
                File.Move(temporaire, final);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Une vignette jugée illisible sur le disque : effacée et refusée jusqu'à la prochaine session.
        /// </summary>
        public static void Oublier(string identifiant)
        {
            string sha = UI2CreaturesDeStudio.ShaServi(identifiant);
            if (sha.Length == 0)
            {
                return;
            }
            string cle = Cle(identifiant, sha);
            // Marked refused before deletion so the next DossierPret does not request it again
            // this session.
            etats[cle] = Etat.Refusee;
            Supprimer(DossierDe(cle));
            UnityEngine.Debug.LogWarning("[BBBUI2] UI2_VIGNETTE_DE_STUDIO id=" + identifiant
                + " raison=fichier-illisible consequence=vignette-oubliee");
        }

        /// <summary>
        /// Les autres vignettes du même identifiant partent d'abord ; au-delà du plafond, les
        /// écritures les plus anciennes partent — jamais celle qui vient de naître.
        /// </summary>
        private static void Ranger(string cleGardee)
        {
            try
            {
                string racine = Dossier();
                if (racine == null || !Directory.Exists(racine))
                {
                    return;
                }
                string prefixe = IdentifiantDe(cleGardee) + ".";
                List<DirectoryInfo> dossiers = new List<DirectoryInfo>(new DirectoryInfo(racine).GetDirectories());
                // Walked backwards so RemoveAt does not skip the next entry.
                for (int i = dossiers.Count - 1; i >= 0; i--)
                {
                    string nom = dossiers[i].Name;
                    // Only older hashes of the same identifier are removed; the key just written
                    // stays.
                    if (nom.StartsWith(prefixe, System.StringComparison.Ordinal)
                        && !string.Equals(nom, cleGardee, System.StringComparison.Ordinal))
                    {
                        Supprimer(dossiers[i].FullName);
                        dossiers.RemoveAt(i);
                    }
                }
                if (dossiers.Count <= PlafondDossiers)
                {
                    return;
                }
                // Oldest write first; the first Count minus PlafondDossiers go, so 260 folders
                // remove 4.
                dossiers.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
                for (int i = 0; i < dossiers.Count - PlafondDossiers; i++)
                {
                    // The new key is skipped even if it sorts among the oldest, which can leave
                    // the count one above the ceiling.
                    if (!string.Equals(dossiers[i].Name, cleGardee, System.StringComparison.Ordinal))
                    {
                        // The state entry goes too, so a later lookup checks the disk again.
                        etats.Remove(dossiers[i].Name);
                        Supprimer(dossiers[i].FullName);
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        private static void Supprimer(string dossier)
        {
            try
            {
                if (!string.IsNullOrEmpty(dossier) && Directory.Exists(dossier))
                {
                    Directory.Delete(dossier, true);
                }
            }
            catch (System.Exception)
            {
            }
        }

        // ------------------------------------------------------------------
        // Le décodage des vignettes différées : une par image, signalées par lot.
        // ------------------------------------------------------------------

        private static int ImageCourante
        {
            get { return UnityEngine.Time.frameCount; }
        }

        /// <summary>Les vignettes en attente de décodage.</summary>
        public static int Differees
        {
            get { return differees.Count; }
        }

        /// <summary>Les vignettes écartées hors budget, en attente d'une place.</summary>
        public static int HorsBudget
        {
            get { return horsBudget.Count; }
        }

        public static bool EstHorsBudget(string identifiant)
        {
            return horsBudget.Count > 0 && identifiant != null && horsBudget.Contains(identifiant);
        }

        /// <summary>La place d'un décodage sur cette image : une seule par image.</summary>
        internal static bool PrendreLeDecodage()
        {
            int image = ImageCourante;
            // A second call within the same frame gets no slot, which keeps decoding to one per
            // frame.
            if (image == imageDuDernierDecodage)
            {
                return false;
            }
            imageDuDernierDecodage = image;
            return true;
        }

        internal static void Differer(string identifiant)
        {
            if (!differees.Contains(identifiant))
            {
                differees.Add(identifiant);
            }
            ReveillerLesDecodages();
        }

        internal static void NoterHorsBudget(string identifiant)
        {
            horsBudget.Add(identifiant);
        }

        internal static void AjouterLesRetenus(System.Collections.Generic.HashSet<UnityEngine.Sprite> employes)
        {
            for (int i = 0; i < retenus.Count; i++)
            {
                if (retenus[i] != null)
                {
                    employes.Add(retenus[i]);
                }
            }
        }

        internal static void PlaceLiberee()
        {
            if (horsBudget.Count == 0)
            {
                return;
            }
            // Les vignettes écartées reviennent en file, et un signal est demandé.
            foreach (string recalee in horsBudget)
            {
                if (!differees.Contains(recalee))
                {
                    differees.Add(recalee);
                }
            }
            horsBudget.Clear();
            signalDemande = true;
            ReveillerLesDecodages();
        }

        /// <summary>Un décodage reste-t-il à faire ou un lot à signaler — la pompe s'arrête dès que la réponse est non.</summary>
        private static bool IlResteDesDecodages
        {
            get { return differees.Count > 0 || decodeesDuLot.Count > 0 || signalDemande; }
        }

        /// <summary>Réveille la pompe s'il y a du travail et qu'elle ne tourne pas.</summary>
        private static void ReveillerLesDecodages()
        {
            if (IlResteDesDecodages && UnityEngine.Application.isPlaying && !pompeDesDecodagesEnRoute)
            {
                _ = PomperLesDecodages(tourDesDecodages);
            }
        }

        /// <summary>La pompe, une passe par image, tant qu'il reste du travail.</summary>
        private static async System.Threading.Tasks.Task PomperLesDecodages(int tour)
        {
            pompeDesDecodagesEnRoute = true;
            try
            {
                // A pass per frame; the loop stops when the work is done, play stops, or
                // OublierLesDecodages bumps the round.
                while (IlResteDesDecodages && UnityEngine.Application.isPlaying && tour == tourDesDecodages)
                {
                    await UnityEngine.Awaitable.NextFrameAsync();
                    // Rechecked after the await because a session change can happen while waiting
                    // for the frame.
                    if (tour != tourDesDecodages)
                    {
                        return;
                    }
                    PasserUnDecodage();
                }
            }
            catch (System.Exception indisponibilite)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_VIGNETTE_DE_STUDIO raison=pompe-"
                    + indisponibilite.GetType().Name + " detail=" + indisponibilite.Message);
            }
            finally
            {
                // Only the current round clears the flag; a stale pump must not release a newer
                // pump's claim.
                if (tour == tourDesDecodages)
                {
                    pompeDesDecodagesEnRoute = false;
                }
            }
        }

        /// <summary>Décode une vignette en attente si la place y est, et signale un lot complet ou la file vidée ; vrai s'il y a eu un décodage.</summary>
        public static bool PasserUnDecodage()
        {
            if (UI2PortraitsRendus.PartieEnCours)
            {
                // Pendant une partie, rien ne se décode : tout ce qui attendait est oublié.
                differees.Clear();
                decodeesDuLot.Clear();
                retenus.Clear();
                signalDemande = false;
                return false;
            }
            if (signalDemande)
            {
                Signaler();
                return false;
            }
            bool avance = false;
            // Les vignettes déjà en cache sortent de la file.
            while (differees.Count > 0
                && UI2PersonnagesRuntime.PortraitDePaquetEnCache(differees[0]))
            {
                differees.RemoveAt(0);
            }
            // Nothing decodes while the catalog loads, nor twice in one frame.
            if (differees.Count > 0 && !UI2CreatureCatalog.ChargementEnVol && PrendreLeDecodage())
            {
                string identifiant = differees[0];
                differees.RemoveAt(0);
                UnityEngine.Sprite vignette = UI2PersonnagesRuntime.DecoderUneVignetteDifferee(identifiant);
                if (vignette != null)
                {
                    avance = true;
                    decodeesDuLot.Add(identifiant);
                    retenus.Add(vignette);
                }
            }
            // Un lot complet, ou le dernier quand la file est vide, se signale.
            if (decodeesDuLot.Count >= DecodagesParSignal
                || (differees.Count == 0 && decodeesDuLot.Count > 0))
            {
                Signaler();
            }
            return avance;
        }

        /// <summary>Annonce les vignettes du lot, puis libère les sprites retenus.</summary>
        private static void Signaler()
        {
            signalDemande = false;
            // Les décodées d'abord, puis celles qui attendaient encore.
            System.Collections.Generic.List<string> aSignaler
                = new System.Collections.Generic.List<string>(decodeesDuLot.Count + differees.Count);
            aSignaler.AddRange(decodeesDuLot);
            // Still-waiting identifiers are announced too and removed from the queue, so listeners
            // can look them up themselves.
            aSignaler.AddRange(differees);
            decodeesDuLot.Clear();
            differees.Clear();
            if (aSignaler.Count == 0)
            {
                retenus.Clear();
                return;
            }
            try
            {
                System.Action<string> prete = Prete;
                for (int i = 0; prete != null && i < aSignaler.Count; i++)
                {
                    prete(aSignaler[i]);
                }
                // Les créatures de Studio se rejouent une fois avec leurs vignettes.
                UI2Cosmetiques.SignalerLesCreaturesDeStudio("vignettes-decodees");
            }
            finally
            {
                // Kept sprites are released even if a listener throws.
                retenus.Clear();
            }
        }

        /// <summary>L'oubli au changement de session : tout se vide, et la pompe en cours se tait.</summary>
        private static void OublierLesDecodages()
        {
            imageDuDernierDecodage = -1;
            differees.Clear();
            decodeesDuLot.Clear();
            retenus.Clear();
            horsBudget.Clear();
            signalDemande = false;
            // Bumping the round makes a running pump stop at its next check, and clearing the flag
            // lets a new one start right away.
            tourDesDecodages++;
            pompeDesDecodagesEnRoute = false;
        }

        private static void Suivre()
        {
            int session = UI2Stubs.GenerationDeSession;
            if (session == generation)
            {
                return;
            }
            generation = session;
            Vider();
        }

        private static void Vider()
        {
            // Copied before clearing so aborting cannot change the collection being read.
            List<UnityWebRequest> aAnnuler = new List<UnityWebRequest>(enVol.Values);
            enVol.Clear();
            for (int i = 0; i < aAnnuler.Count; i++)
            {
                if (aAnnuler[i] != null)
                {
                    aAnnuler[i].Abort();
                }
            }
            file.Clear();
            etats.Clear();
            quotaJusqua = -1f;
            demandeesCetteSession = 0;
            OublierLesDecodages();
        }

        /// <summary>Tests et changement d'espace : chaque demande périmée se tait à son retour.</summary>
        public static void ResetForTests()
        {
            Vider();
            // Put back to int.MinValue so the next Suivre counts as a new session and clears
            // again.
            generation = int.MinValue;
            Prete = null;
        }
    }
}
