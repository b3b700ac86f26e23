using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une piece du chrome est <b>tenue</b> pendant que le wrapper de l'ecran
    /// porteur se deplace ou change d'echelle.
    ///
    /// Le mecanisme corrige au LateUpdate la pose de la piece pour compenser
    /// le decalage et l'echelle du wrapper, de facon qu'elle reste a sa pose
    /// de repos :
    ///
    ///   contrePose       = (pose - (wrapper - wrapperNominal)) / s - pose
    ///   anchoredPosition = poseDeRepos + contrePose
    ///   localScale       = echelleNominale / s
    ///
    /// Relachee une fois que le wrapper est revenu a sa pose nominale pendant
    /// plusieurs images d'affilee.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2ChromeTenue : MonoBehaviour
    {
        /// <summary>Nombre d'images stables d'affilee avant de relacher.</summary>
        public const int ImagesStablesPourRelacher = 2;

        /// <summary>Nombre minimal d'images tenues avant de relacher.</summary>
        public const int ImagesMinimales = 3;

        private RectTransform rect;
        private RectTransform wrapper;
        private UI2MenuBase ecran;
        private CanvasGroup groupe;
        private CanvasGroup groupeDuWrapper;
        private Vector2 wrapperNominal;
        private Vector2 poseDeRepos;
        private Vector2 deltaApplique;
        private Vector3 echelleNominale = Vector3.one;
        private bool tenue;
        private bool pourLaSortie;
        private int images;
        private int imagesStables;
        private UI2MenuBase fantomeDessus;
        private UI2DevantLesVitrines devant;

        /// <summary>La piece est actuellement tenue.</summary>
        public bool EstTenue => tenue;

        /// <summary>Vrai quand la piece est tenue pour la sortie de l'ecran porteur.</summary>
        public bool PourLaSortie => tenue && pourLaSortie;

        /// <summary>
        /// Tient la piece. Rend le composant, ou <c>null</c> si la piece n'est
        /// pas un enfant direct du wrapper de l'ecran porteur.
        /// </summary>
        public static UI2ChromeTenue Tenir(
            RectTransform piece,
            RectTransform wrapperDeLEcran,
            Vector2 wrapperNominal,
            UI2MenuBase ecran,
            bool pourLaSortie)
        {
            // Only a direct child can be compensated, since the formula accounts for a single
            // parent transform.
            if (piece == null || wrapperDeLEcran == null || piece.parent != wrapperDeLEcran)
            {
                return null;
            }

            UI2ChromeTenue tenue = piece.GetComponent<UI2ChromeTenue>();
            if (tenue == null)
            {
                tenue = piece.gameObject.AddComponent<UI2ChromeTenue>();
            }

            tenue.Armer(piece, wrapperDeLEcran, wrapperNominal, ecran, pourLaSortie);
            return tenue;
        }

        private void Armer(
            RectTransform piece,
            RectTransform wrapperDeLEcran,
            Vector2 nominal,
            UI2MenuBase porteur,
            bool sortie)
        {
            // On a re-arm while already held, the rest pose, nominal scale and wrapper offset are
            // kept: reading them now would capture the counter pose as if it were the rest pose.
            if (!tenue)
            {
                rect = piece;
                wrapper = wrapperDeLEcran;
                devant = piece.GetComponent<UI2DevantLesVitrines>();
                UI2DevantLesVitrines.PoseDeBase(piece, out _, out Vector3 echelle);
                echelleNominale = echelle;
                poseDeRepos = UI2DevantLesVitrines.AncrageDeBase(piece, devant);
                deltaApplique = Vector2.zero;
                wrapperNominal = nominal;
            }

            ecran = porteur;
            pourLaSortie = sortie;
            tenue = true;
            images = 0;
            imagesStables = 0;

            // Re-read on every arm because the wrapper may have gained or lost its CanvasGroup
            // since the last hold.
            groupeDuWrapper = wrapper.GetComponent<CanvasGroup>();
            if (groupe == null)
            {
                groupe = GetComponent<CanvasGroup>();
                if (groupe == null)
                {
                    groupe = gameObject.AddComponent<CanvasGroup>();
                }
            }
            // The piece ignores parent groups so the wrapper's fade does not dim it; the cost is
            // that interactable and blocksRaycasts must be copied by hand from the wrapper.
            groupe.ignoreParentGroups = true;
            groupe.alpha = 1f;
            RecopierLesDroitsDuWrapper();

            UI2Menus.InvaliderRecouvrement();
        }

        /// <summary>La piece tenue est cachee sous un fantome.</summary>
        public bool EstMasquee => tenue && fantomeDessus != null;

        /// <summary>Cache la piece pendant que son fantome la montre.</summary>
        public void MasquerSous(UI2MenuBase fantome)
        {
            if (!tenue || fantome == null || groupe == null)
            {
                return;
            }

            fantomeDessus = fantome;
            groupe.alpha = 0f;

            UI2Menus.InvaliderRecouvrement();
        }

        /// <summary>Oublie le fantome et rend la piece visible si elle est tenue.</summary>
        public void Demasquer()
        {
            if (fantomeDessus == null)
            {
                return;
            }

            fantomeDessus = null;

            if (tenue && groupe != null)
            {
                groupe.alpha = 1f;
            }

            UI2Menus.InvaliderRecouvrement();
        }

        /// <summary>Rend la piece a elle-meme : retire la contre-pose et rend la main.</summary>
        public void Relacher()
        {
            if (!tenue)
            {
                return;
            }

            // Cleared before the pose is restored so that PoseDeRepos and Deplacer called during
            // the release see the piece as no longer held.
            tenue = false;
            fantomeDessus = null;

            RetirerLaContrePose();

            if (groupe != null)
            {
                // Hands input and visibility back to the parent groups; interactable and
                // blocksRaycasts are forced on because the wrapper's group applies again.
                groupe.ignoreParentGroups = false;
                groupe.alpha = 1f;
                groupe.interactable = true;
                groupe.blocksRaycasts = true;
            }

            UI2Menus.InvaliderRecouvrement();
        }

        /// <summary>
        /// La pose de repos de la piece, en locales de son parent. Pendant la
        /// tenue elle se deduit de la pose de repos retenue, hors tenue elle se
        /// lit sur la pose de base.
        /// </summary>
        public void PoseDeRepos(out Vector3 positionLocale, out Vector3 echelleLocale)
        {
            RectTransform r = rect != null ? rect : (RectTransform)transform;
            if (tenue)
            {
                // Ecart entre la position locale et l'ancrage, reporte sur la pose de repos.
                Vector2 ajoute = (Vector2)r.localPosition - r.anchoredPosition;
                positionLocale = new Vector3(
                    poseDeRepos.x + ajoute.x,
                    poseDeRepos.y + ajoute.y,
                    r.localPosition.z);
                echelleLocale = echelleNominale;
                return;
            }
            UI2DevantLesVitrines.PoseDeBase(r, out positionLocale, out echelleLocale);
        }

        /// <summary>
        /// Deplace la piece de <paramref name="delta"/>, y compris sa pose de
        /// repos quand elle est tenue.
        /// </summary>
        public static void Deplacer(RectTransform piece, Vector2 delta)
        {
            if (piece == null || delta == Vector2.zero)
            {
                return;
            }

            UI2ChromeTenue tenue = piece.GetComponent<UI2ChromeTenue>();
            if (tenue != null && tenue.tenue)
            {
                // Moves the rest pose along with the piece; otherwise the next LateUpdate would
                // pull the piece back to its old place.
                tenue.poseDeRepos += delta;
            }

            UI2DevantLesVitrines devant = piece.GetComponent<UI2DevantLesVitrines>();
            // When the front component takes the move on its own base pose, the anchor is not
            // moved a second time.
            if (devant != null && devant.DeplacerLaBase(delta))
            {
                return;
            }

            piece.anchoredPosition += delta;
        }

        /// <summary>L'ancrage de base de la piece.</summary>
        private Vector2 AncrageDeBase()
        {
            return UI2DevantLesVitrines.AncrageDeBase(rect, devant);
        }

        /// <summary>
        /// L'echelle de base de la piece : celle du Transform, ou celle que
        /// porte son <see cref="UI2DevantLesVitrines"/> s'il y en a un.
        /// </summary>
        private Vector3 EchelleDeBase()
        {
            if (devant == null)
            {
                return rect.localScale;
            }
            devant.LireLaPoseDeBase(out _, out Vector3 echelle);
            return echelle;
        }

        /// <summary>Remet la piece a sa pose de repos en valeur absolue.</summary>
        private void RetirerLaContrePose()
        {
            if (rect == null)
            {
                return;
            }

            // Also resets when the base anchor has drifted from the rest pose, not only when a
            // counter offset was last applied.
            bool decale = deltaApplique != Vector2.zero
                || (AncrageDeBase() - poseDeRepos).sqrMagnitude > 1e-8f;
            if (decale)
            {
                rect.anchoredPosition = poseDeRepos;
                deltaApplique = Vector2.zero;
            }

            Vector3 echelle = EchelleDeBase();
            if ((echelle - echelleNominale).sqrMagnitude > 1e-12f)
            {
                rect.localScale = echelleNominale;
            }
        }

        private void RecopierLesDroitsDuWrapper()
        {
            if (groupe == null)
            {
                return;
            }

            // La piece ignore les groupes parents : elle reprend les droits du wrapper.
            bool interactable = groupeDuWrapper == null || groupeDuWrapper.interactable;
            bool raycast = groupeDuWrapper == null || groupeDuWrapper.blocksRaycasts;

            if (groupe.interactable != interactable)
            {
                groupe.interactable = interactable;
            }

            if (groupe.blocksRaycasts != raycast)
            {
                groupe.blocksRaycasts = raycast;
            }
        }

        private void LateUpdate()
        {
            if (!tenue)
            {
                return;
            }

            // Checked before any transform write, since the counter pose is only meaningful while
            // the piece is a direct child of the wrapper.
            if (rect == null || wrapper == null || rect.parent != wrapper)
            {
                // La piece ou le wrapper a ete detruit, ou la piece a change de parent : on relache.
                Relacher();
                return;
            }

            // The wrapper may get its CanvasGroup after arming, so the lookup is retried each
            // frame until one is found.
            if (groupeDuWrapper == null)
            {
                groupeDuWrapper = wrapper.GetComponent<CanvasGroup>();
            }

            // Only the x scale of the wrapper is read; the counter pose and counter scale assume
            // the wrapper scales uniformly in x and y.
            float s = wrapper.localScale.x;
            // Clamps s to 0.01 so the divisions below stay finite when the wrapper collapses to
            // zero scale; the sign of a negative scale in that band is lost.
            if (Mathf.Abs(s) < 0.01f)
            {
                s = 0.01f;
            }

            Vector2 deltaWrapper = wrapper.anchoredPosition - wrapperNominal;

            // La pose actuelle tient compte de l'ecart entre la position locale
            // et l'ancrage du Transform.
            Vector2 poseActuelle = poseDeRepos + ((Vector2)rect.localPosition - rect.anchoredPosition);

            // Solves for the piece's displayed pose staying put: the wrapper shifts by
            // deltaWrapper and scales by s, so the target local pose is (pose - deltaWrapper) / s.
            // Example: pose (100, 0), wrapper moved (50, 0) at s = 0.5 gives (100 - 50) / 0.5 -
            // 100 = 0, so no counter offset at that moment.
            Vector2 contrePose = (poseActuelle - deltaWrapper) / s - poseActuelle;
            Vector2 auPlusJuste = poseDeRepos + contrePose;
            // The pose is written only when it differs from the base anchor, so a steady hold does
            // not keep dirtying the layout every frame.
            if ((AncrageDeBase() - auPlusJuste).sqrMagnitude > 1e-8f)
            {
                rect.anchoredPosition = auPlusJuste;
            }
            deltaApplique = contrePose;

            // z keeps its nominal value because the wrapper's z scale is never compensated.
            Vector3 echelle = new Vector3(
                echelleNominale.x / s,
                echelleNominale.y / s,
                echelleNominale.z);
            if ((EchelleDeBase() - echelle).sqrMagnitude > 1e-12f)
            {
                rect.localScale = echelle;
            }

            // A ghost that has stopped being a ghost no longer shows the piece, so the piece is
            // unmasked here rather than left invisible.
            if (fantomeDessus != null && !UI2Transitions.EstUnFantome(fantomeDessus))
            {
                fantomeDessus = null;
                UI2Menus.InvaliderRecouvrement();
            }

            // L'alpha passe par le groupe, jamais par une couleur.
            float attendu = fantomeDessus != null ? 0f : 1f;
            if (groupe != null)
            {
                // Le groupe est remis a l'etat attendu s'il a ete modifie entre-temps.
                if (!groupe.ignoreParentGroups || groupe.alpha != attendu)
                {
                    groupe.ignoreParentGroups = true;
                    groupe.alpha = attendu;
                }
            }

            RecopierLesDroitsDuWrapper();

            images++;

            // Resting means the wrapper is back at its nominal offset, scale 1 and full alpha,
            // with no ghost covering the piece. Any frame failing this resets the stable count to
            // zero.
            bool reposee = deltaWrapper.sqrMagnitude < 1e-4f
                && Mathf.Abs(s - 1f) < 1e-4f
                && (groupeDuWrapper == null || groupeDuWrapper.alpha >= 0.999f)
                && fantomeDessus == null;
            if (pourLaSortie)
            {
                // Sur une sortie, la piece n'est reposee qu'une fois l'ecran
                // porteur ni en sortie ni fantome.
                reposee = reposee
                    && !UI2Transitions.EstEnSortie(ecran)
                    && !UI2Transitions.EstUnFantome(ecran);
            }
            imagesStables = reposee ? imagesStables + 1 : 0;

            // Release needs at least ImagesMinimales frames in total and ImagesStablesPourRelacher
            // consecutive resting frames, so a hold armed on an already resting wrapper still
            // lasts three frames.
            if (images >= ImagesMinimales && imagesStables >= ImagesStablesPourRelacher)
            {
                Relacher();
            }
        }

        private void OnDisable()
        {
            // Une desactivation avant la fin des images stables ne doit ni
            // geler l'alpha a 0, ni ignorer les groupes parents pour toujours.
            Relacher();
        }
    }
}
