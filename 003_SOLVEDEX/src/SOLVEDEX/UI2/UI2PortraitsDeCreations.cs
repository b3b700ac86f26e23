/*
 * Keeps one sprite per creation id for the current session, downloading it at most once. Charger
 * asks AChargerPour whether a download is needed, resolves the descriptor's portrait URL through
 * the current backend client, signs and sends a texture request, and Terminer turns the response
 * into a sprite. Three collections share state: cache holds sprites, tentes records every id
 * already attempted (including failures), and enVol holds requests still running. Connu,
 * AChargerPour and PoserPourLesBancs call Suivre first, which empties everything through Vider
 * whenever the session generation from UI2Stubs changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.UI2
{
    // Le portrait d'une création : téléchargé une fois depuis l'URL de son descripteur, mis en cache par session,
    // réutilisé par tous les bancs de l'interface et jamais téléchargé deux fois pour rien.
    public static class UI2PortraitsDeCreations
    {
        public const string Tag = "UI2_PORTRAIT_CREATION";

        private static readonly Dictionary<string, Sprite> cache =
            new Dictionary<string, Sprite>(StringComparer.Ordinal);
        private static readonly HashSet<string> tentes =
            new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, UnityWebRequest> enVol =
            new Dictionary<string, UnityWebRequest>(StringComparer.Ordinal);
        /// <summary>
        /// Starting at -1 makes the first Suivre run Vider unless the session generation is itself
        /// -1.
        /// </summary>
        private static int generation = -1;

        public static Sprite Connu(string id)
        {
            Suivre();
            Sprite portrait;
            // Returns null for an empty or unknown id, and also for an id whose attempt failed,
            // since failures are only recorded in tentes.
            return string.IsNullOrEmpty(id) || !cache.TryGetValue(id, out portrait) ? null : portrait;
        }

        // Faut-il déclencher le téléchargement ? Non s'il y en a déjà un pour ce portrait en vol ou s'il a déjà abouti --
        // y compris À VIDE : un 404 permanent ne se redemande pas à chaque passage sur la carte -- ;
        // pas non plus sans portrait déclaré.
        public static bool AChargerPour(string id)
        {
            Suivre();
            UI2CreationsServies.Creation creation;
            return !string.IsNullOrEmpty(id)
                && !tentes.Contains(id)
                && !enVol.ContainsKey(id)
                && UI2CreationsServies.TryTrouver(id, out creation)
                && creation.AUnPortrait;
        }

        // Un téléchargement part déjà pour ce portrait : le rappel arrive seul.
        public static bool EnVol(string id)
        {
            return !string.IsNullOrEmpty(id) && enVol.ContainsKey(id);
        }

        public static void Charger(string id, Action<Sprite> fini)
        {
            // If a request for this id is already running, this caller gets the cached value at
            // once (usually null) and is not notified when that request finishes.
            if (!AChargerPour(id))
            {
                if (fini != null) fini(Connu(id));
                return;
            }

            UI2CreationsServies.Creation creation;
            // AChargerPour has just confirmed this lookup succeeds, so creation is filled.
            UI2CreationsServies.TryTrouver(id, out creation);
            UI2BackendClient client = UI2BackendClient.Courant;
            // The default reason covers a missing client; a failed resolution overwrites it.
            string urlResolue = string.Empty; string raison = "client-absent";
            if (client == null
                || !client.TryResoudreUneRouteDeLecture(creation.descripteur.portraitUrl, out urlResolue, out raison))
            {
                // A resolution failure counts as an attempt, so the id is not retried until Vider
                // clears tentes.
                tentes.Add(id);
                Debug.LogWarning("[BBBUI2] " + Tag + " id=" + id + " url=" + UI2Loadout.MasquerUneUrl(creation.descripteur.portraitUrl) + " raison=" + raison + " consequence=carte-sans-portrait");
                if (fini != null) fini(null);
                return;
            }

            // Captures the generation so Terminer can tell whether a Vider ran while the request
            // was in progress.
            int tour = generation;
            UnityWebRequest requete = UnityWebRequestTexture.GetTexture(urlResolue, true);
            client.SignerUneLecture(requete);
            requete.timeout = 30;
            // Registered before sending so EnVol and AChargerPour see the request immediately.
            enVol[id] = requete;
            requete.SendWebRequest().completed += (op) => Terminer(id, requete, tour, fini);
        }

        private static void Terminer(string id, UnityWebRequest requete, int tour, Action<Sprite> fini)
        {
            // Removes the entry only if it still points to this request; after a Vider, a newer
            // request for the same id may own the slot.
            if (enVol.TryGetValue(id, out UnityWebRequest actuelle) && actuelle == requete)
                enVol.Remove(id);
            // A stale result is dropped without touching tentes or cache, and fini is never
            // called.
            if (tour != generation)
            {
                requete.Dispose();
                return;
            }

            // Marked as attempted on success and failure alike.
            tentes.Add(id);
            Sprite portrait = null;
            if (requete.result == UnityWebRequest.Result.Success)
            {
                Texture2D texture = DownloadHandlerTexture.GetContent(requete);
                // A successful response with a null texture leaves portrait null and caches
                // nothing.
                if (texture != null)
                {
                    portrait = Sprite.Create(texture,
                        new Rect(0, 0, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f));
                    // Vider recognises the sprites it must destroy by this prefix.
                    portrait.name = "portrait-" + id;
                    cache[id] = portrait;
                }
            }
            else
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " id=" + id + " statut=" + requete.responseCode
                    + " resultat=" + requete.result
                    + " consequence=carte-sans-portrait (pas de nouvel essai avant la prochaine session)");
            }

            requete.Dispose();
            if (fini != null) fini(portrait);
        }

        // Un portrait chargé pour quelque chose d'autre n'attend pas son téléchargement.
        public static void PoserPourLesBancs(string id, Sprite sprite)
        {
            Suivre();
            if (string.IsNullOrEmpty(id)) return;
            // Marking as attempted stops a later Charger from downloading over this sprite; a null
            // sprite removes any cached one.
            tentes.Add(id);
            if (sprite != null) cache[id] = sprite;
            else cache.Remove(id);
        }

        // Seules les images téléchargées ici sont détruites ; celles posées par les bancs ne le sont jamais.
        public static void Vider()
        {
            // Updating the generation first makes callbacks from the aborted requests see a
            // mismatch and discard their results.
            generation = UI2Stubs.GenerationDeSession;
            List<UnityWebRequest> enVolVus = new List<UnityWebRequest>(enVol.Values);
            enVol.Clear();
            foreach (UnityWebRequest v in enVolVus)
                if (v != null) v.Abort();
            foreach (Sprite sprite in cache.Values)
            {
                if (sprite != null && sprite.name.StartsWith("portrait-", StringComparison.Ordinal))
                {
                    // The texture is read before the sprite is destroyed.
                    Texture2D texture = sprite.texture;
                    Detruire(sprite);
                    Detruire(texture);
                }
            }
            cache.Clear();
            tentes.Clear();
        }

        private static void Detruire(UnityEngine.Object objet)
        {
            if (objet == null) return;
            // Outside play mode Unity does not allow deferred Destroy, so DestroyImmediate is
            // used.
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(objet);
            else
                UnityEngine.Object.DestroyImmediate(objet);
        }

        private static void Suivre()
        {
            if (generation != UI2Stubs.GenerationDeSession) Vider();
        }
    }
}
