using System.Collections.Generic;
using SOLVEDEX.MiseAJour;
using DG.Tweening;
using DG.Tweening.Core;
using UnityEngine;


namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Recuit les textes du cadre apres un zoom : quand l'echelle du shakeRoot change, le veilleur
    /// accroche un recuit a la fin des tweens qui animent cette echelle.
    /// </summary>
    public sealed class UI2VeilleurDeZoom : MonoBehaviour
    {
        public const string Tag = "UI2_VEILLEUR_ZOOM";

        private static UI2VeilleurDeZoom instance;

        /// <summary>Le nombre de tweens auxquels un recuit a ete accroche.</summary>
        public static int TweensAccroches { get; private set; }

        /// <summary>Installe le veilleur apres le chargement de la scene, s'il ne s'y trouve pas deja.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void Installer()
        {
            // Repeated calls keep a single watcher.
            if (instance != null) return;
            GameObject go = new GameObject("UI2VeilleurDeZoom");
            DontDestroyOnLoad(go);
            // The object stays hidden in the hierarchy and is never saved with a scene.
            go.hideFlags = HideFlags.HideAndDontSave;
            instance = go.AddComponent<UI2VeilleurDeZoom>();
        }

        /// <summary>Remet les compteurs a zero — les essais rejouent la scene.</summary>
        public static void ResetForTests()
        {
            TweensAccroches = 0;
            if (instance != null)
            {
                instance.accroches.Clear();
                instance.trouves.Clear();
                // One is the starting value, so the first scale other than one triggers a hook.
                instance.derniereEchelle = Vector3.one;
            }
        }

        /// <summary>Surveille l'echelle du shakeRoot et accroche le recuit a ses tweens d'echelle.</summary>
        private void LateUpdate()
        {
            // With no UIManager there is no shakeRoot to watch.
            if (!Singleton<UIManager>.InstanceExists) return;

            RectTransform racine = Singleton<UIManager>.Instance.shakeRoot;
            if (racine == null) return;

            Vector3 echelle = racine.localScale;
            // Unity compares vectors approximately, so tiny drifts in scale are ignored.
            if (echelle == derniereEchelle) return;
            derniereEchelle = echelle;

            // Un tween deja accroche recuira les textes a sa fin.
            if (UneAccrocheEstVivante()) return;

            Accrocher(racine, echelle);
        }

        private bool UneAccrocheEstVivante()
        {
            // The loop walks backwards so that RemoveAt does not skip the next entry.
            for (int i = accroches.Count - 1; i >= 0; i--)
            {
                Tween t = accroches[i];
                if (t == null || !t.IsActive() || t.IsComplete()) accroches.RemoveAt(i);
            }
            return accroches.Count > 0;
        }

        private void Accrocher(Transform racine, Vector3 echelle)
        {
            trouves.Clear();
            // Paused tweens are included, not only playing ones.
            DOTween.TweensByTarget(racine, false, trouves);
            for (int i = 0; i < trouves.Count; i++)
            {
                Tween t = trouves[i];
                // Other Vector3 tweens on the same target, such as position, fail the value check.
                if (t == null || !t.IsActive() || !EstUnTweenDEchelle(t, echelle)) continue;

                Chainer(t, Recuire);
                accroches.Add(t);
                TweensAccroches++;
            }
            trouves.Clear();
        }

        /// <summary>Accroche le recuit sans ecraser le <c>onComplete</c> que le tween porte deja.</summary>
        internal static void Chainer(Tween t, TweenCallback ajout)
        {
            if (t == null || ajout == null) return;
            TweenCallback precedent = t.onComplete;
            if (precedent == null)
            {
                t.onComplete = ajout;
                return;
            }
            // The existing callback runs first, then the re-render.
            t.onComplete = () => { precedent(); ajout(); };
        }

        /// <summary>
        /// Vrai si le tween est un tween de <c>Vector3</c> dont la valeur courante est l'echelle
        /// observee.
        /// </summary>
        internal static bool EstUnTweenDEchelle(Tween t, Vector3 echelle)
        {
            TweenerCore<Vector3, Vector3, DG.Tweening.Plugins.Options.VectorOptions> vecteur =
                t as TweenerCore<Vector3, Vector3, DG.Tweening.Plugins.Options.VectorOptions>;
            // Calls the tween's getter to read the value it currently drives.
            return vecteur != null && vecteur.getter != null && vecteur.getter() == echelle;
        }

        /// <summary>Le zoom est termine : les textes du sous-arbre du shakeRoot sont recuits.</summary>
        private void Recuire()
        {
            if (!Singleton<UIManager>.InstanceExists) return;

            RectTransform racine = Singleton<UIManager>.Instance.shakeRoot;
            if (racine == null) return;

            // La derniere echelle vue devient celle-ci : on n'accroche pas un second tween.
            derniereEchelle = racine.localScale;
            UI2ReposDeTexte.ReposerLeSousArbreExterieur(racine, "zoom:shakeRoot");
        }
        private readonly List<Tween> trouves = new List<Tween>(8);
        private readonly List<Tween> accroches = new List<Tween>(4);
        private Vector3 derniereEchelle = Vector3.one;
    }
}
