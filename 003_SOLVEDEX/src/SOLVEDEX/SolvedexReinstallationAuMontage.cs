using SOLVEDEX.UI2;
using Refonte.Hermes;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SOLVEDEX
{
    // CONTENU_MONTE_EN_SESSION : quand un contenu est monté pendant la
    // session, tout est redonné sans relancer la partie :
    //   - cosmétique : l'aspect du Gardien est re-résolu depuis le montage ;
    //   - Hermès : le cast est réinstallé dans la scène de jeu ;
    //   - accueil UI2 : le catalogue est oublié, ses cartes AJOUTÉES au
    //     village.
    // Le montage (ContentUpdateService.Change) est l'appel extérieur routé ici.
    public static class SolvedexReinstallationAuMontage
    {
        public const string Tag = "CONTENU_MONTE_EN_SESSION";

        const string NomDeGameScene = "GameScene";

        static bool s_monteVu;
        static int s_reinstallations;

        public static int Reinstallations => s_reinstallations;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Abonner()
        {
            // Removing the handler before adding it keeps it from being subscribed twice if this
            // runs more than once.
            ContentUpdateService.Change -= SurLeChangement;
            ContentUpdateService.Change += SurLeChangement;
            // Un montage déjà en place au démarrage n'est pas à rejouer.
            s_monteVu = ContentUpdateService.ContenuMonte;
        }

        public static void SurLeChangement(EtatDeLaPreparation etat)
        {
            bool leMonte = ContentUpdateService.ContenuMonte;
            // Only a false-to-true change of ContenuMonte triggers a reinstall. An unmount resets
            // s_monteVu, so a later mount is replayed.
            bool nouveauMontage = leMonte && !s_monteVu;
            s_monteVu = leMonte;
            if (nouveauMontage)
                Reinstaller("montage-en-session");
        }

        // Cast : HermesCastRuntime.ReinstallerApresMontage. Cosmétique et
        // accueil en plus.
        public static string Reinstaller(string raison)
        {
            // L'aspect est re-résolu avant le cast.
            CosmeticGardeDuBord.RechargerApresMontage();
            var scene = SceneManager.GetSceneByName(NomDeGameScene);
            // With no loaded GameScene this returns null and skips the cast and the catalog, but
            // the cosmetic reload above has already run.
            if (!scene.IsValid() || !scene.isLoaded)
                return null;
            string cast;
            try
            {
                cast = HermesCastRuntime.ReinstallerApresMontage(scene);
            }
            catch (System.Exception e)
            {
                // A failed cast does not stop the catalog step. The log and the returned text
                // carry the exception type.
                cast = $"erreur-{e.GetType().Name}";
                Debug.LogError($"[SolvedexContentUpdates] {Tag} cast : {e}");
            }
            // Catalogue : oublié pour que ses cartes soient réinstallées.
            UI2CreatureCatalog.OublierLeCatalogue();
            var level = Singleton<LevelManager>.InstanceExists
                ? Singleton<LevelManager>.Instance
                : Object.FindFirstObjectByType<LevelManager>(FindObjectsInactive.Include);
            // -1 means no LevelManager was found, not even an inactive one.
            int cartes = level != null ? level.InstallerLesCartesDuCatalogue() : -1;
            // This count goes up even when the cast failed or no cards were added.
            s_reinstallations++;
            string etat = $"[SolvedexContentUpdates] {Tag} raison={raison} cast={cast} "
                          + $"cartesAjoutees={cartes} accueilUI2=oublie";
            Debug.Log(etat);
            return etat;
        }
    }
}
