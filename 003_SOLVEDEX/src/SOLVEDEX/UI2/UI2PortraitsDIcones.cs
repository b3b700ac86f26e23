using System;
using System.Collections.Generic;
using SOLVEDEX.Recompenses;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.UI2
{
    // === Les portraits-icônes : le portrait d'un personnage généré comme icône de joueur ===========
    //
    // Le portrait vient d'abord du runtime des personnages ; sinon il est lu sur le backend de contenu,
    // par une route de lecture signée. Sans client ou sans session, l'icône de base tient.

    public static class UI2PortraitsDIcones
    {
        public const string Tag = "UI2_CARTE_PORTRAIT_CREATION";

        private static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        private static readonly HashSet<string> tentes = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, List<Action<Sprite>>> enVol = new Dictionary<string, List<Action<Sprite>>>(StringComparer.Ordinal);
        /// <summary>
        /// int.MinValue as the starting value makes the first Suivre reset state, unless the
        /// session generation happens to equal it.
        /// </summary>
        private static int generation = int.MinValue;

        /// <summary>Le portrait est déjà connu ici, soit de son bundle local, soit
        /// d'un sprite reçu avant l'affichage.</summary>
        public static Sprite Connu(string id)
        {
            Suivre();
            if (string.IsNullOrEmpty(id)) return null;
            // A null cached value is skipped, and the runtime portrait is tried instead.
            if (cache.TryGetValue(id, out Sprite deja) && deja != null) return deja;
            if (UI2PersonnagesRuntime.EstUnPersonnageGenere(id))
            {
                try
                {
                    Sprite local = UI2PersonnagesRuntime.Portrait(id);
                    if (local != null) return local;
                }
                catch (Exception) { /* le cache distant reste disponible */ }
            }
            return null;
        }

        /// <summary>Tente le portrait. Faux si la possession, la route ou la session se refusent tout de
        /// suite ; vrai s'il est en cours de transfert.</summary>
        public static bool Charger(string id, Action<Sprite> fini)
        {
            Suivre();
            // An id already tried in this session returns false without retrying, whether the
            // attempt succeeded or failed.
            if (string.IsNullOrEmpty(id) || !UI2PersonnagesRuntime.EstUnPersonnageGenere(id) || tentes.Contains(id)) return false;
            // Concurrent requests for the same id share one transfer and all receive its result.
            if (enVol.TryGetValue(id, out List<Action<Sprite>> attente))
            {
                if (fini != null) attente.Add(fini);
                return true;
            }

            var client = UI2BackendClient.Courant;
            string anonyme = UI2ContenuDescripteur.RouteDePortraitAttendue(UI2ContenuDescripteur.Sorte.Personnage, id);
            string url;
            string motif = "client-absent";
            if (client == null || !client.SessionVivante || !client.TryResoudreUneRouteDeLecture(anonyme, out url, out motif))
            {
                // Un refus est retenu : l'essai ne se répète pas avant la prochaine session.
                tentes.Add(id);
                Debug.Log("[BBBUI2] UI2_CARTE_PORTRAIT_CREATION id=" + id + " raison="
                    + (client == null ? "client-absent" : motif) + " consequence=icone-de-base");
                return false;
            }
            attente = new List<Action<Sprite>>();
            if (fini != null) attente.Add(fini);
            enVol[id] = attente;
            // The generation is captured at send time, so a response that arrives after a session
            // change can be recognised and dropped.
            int tour = generation;
            var requete = UnityWebRequestTexture.GetTexture(url, true);
            client.SignerUneLecture(requete);
            requete.timeout = 30;
            requete.SendWebRequest().completed += delegate { Terminer(id, requete, tour); };
            return true;
        }

        private static void Terminer(string id, UnityWebRequest requete, int tour)
        {
            // Une réponse d'une session précédente est abandonnée. It leaves enVol alone: the
            // session change already emptied it, and an entry there now is a newer request's.
            if (tour != generation) { requete.Dispose(); return; }
            enVol.TryGetValue(id, out List<Action<Sprite>> enAttente);
            enVol.Remove(id);

            // The id is marked tried even on failure, so a failed download is not repeated within
            // this session; only a success is cached.
            tentes.Add(id);
            Sprite sprite = null;
            if (requete.result == UnityWebRequest.Result.Success)
            {
                Texture2D tex = DownloadHandlerTexture.GetContent(requete);
                if (tex != null)
                {
                    // The sprite covers the whole texture, with its pivot at the centre.
                    sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    // The prefix is what lets Suivre tell the sprites created here from those
                    // posted by a bench.
                    sprite.name = "icone-portrait-" + id;
                    cache[id] = sprite;
                }
            }
            else
            {
                Debug.Log("[BBBUI2] UI2_CARTE_PORTRAIT_CREATION id=" + id + " statut="
                    + requete.responseCode + " consequence=icone-de-base");
            }
            requete.Dispose();
            if (enAttente == null) return;
            for (int i = 0; i < enAttente.Count; i++)
            {
                try { enAttente[i](sprite); }
                catch (Exception e) { Debug.LogWarning("[BBBUI2] UI2_CARTE_PORTRAIT_CREATION rappel=echec erreur=" + e.GetType().Name); }
            }
        }

        /// <summary>Pose un portrait reçu avec la fiche d'un banc ; Null retire un cache
        /// éventuellement obsolète.</summary>
        public static void PoserPourLesBancs(string id, Sprite sprite)
        {
            Suivre();
            if (string.IsNullOrEmpty(id)) return;
            // A bench post marks the id tried, so no download will later replace or refill it.
            tentes.Add(id);
            if (sprite != null) cache[id] = sprite;
            else cache.Remove(id);
        }

        /// <summary>Nouvelle session : les portraits reçus sont détruits, le cache, les essais et les
        /// transferts en cours sont oubliés.</summary>
        private static void Suivre()
        {
            int nouvelle = UI2Stubs.GenerationDeSession;
            if (nouvelle == generation) return;
            generation = nouvelle;
            foreach (Sprite sprite in cache.Values)
            {
                // Only sprites created by Terminer are destroyed, together with their texture;
                // sprites posted by a bench are just dropped from the cache.
                if (sprite != null && sprite.name.StartsWith("icone-portrait-", StringComparison.Ordinal))
                {
                    Texture2D texture = sprite.texture;
                    Detruire(sprite);
                    Detruire(texture);
                }
            }
            cache.Clear();
            tentes.Clear();
            enVol.Clear();
        }

        private static void Detruire(UnityEngine.Object objet)
        {
            if (objet == null) return;
            // Destroy is used only while playing; in the editor DestroyImmediate is required.
            if (Application.isPlaying) UnityEngine.Object.Destroy(objet);
            else UnityEngine.Object.DestroyImmediate(objet);
        }
    }
}
