/*
 * Loads character thumbnails from local packages in the background, at most two at once, keyed by
 * id and sha. Demander filters and deduplicates a request, then Charger waits for a slot, resolves
 * the cached package path off the main thread while holding a read lease, and loads a portrait
 * reduced to 256 px. After each await, Charger checks generation, session and the ready sha again
 * before handing the portrait to UI2PersonnagesRuntime and raising Prete. Failed keys stay in
 * refusees until PlaceLiberee or ResetForTests clears them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Refonte.Hermes;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Miniatures des personnages lues depuis leurs paquets locaux, réduites à 256 px, deux à la fois.</summary>
    public static class UI2VignettesLocales
    {
        /// <summary>
        /// Keys currently loading; a failed Add in Demander is what rejects a duplicate request.
        /// </summary>
        private static readonly HashSet<string> enVol = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys whose load failed, skipped by Demander so they are not retried until cleared.
        /// </summary>
        private static readonly HashSet<string> refusees = new HashSet<string>(StringComparer.Ordinal);
        private static int generation;
        private static SemaphoreSlim places = new SemaphoreSlim(2, 2);
        private static CancellationTokenSource annulation = new CancellationTokenSource();

        /// <summary>Annonce la miniature acceptée par son personnage.</summary>
        public static event Action<string> Prete;

        public static void Demander(string id, string dossier, string sha)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(dossier)
                || UI2PortraitsRendus.PartieEnCours)
            {
                return;
            }
            // The sha is part of the key, so a new sha for the same id ("a:1" then "a:2") gets its
            // own attempt even if "a:1" was refused.
            string cle = id + ":" + sha;
            if (refusees.Contains(cle) || !enVol.Add(cle))
            {
                return;
            }
            // The load is not awaited. It captures the root, the generation, the session, the
            // semaphore and the token now, so a later reset leaves this load on its old values.
            _ = Charger(id, UI2PaquetsDePersonnage.Racine, sha, cle, generation,
                UI2Stubs.GenerationDeSession, places, annulation.Token);
        }

        private static async Task Charger(
            string id, string racine, string sha, string cle,
            int tour, int session, SemaphoreSlim sesPlaces, CancellationToken token)
        {
            bool prise = false;
            IDisposable bail = null;
            HermesImagesEnFond.PortraitReduit portrait = null;
            try
            {
                await sesPlaces.WaitAsync(token);
                // Set only after the wait succeeds, so a cancelled wait never releases a slot it
                // did not take.
                prise = true;
                var resultat = await Task.Run<(string chemin, IDisposable bail)>(() =>
                {
                    string chemin = UI2PaquetsDePersonnage.ResoudreLeCacheSurLaRacine(racine, sha);
                    return (chemin, string.IsNullOrEmpty(chemin)
                        ? null : UI2CachePaquetsBorne.RetenirLecture(chemin));
                }, token);
                bail = resultat.bail;
                // A stale load (reset, session change, cancellation, or a sha no longer ready)
                // ends silently and is not marked refused.
                if (tour != generation || session != UI2Stubs.GenerationDeSession
                    || token.IsCancellationRequested
                    || !string.Equals(UI2PaquetsDePersonnage.ShaPret(id), sha, StringComparison.Ordinal))
                {
                    return;
                }
                if (string.IsNullOrEmpty(resultat.chemin))
                {
                    // A missing cache path is reported on the package side rather than added to
                    // refusees.
                    UI2PaquetsDePersonnage.NoterUneLectureRefusee(id, sha);
                    return;
                }
                portrait = await HermesImagesEnFond.ChargerPortraitReduit(
                    resultat.chemin, 256, token);
                if (tour != generation || session != UI2Stubs.GenerationDeSession
                    || token.IsCancellationRequested)
                {
                    return;
                }
                if (!string.Equals(UI2PaquetsDePersonnage.ShaPret(id), sha, StringComparison.Ordinal))
                {
                    return;
                }
                if (portrait == null)
                {
                    refusees.Add(cle);
                    return;
                }
                if (UI2PersonnagesRuntime.PortraitDePaquetEnCache(id))
                {
                    Prete?.Invoke(id);
                    return;
                }
                if (UI2PersonnagesRuntime.AccueillirUneVignette(id, portrait) == null)
                {
                    refusees.Add(cle);
                    return;
                }
                // The texture now belongs to the runtime; clearing it stops the finally block from
                // destroying it.
                portrait.texture = null;
                Prete?.Invoke(id);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception indisponibilite)
            {
                // Only a load from the current generation records a refusal, so errors from stale
                // loads do not leak into the new state.
                if (tour == generation)
                {
                    refusees.Add(cle);
                    Debug.LogWarning("UI2_VIGNETTE_LOCALE_REFUSEE creature=" + id
                        + " raison=" + indisponibilite.GetType().Name);
                }
            }
            finally
            {
                bail?.Dispose();
                if (portrait != null)
                {
                    HermesRuntimeCosmeticAssembly.DestroyObject(portrait.texture);
                }
                if (prise)
                {
                    sesPlaces.Release();
                }
                // After a reset, enVol may hold a newer load of the same key, which a stale load
                // must not remove.
                if (tour == generation)
                {
                    enVol.Remove(cle);
                }
            }
        }

        public static void PlaceLiberee()
        {
            refusees.Clear();
        }

        public static void ResetForTests()
        {
            generation++;
            annulation.Cancel();
            annulation.Dispose();
            annulation = new CancellationTokenSource();
            // A fresh semaphore keeps stale loads, which still release the old one, from raising
            // the new slot count.
            places = new SemaphoreSlim(2, 2);
            enVol.Clear();
            refusees.Clear();
        }
    }
}
