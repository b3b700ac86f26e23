/*
 * Mounts a creation's garde-du-bord table onto a runtime character template and keeps a count, per
 * character id, of the templates currently carrying it. MonterQuandElleArrive marks the character
 * first. It then mounts at once if the table's task is absent or finished; otherwise it schedules
 * the mount as a continuation on the caller's synchronization context. Monter registers the table
 * under the source key "creation:<id>", increments the count, replays hat poses on matching
 * wearers and chains Rendre onto the template's release callback. Rendre decrements the count, and
 * only the last release passes a null table and replays the hats again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Debug = UnityEngine.Debug;
using GameObject = UnityEngine.GameObject;
using Object = UnityEngine.Object;
using Resources = UnityEngine.Resources;

namespace SOLVEDEX.CreationDerivatives
{
    /// <summary>Transfert local d'une table à garde du bord vers un personnage du jeu.</summary>
    public static class CreationGardeDuBordDuClient
    {
        public static string Source(string characterId) => "creation:" + characterId;
        /// <summary>
        /// Count of templates carrying each id's table, compared ordinally. The entry is removed
        /// when the count would drop to zero: with two mounts the count reads 2, the first release
        /// leaves 1, and the second removes the entry.
        /// </summary>
        private static readonly Dictionary<string, int> montes =
            new Dictionary<string, int>(StringComparer.Ordinal);

        public static void MonterQuandElleArrive(
            Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit gabarit,
            CreationDerivativesChargeur.Acquis a)
        {
            if (gabarit == null || a == null || a.Descripteur == null) return;
            string id = a.Descripteur.Id;
            if (gabarit.Character != null)
                Refonte.Hermes.HermesCorpsDeSiegeMarqueur.Poser(
                    gabarit.Character.gameObject, id, gabarit.Character);
            // A task that is null or already completed, including one that faulted or was
            // cancelled, leads to an immediate Monter with whatever a.GardeDuBord holds. Monter
            // returns false if that table is null.
            if (a.GardeDuBordEnVol == null || a.GardeDuBordEnVol.IsCompleted)
            {
                Monter(gabarit, id, a.GardeDuBord);
                return;
            }
            TaskScheduler jeu;
            // FromCurrentSynchronizationContext throws InvalidOperationException when the calling
            // thread has no synchronization context. In that case no continuation is registered
            // and the pending table is never mounted for this template.
            try { jeu = TaskScheduler.FromCurrentSynchronizationContext(); }
            catch (InvalidOperationException) { return; }
            a.GardeDuBordEnVol.ContinueWith(_ =>
            {
                // The template may have been released, or its character lost, before the task
                // finishes, so Ok and Character are checked again on the captured scheduler.
                if (gabarit.Ok && gabarit.Character != null) Monter(gabarit, id, a.GardeDuBord);
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.None, jeu);
        }

        /// <summary>Fait porter <paramref name="table"/> au corps d'un PNJ de la Refonte.</summary>
        public static bool Monter(
            Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit gabarit,
            string characterId,
            CosmeticGardeDuBord.Table table)
        {
            if (gabarit == null || gabarit.Character == null
                || string.IsNullOrEmpty(characterId) || table == null) return false;
            // Tout gabarit touché se reconnaît.
            Refonte.Hermes.HermesCorpsDeSiegeMarqueur.Poser(
                gabarit.Character.gameObject, characterId, gabarit.Character);
            bool b;
            try
            {
                b = CosmeticGardeDuBord.MonterUneTable(Source(characterId), table);
            }
            catch (Exception e)
            {
                Debug.LogWarning(
                    $"[BBBUI2] CREATION_GARDE_DU_BORD id={characterId} etat=refusee raison={e.GetType().Name} consequence=chapeau-d-aujourd-hui");
                return false;
            }
            if (!b) return false;
            // For an unknown id TryGetValue leaves n at 0, so the first successful mount stores 1.
            montes.TryGetValue(characterId, out int n);
            montes[characterId] = n + 1;
            int rattrapes = ReposerLesChapeaux(characterId);
            // Rendu confié à la libération du gabarit.
            var avant = gabarit.ALaLiberation;
            // Wrapping the existing callback keeps earlier release handlers running first. Each
            // successful Monter adds exactly one Rendre, which matches its one increment.
            gabarit.ALaLiberation = () =>
            {
                avant?.Invoke();
                Rendre(characterId);
            };
            Debug.Log($"[BBBUI2] CREATION_GARDE_DU_BORD id={characterId} etat=montee gabarits={n + 1} chapeaux_reposes={rattrapes}");
            return true;
        }

        private static void Rendre(string characterId)
        {
            if (!montes.TryGetValue(characterId, out int n)) return;
            // While other templates still carry the table, only the count drops; the table and the
            // hats are left alone.
            if (n > 1) { montes[characterId] = n - 1; return; }
            montes.Remove(characterId);
            // Only the last release reaches this point, calling MonterUneTable with a null table
            // under the same source key and then replaying the hat poses.
            CosmeticGardeDuBord.MonterUneTable(Source(characterId), null);
            ReposerLesChapeaux(characterId);
        }

        /// <summary>
        /// Rejoue la pose du chapeau sur chaque porteur de cette création.
        /// Retourne le nombre de rattrapages.
        /// </summary>
        public static int ReposerLesChapeaux(string characterId)
        {
            // When no key exists for this id, no scan is done and 0 is returned.
            string source = CosmeticGardeDuBord.CleDUneCreation(characterId);
            if (source == null) return 0;
            int rattrapes = 0;
            // Incluses : les ancres des porteurs inactifs aussi.
            var toutes = Resources.FindObjectsOfTypeAll<CosmeticAnchors>();
            for (int i = 0; i < toutes.Length; i++)
            {
                var ancres = toutes[i];
                if (ancres == null || !ancres.gameObject.scene.IsValid()) continue;
                if (CosmeticGardeDuBord.CleDuPorteur(ancres, out GameObject porteur) != source) continue; // pas ce perso-là
                try
                {
                    var attach = porteur.GetComponentInChildren<CosmeticAttach>(true);
                    string slug = attach != null ? attach.SlugPose("hat") : string.Empty;
                    if (!string.IsNullOrEmpty(slug))
                    {
                        // One wearer can add up to two to the total, one for the replayed equip
                        // and one if the Character reports a repose. Three such wearers give 6.
                        attach.EquipSlug(ancres, slug); // événement rejoué
                        rattrapes++;
                    }
                    var character = porteur.GetComponentInChildren<Character>(true);
                    if (character != null && character.ReposerLeChapeauPourLaGarde()) rattrapes++;
                }
                catch (Exception e)
                {
                    // A failure on one wearer is logged and the loop goes on with the rest.
                    Debug.LogWarning($"[BBBUI2] CREATION_GARDE_DU_BORD id={characterId} etat=repose-impossible raison={e.GetType().Name}");
                }
            }
            return rattrapes;
        }

        /// <summary>
        /// Returns 0 for an id that has no mounted template.
        /// </summary>
        public static int Gabarits(string characterId)
            => montes.TryGetValue(characterId, out int n) ? n : 0;
    }
}
