/*
 * Shows a live 3D render of a cosmetic piece inside a UI thumbnail, in a child object stretched
 * over the fallback Image. It swaps back to that Image whenever no render is ready. The static
 * helpers find or create the child and decide whether a piece can be rendered. Poser stores the
 * piece, sizes the render from the on-screen rect and asks UI2StudioDeMiniatures for a
 * RenderTexture. Each LateUpdate then re-measures and spins the view while it is designated. It
 * also eases the view back to the front, and re-requests or touches the studio entry. Hover
 * buffers and pending requests held with the studio are given back on disable, cache suspension
 * and destroy.
 */
namespace SOLVEDEX.UI2
{
    using UnityEngine;
    using UnityEngine.UI;

    [RequireComponent(typeof(RawImage))]
    [DisallowMultipleComponent]
    public sealed class UI2MiniScene : MonoBehaviour, IUI2SuspenduParLaCache
    {
        /// <summary>
        /// The static helpers locate the component by this child name, so renaming the object
        /// breaks Assurer, ViderSur and AccorderLeRepli.
        /// </summary>
        public const string NomDeLObjet = "MiniScene3D";
        public const string NomDuMateriau = "UI2MiniScene";

        /// <summary>
        /// Caps each render dimension in pixels. The short side is raised toward
        /// MinimumDeHauteurCss (64) where this cap allows.
        /// </summary>
        private const int StudioLongueurMiniatures = 512;
        private const float MinimumDeHauteurCss = 64f;
        /// <summary>
        /// One full spin takes 8 seconds, which is 45 degrees per second. The ease back to the
        /// front takes 0.08 seconds.
        /// </summary>
        private const float SecondesParTour = 8f;
        private const float RetourDuree = 0.08f;

        /// <summary>
        /// The thumbnail Image this component overlays. It is shown whenever no studio texture is
        /// displayed.
        /// </summary>
        public Image repli;

        private RawImage image;
        private string piece;
        private HatType type;
        private int largeur;
        private int hauteur;
        /// <summary>
        /// True while a studio texture is shown. Setting it to false makes the next LateUpdate
        /// request a regular view.
        /// </summary>
        private bool pret;

        private bool designee;
        /// <summary>
        /// Current yaw in degrees, kept in [0, 360) while spinning. retourDepuis holds the signed
        /// starting angle of the ease back to the front.
        /// </summary>
        private float lacet;
        private float retourDepuis;

        /// <summary>
        /// True when the shown texture came from RendreLeSurvol. Such a buffer must be handed back
        /// with RendreLeSurvolFini.
        /// </summary>
        private bool tamponDeSurvol;

        private Canvas racineDuCanvas;

        private bool canvasCherche;

        /// <summary>
        /// Cached result of UI2StudioDeMiniatures.Clef, together with the four inputs it was built
        /// from.
        /// </summary>
        private string clefMontree;

        private string clefPiece;
        private HatType clefType;
        private int clefLargeur;
        private int clefHauteur;

        /// <summary>
        /// The key under which this component was passed to Obtenir as requester and received no
        /// texture. While it is non-null, the interest is still registered and must be withdrawn
        /// through RelacherLInteret.
        /// </summary>
        private string clefDemandee;

        private UI2HoteDEcran hoteDEcran;

        /// <summary>
        /// The last piece reported as evicted, so each piece is logged only once in a row.
        /// </summary>
        private string evinceeJournalisee;

        /// <summary>
        /// Returns the existing child component or builds one, and returns null for a null
        /// thumbnail. A new child is marked DontSave, does not take raycasts so clicks still reach
        /// the thumbnail, and stays disabled until Montrer receives a texture. The shared material
        /// is applied only when UI2Surface finds it.
        /// </summary>
        public static UI2MiniScene Assurer(Image vignette)
        {
            if (vignette == null)
            {
                return null;
            }

            Transform existant = vignette.transform.Find(NomDeLObjet);
            UI2MiniScene composant;
            if (existant != null && existant.TryGetComponent(out composant))
            {
                return composant;
            }

            GameObject objet = new GameObject(
                NomDeLObjet,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(RawImage),
                typeof(UI2MiniScene));
            objet.layer = vignette.gameObject.layer;
            objet.hideFlags = HideFlags.DontSave;
            RectTransform rect = (RectTransform)objet.transform;
            rect.SetParent(vignette.transform, false);

            // Ancres tendues sur les quatre cotes de la vignette.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            composant = objet.GetComponent<UI2MiniScene>();
            composant.repli = vignette;
            composant.image = objet.GetComponent<RawImage>();
            composant.image.raycastTarget = false;
            composant.image.enabled = false;

            Material materiauD_ecran = UI2Surface.MateriauPartage(NomDuMateriau);
            if (materiauD_ecran != null)
            {
                composant.image.material = materiauD_ecran;
            }

            return composant;
        }

        public static bool PoserSurLeRepli(Image repli, string piece, HatType type)
        {
            // Because && binds tighter than ||, the rejected cases are these: no thumbnail; no
            // type and no piece; a generated piece that is not a studio piece; or a piece and type
            // the studio cannot render. When rejected, any existing mini-scene is cleared, which
            // restores the thumbnail if it has a sprite.
            if (repli == null || (type == HatType.None && string.IsNullOrEmpty(piece))
                || !string.IsNullOrEmpty(piece)
                    && UI2Cosmetiques.EstUnePieceGeneree(piece)
                    && !UI2StudioDeMiniatures.EstUnePieceDeStudio(piece)
                || !UI2StudioDeMiniatures.SaitRendre(piece, type))
            {
                ViderSur(repli);
                return false;
            }

            UI2MiniScene composant = Assurer(repli);
            if (composant == null)
            {
                return false;
            }

            composant.Poser(piece, type);
            return true;
        }

        /// <summary>
        /// Pulls the top edge down by marge while the stretched anchors stay in place. The offset
        /// is written only when it differs from the current value.
        /// </summary>
        public void PoserLaMargeHaute(float marge)
        {
            RectTransform rect = (RectTransform)transform;
            if (!Mathf.Approximately(rect.offsetMax.y, -marge))
            {
                rect.offsetMax = new Vector2(rect.offsetMax.x, -marge);
            }
        }

        public static void ViderSur(Image repli)
        {
            Transform objet = repli != null ? repli.transform.Find(NomDeLObjet) : null;
            UI2MiniScene composant;
            if (objet != null && objet.TryGetComponent(out composant))
            {
                composant.Vider();
            }
        }

        /// <summary>
        /// Hides the thumbnail only when the child exists, is ready and has a piece. Otherwise the
        /// thumbnail is left as it is.
        /// </summary>
        public static void AccorderLeRepli(Image repli)
        {
            Transform objet = repli != null ? repli.transform.Find(NomDeLObjet) : null;
            UI2MiniScene composant;
            if (objet != null && objet.TryGetComponent(out composant) && composant.pret
                && !string.IsNullOrEmpty(composant.piece) && repli.enabled)
            {
                repli.enabled = false;
            }
        }

        /// <summary>
        /// Re-fetches the RawImage when the field is null or refers to a destroyed component.
        /// </summary>
        private RawImage Image()
        {
            if (image == null)
            {
                image = GetComponent<RawImage>();
            }

            return image;
        }

        public string Piece
        {
            get { return piece; }
        }

        /// <summary>
        /// Posing the same piece and hat again keeps the yaw and the ready state, so the view does
        /// not restart. A different view resets them and withdraws the old request. The refresh
        /// passes no requester, so the return value only tells whether the studio had a texture
        /// available at that moment.
        /// </summary>
        public bool Poser(string identifiant, HatType chapeau)
        {
            bool memeVue = string.Equals(identifiant, piece, System.StringComparison.Ordinal)
                && chapeau == type;
            piece = identifiant;
            type = chapeau;
            if (!memeVue)
            {
                pret = false;
                lacet = 0f;
                retourEcoule = -1f;
                RelacherLInteret();
            }
            MesurerLaTaille();
            return Rafraichir(false);
        }

        public bool Remesurer()
        {
            MesurerLaTaille();
            return Rafraichir(false);
        }

        /// <summary>
        /// Restores the thumbnail only when it has a sprite, so an empty thumbnail stays hidden.
        /// </summary>
        public void Vider()
        {
            RelacherLInteret();
            piece = null;
            type = HatType.None;
            pret = false;
            designee = false;
            RawImage brute = Image();
            if (brute != null)
            {
                brute.texture = null;
                brute.enabled = false;
            }

            if (repli != null && !repli.enabled && repli.sprite != null)
            {
                repli.enabled = true;
            }
        }

        private float retourEcoule = -1f;

        /// <summary>
        /// On losing designation, a yaw more than 0.5 degrees off the front starts an ease back
        /// from the signed angle. For example, lacet 350 gives DeltaAngle -10, so the view turns 10
        /// degrees forward rather than 350 back. If the yaw is near the front and a hover buffer is
        /// shown, clearing pret forces a regular view instead.
        /// </summary>
        public void Designer(bool actif)
        {
            if (designee == actif)
            {
                return;
            }

            designee = actif;
            if (!actif)
            {
                if (Mathf.Abs(Mathf.DeltaAngle(0f, lacet)) > 0.5f)
                {
                    retourDepuis = Mathf.DeltaAngle(0f, lacet);
                    retourEcoule = 0f;
                }
                else if (tamponDeSurvol)
                {
                    pret = false;
                }
            }
        }

        /// <summary>
        /// Parent or canvas changes can move the component to another root canvas, so the cached
        /// lookup is invalidated.
        /// </summary>
        private void OnTransformParentChanged()
        {
            canvasCherche = false;
        }

        private void OnCanvasHierarchyChanged()
        {
            canvasCherche = false;
        }

        /// <summary>
        /// Uses the root canvas, because its scaleFactor converts rect units to screen pixels.
        /// </summary>
        private Canvas RacineDuCanvas()
        {
            if (!canvasCherche)
            {
                Canvas en_parents = GetComponentInParent<Canvas>();
                racineDuCanvas = en_parents != null && en_parents.rootCanvas != null
                    ? en_parents.rootCanvas
                    : en_parents;
                canvasCherche = true;
            }

            return racineDuCanvas;
        }

        /// <summary>
        /// Scales the rect to pixels (scaleFactor floored at 0.25) and fits the long side under
        /// 512. It raises the short side toward 64 if the cap allows, rounds up to multiples of 8,
        /// and clamps both sides to [64, 512]. For example, 300x100 at scale 2 gives 600x200 and
        /// ratio 0.853, which yields 512x176. A 40x20 rect at scale 1 gives ratio 3.2, which yields
        /// 128x64.
        /// </summary>
        private void MesurerLaTaille()
        {
            RectTransform rect = (RectTransform)transform;
            Canvas racine = RacineDuCanvas();
            float facteur = racine != null ? Mathf.Max(0.25f, racine.scaleFactor) : 1f;
            const int pas = 8;

            float emprise = Mathf.Max(1f, rect.rect.width * facteur);
            float traverse = Mathf.Max(1f, rect.rect.height * facteur);
            float grande = Mathf.Max(emprise, traverse);
            float petite = Mathf.Min(emprise, traverse);
            float ratio = Mathf.Min(1f, StudioLongueurMiniatures / grande);
            if (petite * ratio < MinimumDeHauteurCss)
            {
                ratio = Mathf.Min(MinimumDeHauteurCss / petite, StudioLongueurMiniatures / grande);
            }

            largeur = Mathf.Clamp(Mathf.CeilToInt(emprise * ratio / pas) * pas,
                64, StudioLongueurMiniatures);
            hauteur = Mathf.Clamp(Mathf.CeilToInt(traverse * ratio / pas) * pas,
                64, StudioLongueurMiniatures);
        }

        /// <summary>
        /// The key is rebuilt only when the piece, type or size has changed since it was last
        /// computed.
        /// </summary>
        private string ClefMontree()
        {
            if (clefMontree == null || !string.Equals(clefPiece, piece, System.StringComparison.Ordinal)
                || clefType != type || clefLargeur != largeur || clefHauteur != hauteur)
            {
                clefPiece = piece;
                clefType = type;
                clefLargeur = largeur;
                clefHauteur = hauteur;
                clefMontree = UI2StudioDeMiniatures.Clef(piece, type, largeur, hauteur);
            }

            return clefMontree;
        }

        /// <summary>
        /// A pending request made under an older key is withdrawn before asking again. The
        /// component passes itself as requester only when called from LateUpdate. A hit clears the
        /// pending key, and a miss from LateUpdate records the current key. In both cases Montrer
        /// shows the result, or the thumbnail when there is none.
        /// </summary>
        private bool Rafraichir(bool aLEcran)
        {
            if (string.IsNullOrEmpty(piece) || largeur <= 0 || hauteur <= 0)
            {
                return false;
            }

            if (clefDemandee != null && !string.Equals(clefDemandee, ClefMontree(), System.StringComparison.Ordinal))
            {
                RelacherLInteret();
            }

            RenderTexture rendu = UI2StudioDeMiniatures.Obtenir(piece, type, largeur, hauteur,
                aLEcran ? this : null);
            if (rendu != null)
            {
                clefDemandee = null;
            }
            else if (aLEcran)
            {
                clefDemandee = ClefMontree();
            }

            Montrer(rendu);

            return rendu != null;
        }

        private void RelacherLInteret()
        {
            if (clefDemandee == null)
            {
                return;
            }

            string sortante = clefDemandee;
            clefDemandee = null;
            UI2StudioDeMiniatures.RetirerLInteret(this, sortante);
        }

        /// <summary>
        /// Keeps the raw image and the thumbnail mutually exclusive, with pret tracking whether a
        /// texture is shown. The thumbnail is written only when its state must flip.
        /// </summary>
        private void Montrer(Texture vue)
        {
            RawImage brute = Image();
            if (brute == null)
            {
                return;
            }

            pret = vue != null;
            brute.texture = vue;
            brute.enabled = pret;

            if (repli != null && repli.enabled == pret)
            {
                repli.enabled = !pret;
            }
        }

        private void LateUpdate()
        {
            if (hoteDEcran.EstCache(this))
            {
                return;
            }

            // Nothing happens while the studio is not in play or no piece is set.
            if (!UI2StudioDeMiniatures.EnJeu || string.IsNullOrEmpty(piece))
            {
                return;
            }

            int precedenteLargeur = largeur;
            int precedenteHauteur = hauteur;
            MesurerLaTaille();
            bool tailleBougee = precedenteLargeur != largeur || precedenteHauteur != hauteur;

            // Spinning and the animated ease back happen only in the Complet motion regime.
            bool bougerJusquAuBout = UI2Motion.RegimeClair == UI2Motion.Regime.Complet;

            if (designee && bougerJusquAuBout && pret)
            {
                // Each frame advances the yaw by unscaled time, so a paused time scale does not
                // stop it. At 60 frames per second that is 0.75 degrees per frame.
                lacet = Mathf.Repeat(lacet + Time.unscaledDeltaTime * 360f / SecondesParTour, 360f);
                RenderTexture vue_ = UI2StudioDeMiniatures.RendreLeSurvol(this, piece, type, largeur, hauteur, lacet);
                if (vue_ != null)
                {
                    Image().texture = vue_;
                    tamponDeSurvol = true;
                }

                // Returning here skips the hand-back at the end of the method. The hover buffer
                // therefore stays held across frames for as long as the spin lasts.
                return;
            }

            if (retourEcoule >= 0f && pret)
            {
                retourEcoule += Time.unscaledDeltaTime;
                // Example: easing from -10 degrees, after 0.04 seconds t is 0.5, SmoothStep gives
                // 0.5, and the yaw is -5.
                float t_ = Mathf.Clamp01(retourEcoule / RetourDuree);
                lacet = Mathf.Lerp(retourDepuis, 0f, Mathf.SmoothStep(0f, 1f, t_));
                // Outside the Complet regime, this is skipped and the yaw snaps straight to the
                // front.
                if (t_ < 1f & bougerJusquAuBout)
                {
                    RenderTexture vue_ = UI2StudioDeMiniatures.RendreLeSurvol(this, piece, type, largeur, hauteur, lacet);
                    if (vue_ != null)
                    {
                        Image().texture = vue_;
                        tamponDeSurvol = true;
                    }

                    return;
                }

                retourEcoule = -1f;
                lacet = 0f;
                // Clearing pret makes the block below fetch a fresh front-facing regular view.
                pret = false;
            }

            // A ready, non-hover view whose RawImage texture is now null or destroyed counts as
            // evicted and is requested again.
            bool vueEvincee = pret && !tamponDeSurvol
                && Image() != null && Image().texture == null;
            if (vueEvincee)
            {
                JournalDeLaVueEvincee();
            }

            // A new request happens when the view is not ready, the size changed or the view was
            // evicted. Otherwise the studio entry for the shown key is touched each frame.
            if (!pret || tailleBougee || vueEvincee)
            {
                Rafraichir(true);
            }
            else if (!tamponDeSurvol)
            {
                UI2StudioDeMiniatures.Toucher(ClefMontree());
            }

            // A frame that did not spin gives the hover buffer back to the studio.
            if (tamponDeSurvol)
            {
                tamponDeSurvol = false;
                UI2StudioDeMiniatures.RendreLeSurvolFini(this);
            }
        }

        private void JournalDeLaVueEvincee()
        {
            if (string.Equals(evinceeJournalisee, piece, System.StringComparison.Ordinal))
            {
                return;
            }

            evinceeJournalisee = piece;
            Debug.Log("[BBBUI2] UI2_MINISCENE_VUE_EVINCEE piece=" + piece + " type=" + type
                + " taille=" + largeur + "x" + hauteur + " consequence=vue-redemandee");
        }

        /// <summary>
        /// Diagnostic summary. Comparing the texture as a plain object and then as a Unity Object
        /// separates "no reference" (aucune) from "reference to a destroyed texture" (detruite).
        /// </summary>
        public string Etat
        {
            get
            {
                RawImage b = Image();
                string texture = b == null ? "sans-image" : (object)b.texture == null ? "aucune"
                    : (Object)b.texture == null ? "detruite" : b.texture.name;
                return "mini=" + (piece ?? "-") + " pret=" + (pret ? 1 : 0)
                    + " ri=" + (b != null && b.enabled ? 1 : 0) + " tex=" + texture
                    + " repli=" + (repli != null && repli.enabled ? 1 : 0)
                    + " survol=" + (designee ? 1 : 0);
            }
        }

        private UI2MenuBase hoteDeCache;

        /// <summary>
        /// Registers with a menu that can suspend this component while cached. The call may return
        /// no host, which OnDisable tolerates.
        /// </summary>
        private void OnEnable()
        {
            hoteDeCache = UI2MenuBase.InscrireSousLaCache(this, this);
        }

        private void OnDisable()
        {
            if (hoteDeCache != null)
            {
                hoteDeCache.DesinscrireSousLaCache(this);
                hoteDeCache = null;
            }

            // Releases studio resources whenever the component is disabled, so neither a hover
            // buffer nor a pending request outlives it.
            RendreLeTamponDeSurvol();
            RelacherLInteret();
        }

        /// <summary>
        /// Clearing pret makes the next LateUpdate request a regular view rather than keep showing
        /// a buffer that has been handed back.
        /// </summary>
        private void RendreLeTamponDeSurvol()
        {
            if (tamponDeSurvol)
            {
                tamponDeSurvol = false;
                pret = false;
                UI2StudioDeMiniatures.RendreLeSurvolFini(this);
            }
        }

        /// <summary>
        /// Releases the same studio resources as OnDisable, but keeps the menu registration.
        /// </summary>
        public void SuspendreSousLaCache()
        {
            RendreLeTamponDeSurvol();
            RelacherLInteret();
        }

        /// <summary>
        /// No work is needed here. LateUpdate re-requests on its own because pret is false whenever
        /// a hover buffer was handed back.
        /// </summary>
        public void ReprendreApresLaCache()
        {
        }

        private void OnDestroy()
        {
            // Calls RendreLeSurvolFini even when no hover buffer is held, then withdraws any
            // pending request.
            UI2StudioDeMiniatures.RendreLeSurvolFini(this);
            RelacherLInteret();
        }
    }
}
