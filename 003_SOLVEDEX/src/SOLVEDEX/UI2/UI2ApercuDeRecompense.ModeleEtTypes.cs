/*
 * Holds the reward preview's cached animator and shader identifiers, shared empty arrays and
 * per-instance state, along with helpers that clip the preview's renderers to a window, give a UI
 * piece its own canvas, play an emote with its pose, and place the emote bubble over the model's
 * head. Decouper writes the window's world-to-local matrix and bounds into every renderer in
 * rendus through one reused MaterialPropertyBlock. It skips that work when both values match the
 * ones it last applied. JouerLEmote shows the bubble and, for animated emotes, passes the pose to
 * JouerLaPose, which drives either a creature verb or an Animator trigger. PoserLaBulle positions
 * or advances the bubble from the head anchor, then hands it to TenirLaBulleSousLEnTete, which
 * pushes it below the ceiling or header so the clamp works on the newest position.
 */
using System.Collections.Generic;
using SOLVEDEX.Recompenses;
using Refonte.Hermes;
using UnityEngine;
using UnityEngine.UI;
namespace SOLVEDEX.UI2
{

    /// <summary>
    /// L'aperçu d'en jeu d'une récompense.
    /// </summary>
    public sealed partial class UI2ApercuDeRecompense : MonoBehaviour
    {
        /// <summary>
        /// Zero-length arrays shared by every instance, so array fields start non-null and can be
        /// looped over without allocating per instance or checking for null.
        /// </summary>
        private static readonly UI2ApercuDeRecompense.EtapeDuDisque[] AucuneEtape =
            new UI2ApercuDeRecompense.EtapeDuDisque[0];

        /// <summary>
        /// Animator parameter names are hashed once here, so per-frame Animator calls pass ints
        /// instead of hashing strings each time.
        /// </summary>
        private static readonly int IdNombreDeDisques = Animator.StringToHash("HasDiscs");
        private static readonly int IdLancer = Animator.StringToHash("ThrowRight");
        private static readonly int IdRappel = Animator.StringToHash("IsRetrieving");
        private static readonly int IdVitesseDAttaque = Animator.StringToHash("AttackSpeed");
        private static readonly int IdTeleport = Animator.StringToHash("Teleport");
        /// <summary>
        /// The eight names line up, entry by entry, with the eight members of SceneDuDisque, from
        /// lancer at index 0 to bouclier at index 7.
        /// </summary>
        private static readonly string[] NomsDesScenes =
        {
            "lancer", "ko", "mort", "explosion", "teleport", "leurre", "telekinesie", "bouclier",
        };
        /// <summary>
        /// Shader property IDs are resolved once; the three _UI2Decoupe ones are the clipping
        /// values Decouper writes into each renderer's property block.
        /// </summary>
        private static readonly int IdCouleurDeTeinte = Shader.PropertyToID("_TintColor");
        private static readonly int IdTeinte = Shader.PropertyToID("_Teinte");
        private static readonly int IdOpacite = Shader.PropertyToID("_Opacite");
        private static readonly int IdCouleur = Shader.PropertyToID("_Color");
        private static readonly int IdCouleurDeBase = Shader.PropertyToID("_BaseColor");
        private static readonly int IdDecoupeMonde = Shader.PropertyToID("_UI2DecoupeMonde");
        private static readonly int IdDecoupe = Shader.PropertyToID("_UI2Decoupe");
        private static readonly int IdDecoupeDouceur = Shader.PropertyToID("_UI2DecoupeDouceur");
        private static readonly int IdTempsVfxPose = Shader.PropertyToID("_UI2TempsVfxPose");
        /// <summary>
        /// More shared empty sentinels, one per array type used by the fields below, including the
        /// jagged per-kit arrays.
        /// </summary>
        private static readonly Renderer[] AucunRendu = new Renderer[0];
        private static readonly bool[] AucunDrapeau = new bool[0];
        private static readonly int IdEstEnApparition = Animator.StringToHash("IsAppearing");
        private static readonly int IdEstEnDash = Animator.StringToHash("IsDashing");
        private static readonly int IdPoseDeHeros = Animator.StringToHash("Hero");
        private static readonly Transform[] AucunRepere = new Transform[0];
        private static readonly HermesExtremityFollower[] AucunSuiveur =
            new HermesExtremityFollower[0];
        private static readonly float[] AucunFlottant = new float[0];
        private static readonly ParticleSystem[] AucunSysteme = new ParticleSystem[0];
        private static readonly TrailRenderer[] AucuneTrainee = new TrailRenderer[0];
        private static readonly GameObject[] AucunObjet = new GameObject[0];
        private static readonly EvenementVfx[] AucunEvenement = new EvenementVfx[0];
        private static readonly ParticleSystem[][] AucunsSystemesDuKit =
            new ParticleSystem[0][];
        private static readonly TrailRenderer[][] AucunesTraineesDuKit =
            new TrailRenderer[0][];
        private static readonly Vector3[] AucuneEchelle = new Vector3[0];
        private static readonly Renderer[][] AucunsMaillagesDuKit = new Renderer[0][];
        private static readonly bool[][] AucunsEtatsDuKit = new bool[0][];
        /// <summary>
        /// Components are 1, 92/255 ≈ 0.361, 84/255 ≈ 0.329 and full alpha; this is the starting
        /// value of couleurDuFrisbee.
        /// </summary>
        public static readonly Color EquipeDeDemonstration = new Color(1.0f, 92f / 255f, 84f / 255f, 1f);

        /// <summary>
        /// Twelve events in a fixed display order; it is public and static, so every instance and
        /// outside code read the same sequence.
        /// </summary>
        public static readonly EvenementVfx[] OrdreDuKitEnVitrine =
        {
            EvenementVfx.ExplosionFeu, EvenementVfx.TeleportArrivee, EvenementVfx.Mort,
            EvenementVfx.ExplosionGlace, EvenementVfx.LeurreNaissance,
            EvenementVfx.Rattrapage, EvenementVfx.ExplosionNormale,
            EvenementVfx.TeleportDepart, EvenementVfx.LeurreMort,
            EvenementVfx.Telekinesie, EvenementVfx.Bouclier, EvenementVfx.BouclierPerdu,
        };

        /// <summary>
        /// The disc programme starts empty with a cycle length of 1, so nothing is scheduled until
        /// steps are assigned.
        /// </summary>
        private UI2ApercuDeRecompense.EtapeDuDisque[] programmeDuDisque =
            UI2ApercuDeRecompense.AucuneEtape;
        private float cycleDuDisque = 1.0f;
        /// <summary>
        /// The -1 starting values sit below any array index, so the first real step, pass or piece
        /// index always differs from the stored one.
        /// </summary>
        private int etapeDuDisque = -1;
        private int passageDuDisque = -1;
        private int pieceDuRattrapage = -1;
        private float instantDuRattrapage = -1f;
        private ParticleSystem[] systemesDeLEclat = UI2ApercuDeRecompense.AucunSysteme;
        private TrailRenderer[] traineesDeLEclat = UI2ApercuDeRecompense.AucuneTrainee;
        private Renderer[] rendusDeLaCible = UI2ApercuDeRecompense.AucunRendu;
        private float demiLargeurDeLaCible = 0.5f;
        private Renderer[] rendusDuDouble = UI2ApercuDeRecompense.AucunRendu;
        private float demiLargeurDuDouble = 0.5f;
        private Vector3 echelleDeLEclatAuMontage = Vector3.one;
        /// <summary>
        /// 16 is only the starting capacity; the list grows past it if more scene objects are
        /// tracked.
        /// </summary>
        private readonly List<Object> objetsDeLaScene = new List<Object>(16);
        private Quaternion mondeDuJeuDeLaVitrine = Quaternion.identity;
        private Quaternion vueDeLaVitrine = Quaternion.identity;
        private Color teinteDeLaZone = Color.white;
        private Renderer[] rendusDuCorps = UI2ApercuDeRecompense.AucunRendu;
        private bool[] rendusCachesParLaScene = UI2ApercuDeRecompense.AucunDrapeau;
        private HermesExtremityFollower[] suiveursDuCorps = UI2ApercuDeRecompense.AucunSuiveur;
        private Transform[] reperesDeLaTete = UI2ApercuDeRecompense.AucunRepere;
        private float sensDuDash = 1f;
        private int dernierPonctuelJoue = -1;
        private int derniereVictoirePosee = -1;
        private Color couleurDuJoueur = Color.white;
        private Color couleurDuFrisbee = UI2ApercuDeRecompense.EquipeDeDemonstration;
        private GameObject[] piecesDuKit = UI2ApercuDeRecompense.AucunObjet;
        private EvenementVfx[] evenementsDuKit = UI2ApercuDeRecompense.AucunEvenement;
        private ParticleSystem[][] systemesDuKit = UI2ApercuDeRecompense.AucunsSystemesDuKit;
        private TrailRenderer[][] traineesDuKit = UI2ApercuDeRecompense.AucunesTraineesDuKit;
        private Vector3[] echellesDuKitAuMontage = UI2ApercuDeRecompense.AucuneEchelle;
        private Renderer[][] maillagesDuKit = UI2ApercuDeRecompense.AucunsMaillagesDuKit;
        private bool[][] maillagesAllumesDuKit = UI2ApercuDeRecompense.AucunsEtatsDuKit;
        /// <summary>
        /// The kit's mounted top defaults to the skull-top constant from UI2CreatureSommet until a
        /// kit is measured.
        /// </summary>
        private float sommetDuKitAuMontage = UI2CreatureSommet.SommetDuCrane;
        private int dernierTourDuKit = -1;
        private float dernierCycle = -1f;
        /// <summary>
        /// rendus is the set Decouper clips; while it is empty, Decouper returns without doing
        /// anything.
        /// </summary>
        private readonly List<ParticleSystem> systemes = new List<ParticleSystem>();
        private readonly List<Renderer> rendus = new List<Renderer>();
        private RectTransform[] auDessus = new RectTransform[0];
        private Canvas[] canevasDesPieces = new Canvas[0];
        /// <summary>
        /// int.MinValue cannot match a real sorting order that is applied, so the first comparison
        /// always counts as a change.
        /// </summary>
        private int ordreApplique = int.MinValue;
        private readonly List<Renderer> ombresTenues = new List<Renderer>();
        private RectTransform[] plafonds = new RectTransform[0];
        /// <summary>
        /// A reused four-slot buffer for GetWorldCorners, which TenirLaBulleSousLEnTete fills on
        /// every call instead of allocating new corners.
        /// </summary>
        private readonly Vector3[] coinsDUnEnTete = new Vector3[4];
        private float reculPose = 1f;
        private float rapportSuivi = 1f;
        private float rapportMondeDuSillage = 1f;
        private float[] tauxDuSillageAuMontage = UI2ApercuDeRecompense.AucunFlottant;
        private float[] rubansDuSillageAuMontage = UI2ApercuDeRecompense.AucunFlottant;
        private float[] distancesDuFrisbee = UI2ApercuDeRecompense.AucunFlottant;
        private float[] rubansDuFrisbee = UI2ApercuDeRecompense.AucunFlottant;
        private float densiteDuFrisbeeAuMontage = 1f;
        private ParticleSystem[] systemesDeLInstance = UI2ApercuDeRecompense.AucunSysteme;
        private TrailRenderer[] traineesDeLInstance = UI2ApercuDeRecompense.AucuneTrainee;
        private ParticleSystem[] systemesDeLEtincelle = UI2ApercuDeRecompense.AucunSysteme;
        private TrailRenderer[] traineesDeLEtincelle = UI2ApercuDeRecompense.AucuneTrainee;
        private float cadenceDuPonctuel = 2.8f;
        private float[] vitessesDuSillage = UI2ApercuDeRecompense.AucunFlottant;

        /// <summary>
        /// Taille le découpage de l'aperçu, la première fois et chaque fois que la
        /// zone ou le cadrage bougent.
        /// </summary>
        private void Decouper(bool forcer)
        {
            RectTransform zone = FenetreDeDecoupe;
            // Returning here leaves the cached matrix and bounds untouched, so once a window and
            // renderers exist the next call still applies them.
            if (zone == null || rendus.Count == 0)
            {
                return;
            }

            // The shader gets world-to-window-local coordinates so it can test each pixel against
            // bounds expressed in the window's own rect space.
            Matrix4x4 monde = zone.worldToLocalMatrix;

            Rect r = zone.rect;
            // x, y and z hold xMin, yMin and xMax, but w takes BordDuPlafond instead of yMax, so
            // the top clip edge can sit below the rect's own top.
            var bornes = new Vector4(r.xMin, r.yMin, r.xMax, BordDuPlafond(zone, r));
            // Without forcer, a renderer added to rendus after the last apply gets no clip values
            // until the window moves or resizes; forcer rewrites every renderer anyway.
            if (!forcer && monde == matriceAppliquee && bornes == bornesAppliquees)
            {
                return;
            }
            // The cache is updated before the loop, so a renderer skipped as null is not retried
            // until the geometry changes or forcer is set.
            matriceAppliquee = monde;
            bornesAppliquees = bornes;

            if (blocDecoupe == null)
            {
                blocDecoupe = new MaterialPropertyBlock();
            }

            for (int i = 0; i < rendus.Count; i++)
            {
                if (rendus[i] != null)
                {
                    // One block is shared by every renderer, so it is cleared and then refilled
                    // from the renderer's current block; this keeps properties other code set on
                    // that renderer and carries nothing over from the previous one.
                    blocDecoupe.Clear();
                    rendus[i].GetPropertyBlock(blocDecoupe);
                    blocDecoupe.SetMatrix(IdDecoupeMonde, monde);
                    blocDecoupe.SetVector(IdDecoupe, bornes);
                    // Every renderer gets the same fixed edge softness of 18.
                    blocDecoupe.SetFloat(IdDecoupeDouceur, 18f);
                    rendus[i].SetPropertyBlock(blocDecoupe);
                }
            }
        }

        /// <summary>
        /// Makes sure the piece has its own Canvas, adding one with DontSave so it is not saved
        /// with the scene, and adds a GraphicRaycaster only when some child graphic can receive
        /// raycasts.
        /// </summary>
        private static UnityEngine.Canvas CanevasSouleve(RectTransform piece, Canvas racine)
        {
            Canvas canvas = piece.GetComponent<Canvas>();
            if (canvas == null)
            {
                canvas = piece.gameObject.AddComponent<Canvas>();
                canvas.hideFlags = HideFlags.DontSave;
            }
            // The |= keeps channels already on the piece's canvas and adds the root's channels
            // plus TexCoord1–3, Normal and Tangent, so vertex data the graphics use is not dropped
            // on the new canvas.
            canvas.additionalShaderChannels |= racine.additionalShaderChannels
                           | AdditionalCanvasShaderChannels.TexCoord1
                           | AdditionalCanvasShaderChannels.TexCoord2
                           | AdditionalCanvasShaderChannels.TexCoord3
                           | AdditionalCanvasShaderChannels.Normal
                           | AdditionalCanvasShaderChannels.Tangent;

            // An existing raycaster is returned as is, without copying the root's settings onto
            // it.
            if (piece.GetComponent<GraphicRaycaster>() != null)
            {
                return canvas;
            }
            // Children are searched with inactive ones included, so a hidden but clickable graphic
            // still gets a raycaster; with no raycast target at all, none is added.
            bool pointe = false;
            foreach (Graphic g in piece.GetComponentsInChildren<Graphic>(true))
            {
                pointe |= g.raycastTarget;
            }
            if (!pointe)
            {
                return canvas;
            }
            // The new raycaster copies the root's blocking and reversed-graphics settings so
            // clicks are filtered the same way; when the root has none, Unity defaults remain.
            GraphicRaycaster delaCroix = racine.GetComponent<GraphicRaycaster>();
            var propre = piece.gameObject.AddComponent<GraphicRaycaster>();
            propre.hideFlags = HideFlags.DontSave;
            if (delaCroix != null)
            {
                propre.ignoreReversedGraphics = delaCroix.ignoreReversedGraphics;
                propre.blockingObjects = delaCroix.blockingObjects;
                propre.blockingMask = delaCroix.blockingMask;
            }
            return canvas;
        }
        /// <summary>
        /// Maps three known keys to their piece kinds; any other key, null included, goes to the
        /// default branch and yields Aura.
        /// </summary>
        private static SOLVEDEX.Recompenses.PieceVfx PieceDe(string k)
        {
            switch (k)
            {
                case "dash_trail": return SOLVEDEX.Recompenses.PieceVfx.TraineeDeDash;
                case "spawn_effect": return SOLVEDEX.Recompenses.PieceVfx.Apparition;
                case "victory_effect": return SOLVEDEX.Recompenses.PieceVfx.Victoire;
                default: return SOLVEDEX.Recompenses.PieceVfx.Aura;
            }
        }
        private void JouerLEmote(float t)
        {
            // Without a bubble nothing happens, not even the pose.
            if (bulle == null)
            {
                return;
            }
            // When no emote prefab exists for the key, the shape comes from FormeDeLaCle using the
            // forme field, and the sticker, glyph and emote passed on are null.
            GameObject modele = UI2ContenuDeCarte.Prefab("emote", cle, null);
            var emote = modele != null ? modele.GetComponent<UI2EmoteDeContenu>() : null;
            FormeDEmote genre = emote != null ? emote.forme : UI2ArtDeRecompense.FormeDeLaCle(cle, forme);
            string code = UI2Strings.CurrentLanguageCode();
            string contenu = UI2MoteurDesEmotes.TexteDe(
                global::SOLVEDEX.Recompenses.CatalogueDeRecompenses.Actuel, cle, code, genre);
            Sprite autocollant = emote != null ? emote.Autocollant(88f) : null;
            Sprite glyphe = emote != null ? emote.glyphe : null;

            // Moving the bubble to the last sibling draws it above the other UI under the same
            // parent.
            bulle.transform.SetAsLastSibling();
            // The bubble starts at debut + t, so t is an offset from debut rather than an absolute
            // time.
            bulle.Montrer(0, cle, genre, contenu, autocollant, glyphe, emote, couleurDuJoueur, debut + t);
            // Only the Animation shape also plays a pose; any other shape shows the bubble alone.
            if (genre == FormeDEmote.Animation)
            {
                // La pose que porte l'émote passe avant celle que donne la clé.
                string pose = emote != null && !string.IsNullOrEmpty(emote.pose)
                    ? emote.pose
                    : global::SOLVEDEX.Recompenses.EmotesEnPartie.PoseParLaCle(cle);
                JouerLaPose(Modele(), pose);
            }
        }
        /// <summary>Joue sur la créature la pose de l'objet choisi, si elle en porte l'état ; rend si la porteuse l'a effectivement jouée.</summary>
        /// <remarks>
        /// Une créature passe par <c>PlayVerb</c> ; sinon on pose sur son animateur le
        /// déclencheur du même nom, après un <c>ResetTrigger</c> pour ne pas jouer la
        /// pose deux fois.
        /// </remarks>
        public static bool JouerLaPose(Character modele, string pose)
        {
            string verbe = global::SOLVEDEX.Recompenses.EmotesEnPartie.VerbeDeLaPose(pose);
            // A null model, or a pose that VerbeDeLaPose turns into a null verb, returns false
            // without touching any animator.
            if (modele == null || verbe == null)
            {
                return false;
            }
            try
            {
                if (modele is CharacterCreature porteuse)
                {
                    porteuse.PlayVerb(verbe);
                    return true;
                }
                // Without an Animator or controller nothing can be triggered, so the method falls
                // through to false.
                if (modele.anim != null && modele.anim.runtimeAnimatorController != null)
                {
                    modele.anim.ResetTrigger(verbe);
                    modele.anim.SetTrigger(verbe);
                    return true;
                }
            }
            catch (System.Exception e)
            {
                // Any exception is logged as a warning and turned into false; JouerLEmote ignores
                // the result, so the bubble already shown stays on screen.
                Debug.LogWarning("[BBBUI2] UI2_APERCU_RECOMPENSE pose=" + pose
                    + " erreur=" + e.GetType().Name + " consequence=bulle-seule");
            }
            return false;
        }
        /// <summary>
        /// Pose ou évalue la bulle de l'autocollant.
        /// </summary>
        private void PoserLaBulle(float t, bool horsPlay, float dt = 0f)
        {
            // Both the bubble and the layer are needed, because the anchor is expressed in the
            // layer's space.
            if (bulle == null || couche == null)
            {
                return;
            }
            Vector2 ancre = PointeAuDessusDeLaTete();
            // The horsPlay path snaps the bubble to the anchor and samples it at t, with negative
            // t clamped to 0, instead of advancing it from the clock.
            if (horsPlay)
            {
                ((RectTransform)bulle.transform).anchoredPosition = ancre;
                bulle.PoserAuTemps(Mathf.Max(0f, t), 0f);
                TenirLaBulleSousLEnTete();
                return;
            }
            // Rien en cours : pas d'avance.
            if (bulle.EtatCourant == UI2BulleDEmote.Etat.Libre)
            {
                return;
            }
            // Advances the bubble from the unscaled clock (0 outside play mode) with the given dt
            // toward the anchor, then applies the header clamp to the new position.
            bulle.Evaluer(Maintenant(), dt, ancre, false);
            TenirLaBulleSousLEnTete();
        }
        /// <summary>
        /// Redescend la bulle pour que le haut de son corps reste sous l'en-tête.
        /// </summary>
        private void TenirLaBulleSousLEnTete()
        {
            RectTransform fenetre = FenetreDeDecoupe;
            RectTransform raBulle = bulle != null ? bulle.transform as RectTransform : null;
            // The clamp needs an active bubble with a pivot, since the body corners are measured
            // through that pivot.
            if (fenetre == null || raBulle == null || bulle.pivot == null
                || !raBulle.gameObject.activeInHierarchy)
            {
                return;
            }
            // The limit starts at the window's ceiling edge and drops to the lowest corner of an
            // active header; for example, a ceiling of 300 and header corners between 260 and 320
            // give 260.
            float limite = BordDuPlafond(fenetre, fenetre.rect);
            if (plafondDeLaBulle != null && plafondDeLaBulle.gameObject.activeInHierarchy)
            {
                plafondDeLaBulle.GetWorldCorners(coinsDUnEnTete);
                for (int i = 0; i < 4; i++)
                {
                    limite = Mathf.Min(limite, fenetre.InverseTransformPoint(coinsDUnEnTete[i]).y);
                }
            }
            // Keeps a 10-unit gap under the limit; in the example above it becomes 250.
            limite -= 10f;
            Vector2 fond = bulle.CentreDuCorps;
            Vector2 taille = bulle.TailleDuCorps;
            // The body's top-left and top-right corners are taken in pivot space and converted
            // into window space; the higher one counts, so a rotated pivot is still caught.
            float sommet = Mathf.Max(
                fenetre.InverseTransformPoint(bulle.pivot.TransformPoint(
                    new Vector3(fond.x - taille.x * 0.5f, fond.y + taille.y * 0.5f, 0f))).y,
                fenetre.InverseTransformPoint(bulle.pivot.TransformPoint(
                    new Vector3(fond.x + taille.x * 0.5f, fond.y + taille.y * 0.5f, 0f))).y);
            // The bubble is only ever pushed down, never raised toward the limit.
            if (sommet <= limite)
            {
                return;
            }
            // The overshoot, for example sommet 270 minus limite 250 giving 20, is turned into a
            // world vector and then into parent-local units, so subtracting it from
            // anchoredPosition moves the bubble by the right amount.
            Vector3 ecart = fenetre.TransformVector(new Vector3(0f, sommet - limite, 0f));
            Transform parent = raBulle.parent;
            if (parent != null)
            {
                ecart = parent.InverseTransformVector(ecart);
            }
            raBulle.anchoredPosition -= new Vector2(ecart.x, ecart.y);
        }

        /// <summary>
        /// Le point d'ancrage dans l'espace de la couche d'apercu.
        /// </summary>
        private Vector2 PointeAuDessusDeLaTete()
        {
            // With no model or layer, the anchor falls back to the layer origin.
            Character corps = Modele();
            if (corps == null || couche == null)
            {
                return Vector2.zero;
            }
            // Uses the model's "tete" anchor when it resolves, otherwise the model's root
            // position.
            Transform tete = SOLVEDEX.Recompenses.PorteurDeVfxCosmetiques.ResoudreLAncre(
                corps.transform, "tete");
            Vector3 monde = tete != null ? tete.position : corps.transform.position;
            Vector3 local = couche.InverseTransformPoint(monde);
            float h = HauteurDuModeleDansLaCouche();
            // Moves right by 26% and down by 2% of the model's height in the layer; with h = 200
            // the anchor shifts by +52 on x and −4 on y.
            return new Vector2(local.x + h * 0.26f, local.y + h * -0.02f);
        }
        private Character Modele()
        {
            return stage != null ? stage.ModelePose : null;
        }
        private void RendreLeModele()
        {
            // The rest position is restored only if nothing has moved the model since
            // positionEcrite was written; the moved flag is cleared either way.
            if (modeleDeplace && modeleMonte != null && positionEcrite == modeleMonte.transform.localPosition)
            {
                modeleMonte.transform.localPosition = reposDuModele;
            }
            modeleDeplace = false;
        }
        private float LargeurDeLaBoite()
        {
            RectTransform boite = stage != null ? stage.Boite() : null;
            // With no stage or box, a width of 400 is used.
            return boite != null ? boite.rect.width : 400f;
        }
        private float HauteurDuModele()
        {
            Character corps = Modele();
            // Uses the absolute value of scale.x, so a mirrored model with scale −50 still gives
            // 2.4 × 50 = 120; with no model, 200.
            return corps != null ? 2.4f * Mathf.Abs(corps.transform.localScale.x) : 200f;
        }
        /// <summary>
        /// La hauteur de la bonne taille dans l'espace de la couche d'apercu.
        /// </summary>
        private float HauteurDuModeleDansLaCouche()
        {
            Character corps = Modele();
            if (corps == null || couche == null)
            {
                return 200f;
            }
            // The foot is the model's root position in the layer; without a head anchor, the head
            // is taken as 200 units above it.
            Vector3 pied = couche.InverseTransformPoint(corps.transform.position);
            Transform tete = SOLVEDEX.Recompenses.PorteurDeVfxCosmetiques.ResoudreLAncre(
                corps.transform, "tete");
            Vector3 haut = tete != null
                ? couche.InverseTransformPoint(tete.position)
                : pied + Vector3.up * 200f;
            // The result is at least 40, so a head anchor 25 units above the foot still gives 40.
            return Mathf.Max(40f, Mathf.Abs(haut.y - pied.y));
        }
        private float Maintenant()
        {
            // Outside play mode time is pinned to 0, which the bubble evaluation in PoserLaBulle
            // relies on.
            return Application.isPlaying ? Time.unscaledTime : 0f;
        }
        private static void Detruire(ref GameObject go)
        {
            // The caller's reference is always set to null, including when the object was already
            // destroyed.
            if (go != null)
            {
                DetruireObjet(go);
            }
            go = null;
        }
        private static void DetruireObjet(Object o)
        {
            if (o == null)
            {
                return;
            }
            // Destroy is deferred to the end of the frame in play mode; in the editor Unity does
            // not allow Destroy, so DestroyImmediate is used there instead.
            if (Application.isPlaying)
            {
                Object.Destroy(o);
            }
            else
            {
                Object.DestroyImmediate(o);
            }
        }
        /// <summary>
        /// One step of the disc programme: a scene, its start and duration, two piece indices and
        /// an event family.
        /// </summary>
        private struct EtapeDuDisque
        {
            public UI2ApercuDeRecompense.SceneDuDisque scene;
            public float debut;
            public float duree;
            public int pieceA;
            public int pieceB;
            public EvenementVfx famille;
        }
        /// <summary>
        /// The byte backing keeps EtapeDuDisque small, and member order matches the entries of
        /// NomsDesScenes.
        /// </summary>
        private enum SceneDuDisque : byte
        {
            Lancer,
            Ko,
            Mort,
            Explosion,
            Teleport,
            Leurre,
            Telekinesie,
            Bouclier,
        }
    }
}
