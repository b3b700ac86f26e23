/*
 * Keeps a per-session registry of studio cosmetic pieces and downloads their portraits. Served
 * pieces arrive through Poser and get their descriptors through PoserLeDescripteur. Gallery pieces
 * arrive through PoserLesPiecesDeGalerie and are only exposed while a registered gallery host is
 * active. Portrait requests are queued, launched at most two at a time by ServirLesPortraits and
 * Lancer, and completed by Terminer, which caches the sprite and calls the waiting callbacks. Most
 * entry points call Suivre first, which wipes all state through Vider when the session generation
 * changes, and `version` is bumped on each change so readers can detect updates.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.CreationDerivatives;
using UnityEngine;
using UnityEngine.Networking;


namespace SOLVEDEX.UI2
{
    public static class UI2PiecesDeStudio
    {
        public const string Tag = "UI2_PIECES_DE_STUDIO";

        /// <summary>
        /// Served pieces with ordinal-unique ids, rebuilt wholesale by Poser and emptied by Vider.
        /// </summary>
        private static readonly List<Piece> pieces = new List<Piece>();

        // Pièces livrées par la galerie, avec leur emplacement. Une fermeture
        // de session purge cette table avec les pièces ci-dessus.
        private static readonly Dictionary<string, KeyValuePair<UI2ContenuDescripteur, string>> piecesDeGalerie =
            new Dictionary<string, KeyValuePair<UI2ContenuDescripteur, string>>(StringComparer.Ordinal);
        // Identifiants que la galerie a positivement inscrits, conservés
        // quand la table ci-dessus est reposée.
        private static readonly HashSet<string> inscritesParLaGalerie = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Portrait cache by id. Vider destroys the sprites named with the "studio-" prefix that
        /// Terminer creates, together with their textures, and only unlinks the others.
        /// </summary>
        private static readonly Dictionary<string, Sprite> portraits = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        /// <summary>
        /// Ids whose portrait was already attempted, whether it succeeded, failed or had no route.
        /// Portrait never queues them again until Vider clears the set. A 429 answer for a
        /// non-served piece does not add the id here.
        /// </summary>
        private static readonly HashSet<string> tentes = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Requests in flight by id. Their count is the concurrency cap checked in
        /// ServirLesPortraits.
        /// </summary>
        private static readonly Dictionary<string, UnityWebRequest> enVol = new Dictionary<string, UnityWebRequest>(StringComparer.Ordinal);
        // Suit la session.
        private static int generation = int.MinValue;

        /// <summary>
        /// Hosts that opened the gallery door. Destroyed hosts compare equal to null in Unity and
        /// are pruned lazily by PorteDeGalerieOuverte.
        /// </summary>
        private static readonly List<UnityEngine.Behaviour> hotesDeGalerie = new List<UnityEngine.Behaviour>(2);

        // Les rappels qui attendent un portrait. Les images restent dans
        // `portraits`.
        private static readonly Dictionary<string, List<Action<Sprite>>> abonnes =
            new Dictionary<string, List<Action<Sprite>>>(StringComparer.Ordinal);
        /// <summary>
        /// Ids waiting to be launched. Portrait adds an id only when it is neither queued nor in
        /// flight. Terminer re-adds an id after a 429 answer.
        /// </summary>
        private static readonly List<string> fileDesPortraits = new List<string>(8);
        // Changement de lot: une réponse partie avant la fermeture ne doit
        // pas réveiller un rappel redonné par la génération d'après.
        private static int lot;

        /// <summary>
        /// Lets portraits be requested outside play mode, through EnJeu.
        /// </summary>
        internal static bool PortraitsEnJeuPourLesBancs;
        /// <summary>
        /// When set, replaces the backend route resolution in Lancer, and the request is then sent
        /// unsigned.
        /// </summary>
        internal static Func<string, string> CibleDuPortraitPourLesBancs;

        public sealed class Piece
        {
            public string id;
            public string emplacement;
            public string slug;
            public string rarete;
            public string nomFr;
            public string nomEn;
            /// <summary>
            /// A retired piece is skipped by EstUnePieceDeStudio and DescripteurPublic, even if it
            /// has a descriptor.
            /// </summary>
            public bool retiree;
            /// <summary>
            /// Portrait route. RouteDuPortrait prefers it over the served creation's portraitUrl.
            /// </summary>
            public string portrait;

            public UI2ContenuDescripteur descripteur;
            /// <summary>
            /// Set to true only at the end of PoserLeDescripteur, after TryLire has accepted the
            /// values.
            /// </summary>
            public bool aUnDescripteur;
            // Route du descripteur, calculée à la pose depuis son propre paquet.
            public string routeDuDescripteur;

            // Le nom suit la langue, avec repli sur l'autre langue puis sur le slug.
            public string Nom(string langue)
            {
                // Example: "FR-ca" trims and lowercases to "fr-ca", so French is used, while null
                // or "en" selects English. With langue "en", an empty nomEn and nomFr "Chapeau",
                // the result is "Chapeau".
                bool fr = !string.IsNullOrEmpty(langue) && langue.Trim().ToLowerInvariant().StartsWith("fr", StringComparison.Ordinal);
                string nom = fr ? nomFr : nomEn;
                if (string.IsNullOrEmpty(nom)) nom = fr ? nomEn : nomFr;
                if (!string.IsNullOrEmpty(nom)) return nom;
                return slug ?? id ?? string.Empty;
            }
        }

        public static int Version
        {
            // Reading the counter also applies a session change, which both wipes the state and
            // bumps the counter.
            get { Suivre(); return version; }
        }
        private static int version;

        public static IList<Piece> Toutes
        {
            get
            {
                Suivre();
                // Returns the internal list itself, not a copy, so it reflects later Poser and
                // Vider calls.
                return pieces;
            }
        }

        public static bool TryTrouver(string id, out Piece piece)
        {
            Suivre();
            piece = null;
            if (string.IsNullOrEmpty(id)) return false;
            // Linear search that returns the first match. Poser keeps ids unique, so there is at
            // most one match.
            for (int i = 0; i < pieces.Count; i++)
            {
                if (string.Equals(pieces[i].id, id, StringComparison.Ordinal))
                {
                    piece = pieces[i];
                    return true;
                }
            }
            return false;
        }

        // Reçoit la liste des pièces déjà lue par l'appelant.
        public static void Poser(IList<Piece> lues)
        {
            Suivre();
            // Replaces the list rather than merging into it, so pieces absent from `lues`
            // disappear.
            pieces.Clear();
            if (lues != null)
            {
                for (int i = 0; i < lues.Count; i++)
                {
                    Piece piece = lues[i];
                    // Skips null entries and ids that UI2CreationsServies.IdentifiantRecevable
                    // rejects. An empty result from EmplacementConnu marks a slot as unknown.
                    if (piece == null || !UI2CreationsServies.IdentifiantRecevable(piece.id)) continue;
                    // Un emplacement que le client ne connaît pas reste écarté.
                    if (UI2Cosmetiques.EmplacementConnu(piece.emplacement).Length == 0) continue;
                    // The first occurrence wins. Example: [A, B, A2], where A2 has A's id, becomes
                    // [A, B]. The check is quadratic in the list size.
                    bool doublon = false;
                    for (int d = 0; d < pieces.Count && !doublon; d++)
                        doublon = string.Equals(pieces[d].id, piece.id, StringComparison.Ordinal);
                    if (doublon) continue;
                    pieces.Add(piece);
                }
            }
            // Bumped even when nothing was kept.
            version++;
        }

        // Pièces livrées par la galerie, avec leur emplacement. L'appelant
        // transmet, comme pour Poser ci-dessus.
        public static void PoserLesPiecesDeGalerie(IList<KeyValuePair<UI2ContenuDescripteur, string>> lues)
        {
            Suivre();
            // The table is replaced, but inscritesParLaGalerie only grows until Vider clears it.
            piecesDeGalerie.Clear();
            if (lues != null)
            {
                for (int i = 0; i < lues.Count; i++)
                {
                    UI2ContenuDescripteur descripteur = lues[i].Key;
                    string emplacement = UI2Cosmetiques.EmplacementConnu(lues[i].Value);
                    // An entry is kept only if its id starts with "cos_", it has a package hash,
                    // and its slot normalizes to a known one. A later entry with the same id
                    // overwrites the earlier one, so the last entry wins here, unlike in Poser.
                    if (string.IsNullOrEmpty(descripteur.id) || !descripteur.id.StartsWith("cos_", StringComparison.Ordinal)) continue;
                    if (string.IsNullOrEmpty(descripteur.packageSha256)) continue;
                    if (emplacement.Length == 0) continue;

                    piecesDeGalerie[descripteur.id] = new KeyValuePair<UI2ContenuDescripteur, string>(descripteur, emplacement);
                    inscritesParLaGalerie.Add(descripteur.id);
                }
            }
            version++;
        }

        public static bool EstUnePieceDeGalerie(string id)
        {
            // Neither calls Suivre nor checks whether the gallery door is open.
            // PieceDeGalerieAffichee adds the door check.
            return !string.IsNullOrEmpty(id) && piecesDeGalerie.ContainsKey(id);
        }

        // Positivement inscrite par la galerie depuis le début de la session.
        public static bool InscriteParLaGalerie(string id)
        {
            Suivre();
            return !string.IsNullOrEmpty(id) && inscritesParLaGalerie.Contains(id);
        }

        // Une galerie ouverte pose une porte; les hôtes détruits sont
        // retirés au moment de compter.
        public static void OuvrirLaPorteDeGalerie(UnityEngine.Behaviour hote)
        {
            // A null host or one already registered is ignored. The counter is bumped only on a
            // real addition.
            if (hote == null || hotesDeGalerie.Contains(hote)) return;
            hotesDeGalerie.Add(hote);
            version++;
        }

        public static bool PorteDeGalerieOuverte
        {
            get
            {
                // Walks backwards so that RemoveAt does not skip entries. It returns at the first
                // active host, so destroyed hosts at lower indexes stay until a later call reaches
                // them.
                for (int i = hotesDeGalerie.Count - 1; i >= 0; i--)
                {
                    UnityEngine.Behaviour hote = hotesDeGalerie[i];
                    if (hote == null) hotesDeGalerie.RemoveAt(i);
                    else if (hote.isActiveAndEnabled) return true;
                }
                return false;
            }
        }

        private static bool PieceDeGalerieAffichee(string id)
        {
            return EstUnePieceDeGalerie(id) && PorteDeGalerieOuverte;
        }

        // Descripteur d'une pièce, transcrit depuis la ligne des pièces
        // servies. Une route de dérivé annoncée qui ne correspond pas à
        // celle calculée depuis le paquet fait retomber sur le portrait.
        public static void PoserLeDescripteur(
            Piece piece,
            int version,
            string sha256,
            long octets,
            string urlDuPaquet,
            string urlDuDerive,
            string emplacement,
            string urlDuPortrait)
        {
            if (piece == null) return;
            // The reset comes first, so every early return below leaves the piece without a
            // descriptor.
            piece.aUnDescripteur = false;
            piece.descripteur = default(UI2ContenuDescripteur);
            piece.routeDuDescripteur = CreationDerivativeDescripteur.RouteDuDescripteur(
                "cosmetic",
                piece.id,
                urlDuPaquet) ?? string.Empty;
            // An empty announced address is accepted. A non-empty one must equal the route
            // computed from the package URL exactly, compared ordinally after trimming.
            string routeAnnoncee = (urlDuDerive ?? string.Empty).Trim();
            if (routeAnnoncee.Length > 0 &&
                !string.Equals(routeAnnoncee, piece.routeDuDescripteur, StringComparison.Ordinal))
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " descripteur id=" + piece.id
                    + " raison=adresse-du-derive-hors-contrat consequence=portrait");
                return;
            }
            // A missing hash or an empty computed route leaves the piece without a descriptor and
            // logs nothing.
            if (string.IsNullOrEmpty(sha256) || piece.routeDuDescripteur.Length == 0) return;

            UI2CreationsServies.Creation verifiee;
            string raison;
            // `version` here is the parameter, meaning the package format version, which hides the
            // static counter. This method never bumps the registry counter.
            if (!UI2CreationsServies.TryLire(new UI2CreationsServies.Brute
                {
                    kind = "cosmetic",
                    id = piece.id,
                    slot = emplacement,
                    packageFormatVersion = version,
                    packageSha256 = sha256,
                    packageBytes = octets,
                    packageUrl = urlDuPaquet,
                    portraitUrl = urlDuPortrait,
                    origine = "studio",
                }, null, out verifiee, out raison))
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " descripteur id=" + piece.id + " raison=" + raison + " consequence=portrait");
                return;
            }

            piece.descripteur = verifiee.descripteur;
            piece.aUnDescripteur = true;
        }

        public static bool EstUnePieceDeStudio(string id)
        {
            // Checks run in this order: the "cos_" prefix, then a served studio piece, then a
            // local piece with a descriptor that is not retired, then a gallery piece behind an
            // open door.
            if (string.IsNullOrEmpty(id) || !id.StartsWith("cos_", StringComparison.Ordinal)) return false;
            if (UI2CreationsServies.EstUnePieceDeStudioServie(id)) return true;
            Piece piece;
            // La fiche servie doit annoncer un descripteur: un paquet sans
            // dossier ne se montre pas, même si l'id commence par `cos_`.
            if (TryTrouver(id, out piece) && piece.aUnDescripteur && !piece.retiree) return true;
            // Une galerie ouverte montre aussi ses propres pièces.
            return PieceDeGalerieAffichee(id);
        }

        public static bool DescripteurPublic(
            string id,
            out UI2ContenuDescripteur descripteur,
            out string emplacement)
        {
            descripteur = default(UI2ContenuDescripteur);
            emplacement = string.Empty;
            Piece piece;
            // The local studio piece takes precedence. The gallery entry is only a fallback while
            // the door is open.
            if (!TryTrouver(id, out piece) || !piece.aUnDescripteur || piece.retiree)
            {
                KeyValuePair<UI2ContenuDescripteur, string> galerie;
                if (!string.IsNullOrEmpty(id) && PorteDeGalerieOuverte &&
                    piecesDeGalerie.TryGetValue(id, out galerie))
                {
                    descripteur = galerie.Key;
                    emplacement = galerie.Value;
                    return true;
                }
                return false;
            }
            descripteur = piece.descripteur;
            emplacement = piece.emplacement ?? string.Empty;
            return true;
        }

        public static bool AffichageSuspendu
        {
            get { return CreationDerivativesTransport.SecondesDeSuspension(CleDeLAffichage()) > 0d; }
        }

        public static string CleDeLAffichage()
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            // The budget key depends on the current client's derivative account, or on an empty
            // account when there is no client.
            return CreationDerivativesTransport.CleDuBudget("affichage", client != null ? client.CompteDesDerives : string.Empty);
        }

        private static bool EnJeu
        {
            get { return Application.isPlaying || PortraitsEnJeuPourLesBancs; }
        }

        public static int PortraitsEnVol
        {
            get { return enVol.Count; }
        }

        public static int PortraitsEnFile
        {
            get { return fileDesPortraits.Count; }
        }

        public static Sprite PortraitConnu(string id)
        {
            Suivre();
            Sprite sprite;
            if (string.IsNullOrEmpty(id) || !portraits.TryGetValue(id, out sprite)) return null;
            return sprite;
        }

        public static Sprite Portrait(string id, Action<Sprite> fini)
        {
            bool abonne;
            return Portrait(id, fini, out abonne);
        }

        // Rend le portrait s'il est connu; sinon le met en file et, si un
        // rappel est donné, l'abonne à son arrivée.
        public static Sprite Portrait(string id, Action<Sprite> fini, out bool abonne)
        {
            abonne = false;
            Suivre();
            Sprite connu = PortraitConnu(id);
            // Returns early when the sprite is known, the id is empty, an attempt was already
            // made, or nothing is running. In the attempted case, null comes back and no callback
            // is registered.
            if (connu != null || string.IsNullOrEmpty(id) || tentes.Contains(id) || !EnJeu) return connu;
            // The enqueue step is skipped if the id is already queued or in flight, but the
            // callback below is still attached, so several callers share one download.
            if (!enVol.ContainsKey(id) && !fileDesPortraits.Contains(id))
            {
                // With no route, the id is marked as attempted and the callback is not registered.
                if (RouteDuPortrait(id).Length == 0)
                {
                    tentes.Add(id);
                    Debug.LogWarning("[BBBUI2] " + Tag + " portrait id=" + id + " raison=sans-portrait consequence=vignette-de-famille");
                    return null;
                }
                fileDesPortraits.Add(id);
            }
            // Callbacks later receive the sprite, or null if the attempt fails or the session is
            // wiped.
            if (fini != null)
            {
                List<Action<Sprite>> liste;
                if (!abonnes.TryGetValue(id, out liste))
                {
                    liste = new List<Action<Sprite>>(2);
                    abonnes[id] = liste;
                }
                liste.Add(fini);
                abonne = true;
            }
            ServirLesPortraits();
            return PortraitConnu(id);
        }

        // Lance au plus deux téléchargements à la fois. Pendant une
        // suspension du budget d'affichage, seules les pièces servies partent.
        internal static void ServirLesPortraits()
        {
            Suivre();
            if (fileDesPortraits.Count == 0) return;
            // The suspension is read once per pass, not once per id.
            bool suspendu = AffichageSuspendu;
            int i = 0;
            // Example: with queue [a, b, c], nothing in flight and no suspension, a and b launch
            // and c waits. If suspended and a is not a served piece, a is skipped and b and c
            // launch only if they are served.
            while (i < fileDesPortraits.Count && enVol.Count < 2)
            {
                string id = fileDesPortraits[i];
                if (suspendu && !UI2CreationsServies.EstUnePieceServie(id))
                {
                    i++;
                    continue;
                }
                // The id is removed before launching, so an exception does not leave it queued.
                // The catch marks it as attempted and gives its callbacks null.
                fileDesPortraits.RemoveAt(i);
                try
                {
                    Lancer(id);
                }
                catch (Exception e)
                {
                    tentes.Add(id);
                    Debug.LogWarning("[BBBUI2] " + Tag + " portrait id=" + id + " raison=depart-en-echec erreur=" + e.GetType().Name + " consequence=vignette-de-famille");
                    Notifier(id, null);
                }
            }
            // Ids left behind, because of the cap or a suspension, call UI2StudioPilote.Assurer.
            if (fileDesPortraits.Count > 0) UI2StudioPilote.Assurer();
        }

        private static void Lancer(string id)
        {
            string route = RouteDuPortrait(id);
            string cible = string.Empty;
            // Default reason for a failed resolution. The bench path overrides it, and
            // TryResoudreUneRouteDeLecture can overwrite it.
            string raison = route.Length == 0 ? "sans-portrait" : "client-absent";
            UI2BackendClient client = UI2BackendClient.Courant;
            bool resolue;
            if (CibleDuPortraitPourLesBancs != null)
            {
                // On the bench path, an empty route yields a null target, which counts as
                // unresolved.
                cible = route.Length > 0 ? CibleDuPortraitPourLesBancs(route) : null;
                resolue = !string.IsNullOrEmpty(cible);
                raison = "route-de-banc";
            }
            else
            {
                // The backend path resolves only when there is a route and a current client.
                resolue = route.Length > 0 && client != null && client.TryResoudreUneRouteDeLecture(route, out cible, out raison);
            }
            if (!resolue)
            {
                tentes.Add(id);
                Debug.LogWarning("[BBBUI2] " + Tag + " portrait id=" + id + " raison=" + raison + " consequence=vignette-de-famille");
                Notifier(id, null);
                return;
            }

            // Captures the batch number so that Terminer can discard answers that started before a
            // Vider.
            int tour = lot;
            UnityWebRequest requete = UnityWebRequestTexture.GetTexture(cible, true);
            // `client` cannot be null here, because resolving without a bench resolver required
            // it.
            if (CibleDuPortraitPourLesBancs == null) client.SignerUneLecture(requete);
            requete.timeout = 30;
            enVol[id] = requete;
            // The lambda captures this request and its batch, which Terminer uses to recognize its
            // own entry.
            requete.SendWebRequest().completed += operation => Terminer(id, requete, tour);
        }

        public static string RouteDuPortrait(string id)
        {
            Piece piece;
            if (TryTrouver(id, out piece) && !string.IsNullOrEmpty(piece.portrait)) return piece.portrait;
            UI2CreationsServies.Creation creation;
            if (!UI2CreationsServies.TryTrouver(id, out creation)) return string.Empty;
            return creation.descripteur.portraitUrl ?? string.Empty;
        }

        private static void Terminer(string id, UnityWebRequest requete, int tour)
        {
            UnityWebRequest enCours;
            // The entry is removed only if it is still this exact request. Vider may have cleared
            // it, and a later launch for the same id may have replaced it.
            if (enVol.TryGetValue(id, out enCours) && ReferenceEquals(enCours, requete)) enVol.Remove(id);
            // A stale answer is dropped. Vider already gave that batch's callbacks null.
            if (tour != lot)
            {
                requete.Dispose();
                return;
            }

            Sprite sprite = null;
            bool remettreEnFile = false;
            // A success with a null texture still marks the id as attempted, and the callbacks get
            // null.
            if (requete.result == UnityWebRequest.Result.Success)
            {
                tentes.Add(id);
                Texture2D texture = DownloadHandlerTexture.GetContent(requete);
                if (texture != null)
                {
                    sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                    sprite.name = "studio-" + id;
                    portraits[id] = sprite;
                    version++;
                }
            }
            else if (requete.responseCode == 429L && !UI2CreationsServies.EstUnePieceServie(id))
            {
                int attente;
                // Example: a Retry-After of "abc" or "0" gives 30 seconds, and "7200" is capped to
                // 3600. The HTTP-date form of the header does not parse as an integer, so it also
                // gives 30.
                if (!int.TryParse(requete.GetResponseHeader("Retry-After"), out attente) || attente < 1) attente = 30;
                attente = Math.Min(attente, 3600);
                CreationDerivativesTransport.SuspendreLeBudget(CleDeLAffichage(), attente);
                remettreEnFile = true;
                Debug.LogWarning("[BBBUI2] " + Tag + " portrait id=" + id + " statut=429 budget=affichage attente=" + attente.ToString()
                    + "s consequence=emplacement-neutre-puis-nouvel-essai-en-file");
            }
            else
            {
                tentes.Add(id);
                Debug.LogWarning("[BBBUI2] " + Tag + " portrait id=" + id + " statut=" + requete.responseCode.ToString()
                    + " consequence=vignette-de-famille (pas de nouvel essai avant la prochaine session)");
            }
            requete.Dispose();

            if (remettreEnFile)
            {
                if (!fileDesPortraits.Contains(id)) fileDesPortraits.Add(id);
            }
            else
            {
                Notifier(id, sprite);
            }
            // The finished request freed a slot, so the queue gets another pass.
            ServirLesPortraits();
        }

        private static void Notifier(string id, Sprite sprite)
        {
            List<Action<Sprite>> liste;
            // The list is removed before the calls, so a callback that asks for the same portrait
            // again starts a fresh list. An exception in one callback is logged and does not stop
            // the others.
            if (!abonnes.TryGetValue(id, out liste)) return;
            abonnes.Remove(id);
            for (int i = 0; i < liste.Count; i++)
            {
                try
                {
                    liste[i](sprite);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[BBBUI2] " + Tag + " rappel=echec erreur=" + e.GetType().Name);
                }
            }
        }

        public static void PoserUnPortraitPourLesBancs(string id, Sprite sprite)
        {
            Suivre();
            if (string.IsNullOrEmpty(id)) return;
            // Marking the id as attempted stops Portrait from ever downloading it. A null sprite
            // removes any cached one.
            tentes.Add(id);
            if (sprite != null) portraits[id] = sprite;
            else portraits.Remove(id);
            version++;
        }

        public static void OublierPourLesBancs()
        {
            Vider();
            version++;
        }

        private static void Vider()
        {
            // Does not clear hotesDeGalerie and does not bump the counter, which is left to the
            // callers.
            piecesDeGalerie.Clear();
            inscritesParLaGalerie.Clear();
            // Incremented before the aborts, so any completion they trigger sees a stale batch in
            // Terminer.
            lot++;

            // The values are copied and the table cleared before any abort runs.
            List<UnityWebRequest> requetes = new List<UnityWebRequest>(enVol.Values);
            enVol.Clear();
            foreach (UnityWebRequest requete in requetes)
            {
                if (requete != null) requete.Abort();
            }
            fileDesPortraits.Clear();

            // Callbacks are collected now but only called at the end, with null, once every table
            // is cleared.
            List<Action<Sprite>> rappels = null;
            foreach (List<Action<Sprite>> liste in abonnes.Values)
            {
                if (rappels == null) rappels = new List<Action<Sprite>>();
                rappels.AddRange(liste);
            }
            abonnes.Clear();

            foreach (Sprite sprite in portraits.Values)
            {
                // Only sprites named with the "studio-" prefix, which Terminer creates, are
                // destroyed with their textures.
                if (sprite != null && sprite.name.StartsWith("studio-", StringComparison.Ordinal))
                {
                    Texture2D texture = sprite.texture;
                    Detruire(sprite);
                    Detruire(texture);
                }
            }
            portraits.Clear();
            tentes.Clear();
            pieces.Clear();

            if (rappels != null)
            {
                for (int i = 0; i < rappels.Count; i++)
                {
                    try
                    {
                        rappels[i](null);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[BBBUI2] " + Tag + " rappel=echec erreur=" + e.GetType().Name);
                    }
                }
            }
        }

        private static void Detruire(UnityEngine.Object objet)
        {
            if (objet == null) return;
            // Object.Destroy cannot be used outside play mode, so edit mode uses DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(objet);
            else UnityEngine.Object.DestroyImmediate(objet);
        }

        private static void Suivre()
        {
            int courante = UI2Stubs.GenerationDeSession;
            // On a new session generation, all session state is wiped once and the counter is
            // bumped.
            if (courante == generation) return;
            generation = courante;
            Vider();
            version++;
        }
    }
}
