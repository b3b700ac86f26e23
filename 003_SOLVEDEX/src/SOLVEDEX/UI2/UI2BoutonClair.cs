/*
 * Paints a button built from UI2Surface layers: each LateUpdate it reads the hover, selection,
 * active, armed and pressed flags from its UI2ButtonStyle (or a forced state), packs them into a
 * bit mask, and repaints only when the mask or the label colour changes. Painting switches the
 * active pill and focus ring on or off, moves the background, frame and follower surfaces between
 * relief states by tweening their state strength, and sets the ink and background tint.
 * SuivreLaFace shifts the other children by the same amount the background's material lifts or
 * sinks its face. OnDisable kills every tween and puts offsets, scale and strengths back at rest,
 * and a refusal raised by the style shakes the button and flashes its background red.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // ============================================================================================
    //  UI2BoutonClair — LE bouton de la planche claire : un état, un rendu. Le bouton EST un
    //  assemblage `UI2Surface` : le fond, la pilule ACTIVE, l'anneau de focus manette, le cadre.
    //
    //  États peints :
    //    - NORMAL  : la surface en repos.
    //    - SURVOL  : la surface monte à l'état Survol, le contenu suit la face.
    //    - PRESSÉ  : la face descend.
    //    - SÉLECTIONNÉ : l'anneau de focus manette par-dessus (`AnneauFocus`).
    //    - ACTIF (`actifPermanent`) : la pilule jaune posée DERRIÈRE le libellé.
    // ============================================================================================

    [DisallowMultipleComponent]
    public sealed class UI2BoutonClair : MonoBehaviour, IUI2MarqueDeSelectionLocale
    {
        /// <summary>
        /// Source of the flags LateUpdate reads; if empty, Awake and Rafraichir take the
        /// UI2ButtonStyle on the same object, and OnEnable subscribes to its onRefuse event.
        /// </summary>
        public UI2ButtonStyle style;

        [Tooltip("La surface de fond (pilule). Nulle pour un bouton fantôme / un onglet.")]
        public UI2Surface fond;

        [Tooltip("La pilule jaune de l'état ACTIF (onglet courant). Éteinte au repos.")]
        public UI2Surface actif;

        [Tooltip("L'anneau de focus manette. Éteint au repos.")]
        public UI2Surface anneau;

        public TextMeshProUGUI libelle;

        public Image pictogramme;

        [Tooltip("F8 (carte profil) : le fond est une SURFACE hote (la carte) — il glisse au survol mais ne se grise jamais.")]
        public bool fondReste;

        [Tooltip("V2 : la surface de CARTE qui se soulève au survol (brique de carte sans fond : son enfant `Cadre`).")]
        public UI2Surface cadre;

        /// <summary>
        /// Child name looked up by DecouvrirLeCadre, only when neither fond nor cadre is assigned.
        /// </summary>
        public const string NomDuCadre = "Cadre";

        [Tooltip("R2C : la surface qui se soulève AVEC le cadre (la bande de nom d'une carte). Découverte si nulle.")]
        public UI2Surface suiveurDuCadre;

        [Tooltip("Refusé = inerte sans grisage, SAUF sur une face jaune (CTA) qui s'estompe toujours " +
                 "(audit A8 / D30) — la notice porte la raison.")]
        public bool inerteSansGrisage;

        /// <summary>
        /// Any value other than Aucun makes LateUpdate skip the style flags and call Rafraichir,
        /// which also scales the button to 0.95 for Presse and 1 otherwise.
        /// </summary>
        [Tooltip("Planche vivante : l'état peint quoi que dise le style. Aucun = le jeu.")]
        public EtatForce etatForce;

        /// <summary>
        /// In Rafraichir, Selectionne lights the active pill and Focus shows the focus ring; Survol
        /// and Presse both count as hovered.
        /// </summary>
        public enum EtatForce { Aucun, Normal, Survol, Presse, Selectionne, Focus, Desactive }

        /// <summary>
        /// Background grey levels: the first two apply on a yellow face or under a lit active pill,
        /// the 0.96 one on every other background; a UI2TeinteDeFond on the object replaces all
        /// three.
        /// </summary>
        public const float BlancRepos = 1f;
        public const float BlancSurvol = 1f;
        public const float BlancReposClair = 0.96f;

        [Tooltip("Encre du libellé et du pictogramme (jeton). Alpha 0,5 quand le bouton est désactivé.")]
        public Color encre = UI2Clair.Encre;

        [Tooltip("AJUSTER J3 : encre d'une entrée INACTIVE (alpha 0 = l'encre `encre`, le défaut du parc).")]
        public Color encreInactive = new Color(0f, 0f, 0f, 0f);

        [Tooltip("AJUSTER J3 : encre d'une entrée GRISÉE, alpha compris (alpha 0 = l'encre au demi-alpha, le défaut du parc).")]
        public Color encreDesactivee = new Color(0f, 0f, 0f, 0f);

        [Tooltip("1.5.1 : encre AU SURVOL d'une entrée utilisable (alpha 0 = inchangée, le défaut du parc).")]
        public Color encreSurvol = new Color(0f, 0f, 0f, 0f);

        // Dernier état peint (bits) : évite de repeindre quand rien ne change.
        private int etatPeint = -1;
        /// <summary>
        /// Children that follow the face offset; filled once, on the first PoserLeContenuALaFace
        /// call, and not rebuilt afterwards.
        /// </summary>
        private readonly List<RectTransform> contenuDuBouton = new List<RectTransform>();
        /// <summary>
        /// The three lists run in parallel by index: a faded graphic, its alpha before fading, and
        /// the alpha read back after fading.
        /// </summary>
        private readonly List<Graphic> artDuContenu = new List<Graphic>();
        private readonly List<float> alphasDeReposDeLArt = new List<float>();
        private readonly List<float> alphasEstompesDeLArt = new List<float>();

        public bool MarqueDeSelectionActive => anneau != null && anneau.gameObject != null;

        private Selectable selectable;
        private Tween survolTween;
        private Tween anneauTween;
        private Tween forceDuFond;
        private Tween forceDeLActif;
        private Tween forceDuCadre;
        private Tween forceDuSuiveur;
        private Tween brillanceTween;
        /// <summary>
        /// Vertical offset currently applied to the content; PoserLeContenuALaFace moves children
        /// by the difference from it, so repeated calls never add up.
        /// </summary>
        private float decalageDuContenu;
        /// <summary>
        /// Cached on the first SuivreLaFace call that finds the background active.
        /// </summary>
        private Graphic graphiqueDuFond;

        /// <summary>
        /// Set on the first PoserLeContenuALaFace call so contenuDuBouton is gathered only once.
        /// </summary>
        private bool contenuDecouvert;

        // F1 (A8) : un bouton REFUSÉ se secoue et joue un court flash rouge sur son fond.
        private bool refusAbonne;
        private Tween flashDeRefus;
        /// <summary>
        /// Counters raised each time a refusal plays (shake or flash) and each time a flash starts.
        /// </summary>
        public int RefusJoues { get; private set; }
        public int FlashsDeRefus { get; private set; }
        private UI2HoteDEcran hoteDEcran;

        /// <summary>Contraste minimal de l'encre de survol sur le verre du panneau pour qu'elle colore aussi le texte.</summary>
        public const float ContrasteDuTexteMin = 4.5f;

        /// <summary>
        /// Whether this component added the underline, so PoserLeTraitDuSurvol toggles the font
        /// style bit only on a change.
        /// </summary>
        [System.NonSerialized]
        private bool traitPose;
        private bool artEstompe;
        /// <summary>
        /// Alpha multiplier for faded content art: an alpha of 0.8 becomes 0.4.
        /// </summary>
        public const float ArtEstompe = 0.5f;
        private UI2TeinteDeFond teinteDeFond;
        /// <summary>
        /// Set after the first lookup so a missing UI2TeinteDeFond is not searched for again.
        /// </summary>
        private bool teinteCherchee;

        /// <summary>
        /// Raised once per ring pop and once per shine sweep actually started.
        /// </summary>
        public int PopsDAnneau { get; private set; }
        public int Brillances { get; private set; }

        /// <summary>
        /// The global motion float scales hover and selection lift; the three material properties
        /// give each state's offset of the face.
        /// </summary>
        private static readonly int IdMouvementGlobal = Shader.PropertyToID("_UI2Mouvement");
        private static readonly int IdSurvolLevee = Shader.PropertyToID("_SurvolLevee");
        private static readonly int IdPresseDescente = Shader.PropertyToID("_PresseDescente");
        private static readonly int IdSelectionLevee = Shader.PropertyToID("_SelectionLevee");

        // ===========================================================================================

        private void Awake()
        {
            // Either may be null; every later use checks for it.
            TryGetComponent(out selectable);
            if (style == null) TryGetComponent(out style);
            // Runs again in Rafraichir so edits made outside play are picked up.
            DecouvrirLeCadre();
        }

        /// <summary>Sans fond ni cadre posé, le cadre est l'enfant `Cadre` ; le suiveur est la bande de nom de la carte.</summary>
        private void DecouvrirLeCadre()
        {
            // A button with its own background or an assigned frame never takes the child frame.
            if (fond == null && cadre == null)
            {
                Transform trouve = transform.Find(NomDuCadre);
                if (trouve != null) trouve.TryGetComponent(out cadre);
            }
            // The follower comes from the name strip of a UI2CarteBoutique on the same object, and
            // only when a frame exists and no follower is set.
            if (cadre != null && suiveurDuCadre == null && TryGetComponent(out UI2CarteBoutique carte) && carte.bandeNomClair != null)
                carte.bandeNomClair.TryGetComponent(out suiveurDuCadre);
        }

        /// <summary>
        /// Le bouton CHERCHE SA FACE : à chaque image (LateUpdate) il lit le décalage RÉEL du
        /// matériau du fond et GLISSE son contenu du même décalage signé.
        /// </summary>
        private void SuivreLaFace()
        {
            // Without an active background there is no face to follow, so the content returns to
            // offset zero once and stays there.
            if (fond == null || !fond.isActiveAndEnabled)
            {
                if (decalageDuContenu != 0f) PoserLeContenuALaFace(0f);
                return;
            }
            float decalage = 0f;
            // Le graphique du fond est mis en cache au premier appel.
            if (graphiqueDuFond == null) fond.TryGetComponent(out graphiqueDuFond);
            Material materiau = graphiqueDuFond != null ? graphiqueDuFond.materialForRendering : null;
            if (materiau != null)
            {
                // Lift on hover or selection scales with state strength and global motion: a lift
                // of 4 with strength 0.5 and motion 1 gives 2 units up.
                float mouvement = Mathf.Clamp01(Shader.GetGlobalFloat(IdMouvementGlobal));
                if (fond.etat == UI2Relief.Etat.Survol && materiau.HasProperty(IdSurvolLevee))
                    decalage = materiau.GetFloat(IdSurvolLevee) * fond.ForceDeLEtat * mouvement;
                else if (fond.etat == UI2Relief.Etat.Selectionne && materiau.HasProperty(IdSelectionLevee))
                    decalage = materiau.GetFloat(IdSelectionLevee) * fond.ForceDeLEtat * mouvement;
                else if (fond.etat == UI2Relief.Etat.Presse && materiau.HasProperty(IdPresseDescente))
                    decalage = -materiau.GetFloat(IdPresseDescente);
            }
            // Changes of 0.01 or less are ignored to avoid moving the layout every frame for
            // noise.
            if (Mathf.Abs(decalage - decalageDuContenu) > 0.01f) PoserLeContenuALaFace(decalage);
        }

        private void PoserLeContenuALaFace(float decalage)
        {
            if (!contenuDecouvert)
            {
                contenuDecouvert = true;
                for (int i = 0; i < transform.childCount; i++)
                {
                    Transform enfant = transform.GetChild(i);
                    // The surface layers move through their own shader, so shifting them here
                    // would move them twice.
                    if (enfant == (fond != null ? fond.transform : null)) continue;
                    if (enfant == (actif != null ? actif.transform : null)) continue;
                    if (enfant == (anneau != null ? anneau.transform : null)) continue;
                    if (enfant == (cadre != null ? cadre.transform : null)) continue;
                    if (enfant == (suiveurDuCadre != null ? suiveurDuCadre.transform : null)) continue;
                    // A child named Cerne is also left in place.
                    if (enfant.name == "Cerne") continue; // décor de planche : il ne remue pas
                    if (enfant is RectTransform contenu)
                        contenuDuBouton.Add(contenu);
                }
            }
            // Only the difference is applied: going from 2 to -1 moves each child by -3.
            float delta = decalage - decalageDuContenu;
            for (int i = 0; i < contenuDuBouton.Count; i++)
                if (contenuDuBouton[i] != null) contenuDuBouton[i].anchoredPosition += new Vector2(0f, delta);
            decalageDuContenu = decalage;
        }

        private void OnEnable()
        {
            // Forces the next PeindreSi to repaint even if the state matches the last one painted
            // before disabling.
            etatPeint = -1;
            if (style != null && !refusAbonne)
            {
                // F1 (A8) : le refus est POSÉ par le style — le secouement et le flash du fond
                // s'abonnent SUR LE STYLE de ce bouton.
                style.onRefuse += JouerLeRefus;
                refusAbonne = true;
            }
        }

        /// <summary>F1 (A8) : l'action est REFUSÉE — le bouton SE SECOUE et son fond JOUE un
        /// court flash rouge.</summary>
        private void JouerLeRefus(UI2ButtonStyle refuse)
        {
            // A refusal counts when either the shake or the flash actually started.
            bool secoue = UI2Motion.Secouer((RectTransform)transform, gameObject) != null;
            bool flashe = FlasherLeRefus();
            if (secoue || flashe) RefusJoues++;
        }

        private bool FlasherLeRefus()
        {
            Image image = fond != null ? fond.GetComponent<Image>() : GetComponent<Image>();
            float duree = UI2Motion.DureeClaire(0.12f);
            // No flash without an image, or when UI2Motion says this duration should be set
            // without animating.
            if (image == null || UI2Motion.PoserSansAnimer(duree)) return false;
            // Completing a running flash first restores the rest colour, so the colour read next
            // is not a half-red one.
            if (flashDeRefus != null && flashDeRefus.IsActive()) flashDeRefus.Complete();
            Color repos = image.color;
            // The flash colour is halfway between white and the danger colour, keeping the image's
            // current alpha.
            Color rouge = Color.Lerp(Color.white, UI2Clair.Danger, 0.5f);
            rouge.a = repos.a;
            Sequence sequence = UI2Motion.Sequence(gameObject);
            sequence.Append(image.DOColor(rouge, duree * 0.5f).SetEase(Ease.OutQuart));
            sequence.Append(image.DOColor(repos, duree * 0.5f).SetEase(Ease.InQuad));
            // After the flash the next frame repaints, so the normal background tint is applied
            // again.
            sequence.OnComplete(() => etatPeint = -1);
            flashDeRefus = sequence;
            FlashsDeRefus++;
            return true;
        }

        private void OnDisable()
        {
            if (style != null && refusAbonne) style.onRefuse -= JouerLeRefus;
            refusAbonne = false;
            // Returns content to rest so a later enable does not start from a shifted position.
            PoserLeContenuALaFace(0f);
            if (survolTween != null && survolTween.IsActive()) survolTween.Kill();
            survolTween = null;
            if (anneauTween != null && anneauTween.IsActive()) anneauTween.Kill();
            anneauTween = null;
            // The ring may be disabled mid-pop, so its scale is reset here.
            if (anneau != null) anneau.transform.localScale = Vector3.one;
            TuerEtPoser(ref forceDuFond, fond);
            TuerEtPoser(ref forceDeLActif, actif);
            TuerEtPoser(ref forceDuCadre, cadre);
            TuerEtPoser(ref forceDuSuiveur, suiveurDuCadre);
            if (brillanceTween != null && brillanceTween.IsActive()) brillanceTween.Kill();
            brillanceTween = null;
            // Clears any shine left by an interrupted sweep.
            if (fond != null) fond.PoserLaBrillance(0f);
        }

        /// <summary>
        /// Kills a surface tween and leaves the surface at full state strength, the resting value
        /// Transiter also ends on.
        /// </summary>
        private static void TuerEtPoser(ref Tween tween, UI2Surface surface)
        {
            if (tween != null && tween.IsActive()) tween.Kill();
            tween = null;
            if (surface != null) surface.PoserLaForceDeLEtat(1f);
        }

        // ===========================================================================================

        private void LateUpdate()
        {
            // Publishes motion values to shaders before SuivreLaFace reads the global motion
            // float.
            UI2Motion.PublierAuxShaders();
            if (hoteDEcran.EstCache(this)) return;
            SuivreLaFace();
            // A forced state bypasses the style and goes through Rafraichir, which also sets
            // scale.
            if (etatForce != EtatForce.Aucun) { Rafraichir(); return; }
            bool usable = selectable == null || selectable.interactable;
            bool survol = style != null && style.IsHovered;
            bool selectionne = style != null && style.IsSelected;
            bool act = style != null && (style.actifPermanent || style.ongletActif);
            bool arme = style != null && style.facePleinePermanente;
            bool presse = style != null && style.EstEnfonce;
            // Here the ring also needs AnneauPermis; Rafraichir passes the selection as is.
            PeindreSi(usable, survol, selectionne && AnneauPermis, act, arme, presse);
        }

        /// <summary>L'anneau de focus n'est permis en jeu que si le focus est visible (manette / clavier).</summary>
        public static bool AnneauPermis => !Application.isPlaying || UI2Peripherique.FocusVisible;

        /// <summary>
        /// Callable from outside LateUpdate; it finds its components and the frame again before
        /// painting.
        /// </summary>
        public void Rafraichir()
        {
            if (selectable == null) TryGetComponent(out selectable);
            if (style == null) TryGetComponent(out style);
            DecouvrirLeCadre();
            // With a forced state the button is usable unless forced to Desactive; otherwise an
            // absent Selectable counts as usable.
            bool usable = etatForce != EtatForce.Desactive && (etatForce != EtatForce.Aucun || selectable == null || selectable.interactable);
            bool survol = etatForce == EtatForce.Aucun ? (style != null && style.IsHovered) : (etatForce == EtatForce.Survol || etatForce == EtatForce.Presse);
            bool selectionne = etatForce == EtatForce.Aucun ? (style != null && style.IsSelected) : (etatForce == EtatForce.Focus);
            bool act = etatForce == EtatForce.Aucun ? (style != null && (style.actifPermanent || style.ongletActif)) : (etatForce == EtatForce.Selectionne);
            bool arme = etatForce == EtatForce.Aucun && style != null && style.facePleinePermanente;
            bool presse = etatForce == EtatForce.Aucun ? (style != null && style.EstEnfonce) : (etatForce == EtatForce.Presse);
            // Scale is written only for a forced state and only when it differs by more than
            // 0.0001.
            float gabarit = etatForce == EtatForce.Presse ? 0.95f : 1f;
            if (etatForce != EtatForce.Aucun && Mathf.Abs(transform.localScale.x - gabarit) > 0.0001f)
                transform.localScale = new Vector3(gabarit, gabarit, 1f);
            PeindreSi(usable, survol, selectionne, act, arme, presse);
        }

        /// <summary>
        /// Computes the ink from the flags, then paints only when the state mask or label colour
        /// changed.
        /// </summary>
        private void PeindreSi(bool usable, bool survol, bool selectionne, bool act, bool arme, bool presse)
        {
            // Inerte sans grisage : le bouton refusé se peint comme utilisable, sauf sur une face jaune.
            if (inerteSansGrisage && !usable && (fond == null || !EstUneFaceJaune(fond.preset)))
            {
                usable = true;
                survol = false;
                selectionne = false;
                presse = false;
            }
            // One bit per flag: usable and hovered gives 1|2 = 3; adding pressed gives 35.
            int etat = (usable ? 1 : 0) | (survol ? 2 : 0) | (selectionne ? 4 : 0) | (act ? 8 : 0) | (arme ? 16 : 0) | (presse ? 32 : 0);
            // A custom ink wins over the token; EncreEffective picks the ink for yellow faces.
            Color encreDeBase = !act && !arme && encreInactive.a > 0f ? encreInactive : EncreEffective(act || arme);
            bool pleine = usable || act || arme;
            // Example: an unusable, inactive button with the default ink gets that ink at alpha
            // 0.5.
            Color voulue = !pleine && encreDesactivee.a > 0f ? encreDesactivee : new Color(encreDeBase.r, encreDeBase.g, encreDeBase.b, pleine ? 1f : 0.5f);
            Color encreDuTexte = voulue;
            bool survole = usable && (survol || presse);
            if (survole && encreSurvol.a > 0f)
            {
                voulue = encreSurvol;
                if (EncreDeTexteLisible(encreSurvol)) encreDuTexte = encreSurvol;
            }
            // The hover underline applies only to bare text buttons: no background, no frame, not
            // a tab and not a rail entry.
            bool trait = survole && fond == null && cadre == null && libelle != null && EstUnLienDeTexte();
            // Comparing the label colour too repaints when something else has recoloured the
            // label.
            if (etat == etatPeint && (libelle == null || libelle.color == encreDuTexte)) return;
            bool premierePeinture = etatPeint < 0;
            etatPeint = etat;
            Peindre(usable, survol, selectionne, act, arme, presse, voulue, premierePeinture);
            if (libelle != null)
            {
                // Overrides the colour Peindre gave the label, which differs when the hover ink
                // was too faint for text.
                libelle.color = encreDuTexte;
                PoserLeTraitDuSurvol(trait);
            }
        }

        private bool EstUnLienDeTexte()
        {
            // A tab variant or a UI2EntreeDeRail on the object means this is not a plain text
            // link.
            return (style == null || style.variant != UI2ButtonStyle.Variant.Onglet) && GetComponent<UI2EntreeDeRail>() == null;
        }

        public static bool EncreDeTexteLisible(Color encreDeTexte)
        {
            // Contrast is measured with the ink made opaque, against the panel glass tint, and
            // must reach 4.5.
            return UI2Clair.Boutique161.Contraste(new Color(encreDeTexte.r, encreDeTexte.g, encreDeTexte.b, 1f), UI2Clair.VerrePanneauTeinte) >= ContrasteDuTexteMin;
        }

        private void PoserLeTraitDuSurvol(bool trait)
        {
            if (trait == traitPose) return;
            traitPose = trait;
            // Only the underline bit is toggled, so other font styles set on the label are kept.
            libelle.fontStyle = trait ? libelle.fontStyle | FontStyles.Underline : libelle.fontStyle & ~FontStyles.Underline;
        }

        public bool TraitDuSurvolPose => traitPose;

        private Color EncreEffective(bool piluleAllumee)
        {
            // An ink differing from the token by more than 0.002 on any channel is kept as is.
            if (Mathf.Abs(encre.r - UI2Clair.Encre.r) > 0.002f || Mathf.Abs(encre.g - UI2Clair.Encre.g) > 0.002f || Mathf.Abs(encre.b - UI2Clair.Encre.b) > 0.002f)
                return encre;
            // On a lit pill or a yellow background the token ink is swapped for the ink made for
            // yellow.
            bool surJaune = (piluleAllumee && actif != null) || (fond != null && EstUneFaceJaune(fond.preset));
            return surJaune ? UI2Clair.PasseR2C.EncreSurJaune : encre;
        }

        public static bool EstUneFaceJaune(UI2Surface.Preset p)
        {
            return p == UI2Surface.Preset.PiluleJaune
                || p == UI2Surface.Preset.PiluleJauneXL
                || p == UI2Surface.Preset.TuileJaune
                || p == UI2Surface.Preset.PiluleDoree
                || p == UI2Surface.Preset.TuileDoree
                || p == UI2Surface.Preset.TuileDoreeNette
                || p == UI2Surface.Preset.HubOr;
        }

        /// <summary>
        /// Priority: unusable, then pressed, then hovered, then selected; pressed and hovered both
        /// set resolves to Presse.
        /// </summary>
        private static UI2Relief.Etat EtatDeSurface(bool usable, bool survol, bool selectionne, bool presse)
        {
            if (!usable) return UI2Relief.Etat.Desactive;
            if (presse) return UI2Relief.Etat.Presse;
            if (survol) return UI2Relief.Etat.Survol;
            return selectionne ? UI2Relief.Etat.Selectionne : UI2Relief.Etat.Normal;
        }

        private void PoserLAnneauSurSaFace()
        {
            UI2Surface.Preset voulu = fond != null && EstUneFaceJaune(fond.preset)
                ? UI2Surface.Preset.AnneauFocusSurJaune
                : UI2Surface.Preset.AnneauFocus;
            // Only the two focus ring presets are swapped; a ring with any other preset is left
            // alone.
            if ((anneau.preset == UI2Surface.Preset.AnneauFocus || anneau.preset == UI2Surface.Preset.AnneauFocusSurJaune)
                && anneau.preset != voulu)
                anneau.PoserLePreset(voulu, anneau.pilule);
        }

        private void Peindre(bool usable, bool survol, bool selectionne, bool act, bool arme, bool presse, Color voulue, bool premierePeinture)
        {
            bool allume = act || arme;
            if (actif != null && actif.gameObject.activeSelf != allume) actif.gameObject.SetActive(allume);

            // The ring shows only for a usable, selected button that is neither hovered nor
            // active.
            bool anneauVisible = selectionne && usable && !survol && !act;
            if (anneauVisible && anneau != null) PoserLAnneauSurSaFace();
            if (anneau != null && anneau.gameObject.activeSelf != anneauVisible)
            {
                anneau.gameObject.SetActive(anneauVisible);
                // No pop on the first paint, so the ring simply appears when the button is enabled
                // already focused.
                if (anneauVisible && !premierePeinture) PopperLAnneau();
            }

            if (libelle != null) libelle.color = voulue;
            // When the pill is lit the pictogram stays opaque whatever the ink alpha.
            if (pictogramme != null) pictogramme.color = allume ? new Color(voulue.r, voulue.g, voulue.b, 1f) : voulue;

            if (fond != null)
            {
                // fondReste keeps an unusable background in Normal instead of Desactive.
                UI2Relief.Etat etatDuFond = fondReste && !usable ? UI2Relief.Etat.Normal : EtatDeSurface(usable, survol, selectionne, presse);
                // True only when the background is entering Survol from a state other than Survol
                // or Presse, which starts the shine sweep.
                bool monte = etatDuFond == UI2Relief.Etat.Survol && fond.etat != UI2Relief.Etat.Survol && fond.etat != UI2Relief.Etat.Presse;
                Transiter(fond, etatDuFond, premierePeinture, ref forceDuFond);
                if (monte && !premierePeinture) BabrataVexrillance();
                Image image = fond.GetComponent<Image>();
                if (image != null)
                {
                    // Yellow backgrounds and lit pills use the white levels; others use the 0.96
                    // grey.
                    float blanc = (allume && actif != null) || EstUneFaceJaune(fond.preset)
                        ? (survol && usable ? BlancSurvol : BlancRepos)
                        : BlancReposClair;
                    Color cible = new Color(blanc, blanc, blanc, 1f);
                    UI2TeinteDeFond teinte = TeinteDeFond();
                    // A UI2TeinteDeFond replaces the grey with its own hover or rest colour.
                    if (teinte != null) cible = usable && (survol || presse) ? teinte.survol : teinte.repos;
                    GlisserLeFond(image, cible, premierePeinture);
                }
            }

            // The pill is moved between states only while lit; it is never put in Desactive or
            // Selectionne.
            if (actif != null && allume)
                Transiter(actif, EtatDeSurface(true, survol && usable, false, presse && usable), premierePeinture, ref forceDeLActif);

            if (cadre != null)
            {
                // The frame ignores selection and rests in Normal when unusable.
                UI2Relief.Etat etatDuCadre = !usable ? UI2Relief.Etat.Normal
                    : presse ? UI2Relief.Etat.Presse
                    : survol ? UI2Relief.Etat.Survol
                    : UI2Relief.Etat.Normal;
                Transiter(cadre, etatDuCadre, premierePeinture, ref forceDuCadre);
                if (suiveurDuCadre != null && suiveurDuCadre.isActiveAndEnabled)
                    Transiter(suiveurDuCadre, etatDuCadre, premierePeinture, ref forceDuSuiveur);
            }

            // Art fades only on an unusable yellow face; every other case restores it.
            EstomperLArtDuContenu(!usable && fond != null && EstUneFaceJaune(fond.preset));
        }

        /// <summary>Une face jaune refusée estompe l'art de son `Contenu` (hors libellé, pictogramme et textes) ; l'alpha de repos est rendu ensuite.</summary>
        private void EstomperLArtDuContenu(bool estomper)
        {
            // Runs only when the faded state changes, so alphas are never halved twice.
            if (estomper == artEstompe) return;
            artEstompe = estomper;
            if (!estomper)
            {
                for (int i = 0; i < artDuContenu.Count; i++)
                {
                    Graphic art = artDuContenu[i];
                    if (art == null) continue;
                    Color couleur = art.color;
                    // An alpha is restored only if it still equals the faded value, so colours
                    // changed by others meanwhile are kept.
                    if (Mathf.Approximately(couleur.a, alphasEstompesDeLArt[i]))
                    {
                        couleur.a = alphasDeReposDeLArt[i];
                        art.color = couleur;
                    }
                }
                artDuContenu.Clear();
                alphasDeReposDeLArt.Clear();
                alphasEstompesDeLArt.Clear();
                return;
            }
            artDuContenu.Clear();
            alphasDeReposDeLArt.Clear();
            alphasEstompesDeLArt.Clear();
            Transform contenu = transform.Find("Contenu");
            if (contenu == null) return;
            // Includes inactive children, so art hidden now is faded too.
            contenu.GetComponentsInChildren(true, artDuContenu);
            for (int i = artDuContenu.Count - 1; i >= 0; i--)
            {
                Graphic art = artDuContenu[i];
                // Walks backwards so removing entries does not skip the next one.
                if (art == libelle || art == pictogramme || art is TMP_Text) artDuContenu.RemoveAt(i);
            }
            for (int i = 0; i < artDuContenu.Count; i++)
            {
                Color couleur = artDuContenu[i].color;
                alphasDeReposDeLArt.Add(couleur.a);
                couleur.a *= ArtEstompe;
                artDuContenu[i].color = couleur;
                // The faded alpha is read back after assignment, so the later comparison uses the
                // value actually stored.
                alphasEstompesDeLArt.Add(artDuContenu[i].color.a);
            }
        }

        /// <summary>
        /// Moves a surface to a state, animating only the rise into Survol and the fall from Survol
        /// to Normal; all other changes are instant.
        /// </summary>
        private void Transiter(UI2Surface surface, UI2Relief.Etat voulu, bool saut, ref Tween tween)
        {
            if (surface == null) return;
            if (tween != null && tween.IsActive()) tween.Kill();
            tween = null;
            float dureeMontee = UI2Motion.DureeClaire(0.1f);
            float dureeDescente = UI2Motion.DureeClaire(0.08f);
            // A first paint or edit-time call never animates.
            bool anime = !saut && Application.isPlaying;

            if (voulu == UI2Relief.Etat.Survol)
            {
                if (surface.etat != UI2Relief.Etat.Survol)
                {
                    bool depuisPresse = surface.etat == UI2Relief.Etat.Presse;
                    surface.PoserLEtat(UI2Relief.Etat.Survol);
                    // Entering Survol starts strength at 0 to grow, except from Presse, where it
                    // starts full.
                    surface.PoserLaForceDeLEtat(anime && dureeMontee > 0f && !depuisPresse ? 0f : 1f);
                }
                float reste = 1f - surface.ForceDeLEtat;
                if (!anime || dureeMontee <= 0f || reste <= 0.001f)
                {
                    surface.PoserLaForceDeLEtat(1f);
                    return;
                }
                UI2Surface montee = surface;
                // Duration scales with the strength left to gain: 0.1 s with strength 0.4 gives
                // 0.06 s.
                tween = DOTween.To(() => montee.ForceDeLEtat, montee.PoserLaForceDeLEtat, 1f, dureeMontee * reste)
                    .SetEase(Ease.OutQuart)
                    .SetUpdate(true)
                    .SetLink(gameObject, LinkBehaviour.KillOnDestroy);
                return;
            }

            // Falling from Survol to Normal fades the strength out first and keeps the Survol
            // state meanwhile.
            if (voulu == UI2Relief.Etat.Normal && surface.etat == UI2Relief.Etat.Survol && anime && dureeDescente > 0f && surface.ForceDeLEtat > 0.001f)
            {
                UI2Surface descente = surface;
                tween = DOTween.To(() => descente.ForceDeLEtat, descente.PoserLaForceDeLEtat, 0f, dureeDescente * descente.ForceDeLEtat)
                    .SetEase(Ease.InQuad)
                    .SetUpdate(true)
                    .SetLink(gameObject, LinkBehaviour.KillOnDestroy)
                    .OnComplete(() =>
                    {
                        // The state switches to Normal only when the fade ends, then strength is
                        // reset to full.
                        descente.PoserLEtat(UI2Relief.Etat.Normal);
                        descente.PoserLaForceDeLEtat(1f);
                    });
                return;
            }

            // Every other change, or an unanimated one, is set at full strength at once.
            surface.PoserLEtat(voulu);
            surface.PoserLaForceDeLEtat(1f);
        }

        private void BabrataVexrillance()
        {
            // Sweeps only in play, on a background that carries a shine not driven automatically,
            // and only in the default motion regime.
            if (fond == null || !Application.isPlaying || !fond.PorteUneBrillance || fond.BrillanceAutomatique || UI2Motion.RegimeClair != default)
                return;
            if (brillanceTween != null && brillanceTween.IsActive()) brillanceTween.Kill();
            UI2Surface balayee = fond;
            // Starts just above zero; zero is the value used here and in OnDisable to clear the
            // shine.
            float phase = 0.0001f;
            balayee.PoserLaBrillance(phase);
            // A 0.5 s sweep from the start phase to 1, then the shine is cleared on completion.
            brillanceTween = DOTween.To(() => phase, valeur =>
                {
                    phase = valeur;
                    balayee.PoserLaBrillance(valeur);
                }, 1f, 0.5f)
                .SetEase(Ease.OutQuart)
                .SetUpdate(true)
                .SetLink(gameObject, LinkBehaviour.KillOnDestroy)
                .OnComplete(() => balayee.PoserLaBrillance(0f));
            Brillances++;
        }

        private UI2TeinteDeFond TeinteDeFond()
        {
            if (!teinteCherchee)
            {
                // Looked up once; the cached result, even null, is reused afterwards.
                teinteDeFond = GetComponent<UI2TeinteDeFond>();
                teinteCherchee = true;
            }
            return teinteDeFond;
        }

        private void GlisserLeFond(Image image, Color cible, bool saut)
        {
            // Any running tint tween is stopped so two tweens never fight over the image colour.
            if (survolTween != null && survolTween.IsActive()) survolTween.Kill();
            survolTween = null;
            float duree = UI2Motion.DureeClaire(0.1f);
            // On a first paint, or when UI2Motion says to set without animating, the colour is set
            // at once.
            if (saut || UI2Motion.PoserSansAnimer(duree))
            {
                image.color = cible;
                return;
            }
            survolTween = image.DOColor(cible, duree)
                .SetEase(Ease.OutQuart)
                .SetUpdate(true)
                .SetLink(gameObject, LinkBehaviour.KillOnDestroy);
        }

        /// <summary>L'anneau APPARAÎT en popant : il part légèrement agrandi et revient à l'échelle 1.</summary>
        private void PopperLAnneau()
        {
            if (anneauTween != null && anneauTween.IsActive()) anneauTween.Kill();
            anneauTween = null;
            Transform transformDeLAnneau = anneau.transform;
            float duree = UI2Motion.DureeClaire(0.16f);
            float echelle = UI2Motion.EchelleClaire(1.06f);
            // Scale starts at 1 so an early return leaves the ring at rest.
            transformDeLAnneau.localScale = Vector3.one;
            // Skipped when motion disables the animation or the scale factor comes back as 1.
            if (UI2Motion.PoserSansAnimer(duree) || echelle == 1f) return;
            transformDeLAnneau.localScale = new Vector3(echelle, echelle, 1f);
            // OutBack with overshoot 1.15 shrinks from the enlarged scale back to 1, slightly
            // passing it.
            anneauTween = transformDeLAnneau.DOScale(1f, duree)
                .SetEase(Ease.OutBack, 1.15f)
                .SetUpdate(true)
                .SetLink(gameObject, LinkBehaviour.KillOnDestroy);
            PopsDAnneau++;
        }
    }
}
