/*
 * Turns a showcase model around its vertical axis in response to pointer drags, the right gamepad
 * stick and scripted impulses, with inertia after release and an optional glide back to the front.
 * Drag handlers set the angle and speed directly. Update then runs inertia, idle auto-spin, a
 * requested return or an automatic return, in that order of priority, and does nothing while a
 * drag is under way. Every change goes through Appliquer, which writes the origin pose combined
 * with the angle onto the model. Unused pointer events, and mostly vertical drags inside a
 * ScrollRect, are passed up to the parent.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2CreatureRotation :
        MonoBehaviour,
        IInitializePotentialDragHandler,
        IBeginDragHandler,
        IDragHandler,
        IEndDragHandler,
        IPointerDownHandler,
        IPointerUpHandler,
        IPointerClickHandler,
        IScrollHandler
    {
        public const string NomDeLaZone = "ZoneDeRotation";
        public const float SeuilDeGlissement = 8f;
        public const float TourComplet = 360f;
        public const float DecelerationSecondes = 2f;
        public const float RetourApresSecondes = 4f;
        public const float VitesseDuRetour = 90f;
        public const float VitesseDuRetourDemande = 540f;
        public const float SensDuGlissement = -1f;
        public bool retourAutomatique = true;
        public Transform modele;
        public RectTransform boite;
        public float vitesseAutomatique;
        public Quaternion poseDOrigine = Quaternion.identity;
        private bool retourDemande;
        public float Angle { get { return angle; } }
        /// <summary>
        /// Binds to a new model and clears all motion state, then applies the front pose at once.
        /// </summary>
        public void Reprendre(Transform nouveauModele, Quaternion pose, RectTransform emprise)
        {
            modele = nouveauModele;
            poseDOrigine = pose;
            boite = emprise;
            angle = 0f;
            vitesse = 0f;
            vitesseAuRelache = 0f;
            sansContact = 0f;
            enRotation = false;
            retourDemande = false;
            Appliquer();
        }
        /// <summary>
        /// Stops inertia so that Update brings the angle back to 0 at VitesseDuRetourDemande, or
        /// snaps it there when motion is reduced.
        /// </summary>
        public void RevenirDeFace()
        {
            vitesse = 0f;
            vitesseAuRelache = 0f;
            retourDemande = true;
        }
        public const float ImpulsionDuBouton = 180f;
        /// <summary>
        /// Ignored during a drag. With motion disabled, the model steps a quarter turn instead of
        /// spinning: from 0, Impulser(180) gives Repeat(0 - 90, 360) = 270. Otherwise the speed
        /// takes the swipe sign and decays to 0 over DecelerationSecondes.
        /// </summary>
        public void Impulser(float degresParSeconde)
        {
            if (modele == null || enRotation) return;
            sansContact = 0f;
            retourDemande = false;
            if (UI2Motion.RegimeClair == UI2Motion.Regime.Desactive)
            {
                vitesse = 0f;
                vitesseAuRelache = 0f;
                angle = Mathf.Repeat(
                    angle + UI2CreatureRotation.SensDuGlissement
                    * Mathf.Sign(degresParSeconde) * VitesseDuRetour,
                    TourComplet);
                Appliquer();
                return;
            }
            vitesse = UI2CreatureRotation.SensDuGlissement * degresParSeconde;
            vitesseAuRelache = vitesse;
        }
        public void PoserDeFace()
        {
            angle = 0f;
            vitesse = 0f;
            vitesseAuRelache = 0f;
            sansContact = 0f;
            retourDemande = false;
            Appliquer();
        }
        private void Update()
        {
            if (modele == null || enRotation) return;
            float dt = Time.unscaledDeltaTime;
            // Once the stick has been used, the shop motion setting decides, and only its full
            // setting allows motion. Before that, any setting except disabled allows it.
            bool acharner = mouvementBoutique ? UI2Motion.RegimeBoutique == UI2Motion.Regime.Complet : UI2Motion.RegimeClair != UI2Motion.Regime.Desactive;
            if (Mathf.Abs(vitesse) > 0.01f)
            {
                if (!acharner)
                {
                    vitesse = 0f;
                    return;
                }
                angle += vitesse * dt;
                // The slowdown rate is the release speed divided by DecelerationSecondes, so a
                // spin always stops after about 2 s. For example, released at 180°/s, it slows by
                // 90°/s² and turns about 180° more.
                vitesse = Mathf.MoveTowards(vitesse, 0f,
                    Mathf.Abs(vitesseAuRelache) / Mathf.Max(0.01f, DecelerationSecondes) * dt);
                sansContact = 0f;
                Appliquer();
                return;
            }
            if (Mathf.Abs(vitesseAutomatique) > 0.001f)
            {
                sansContact += dt;
                // Auto-spin waits until the model has been left alone for RetourApresSecondes, and
                // it takes the place of the return to the front.
                if (UI2Motion.DeplacementAutorise && sansContact >= RetourApresSecondes)
                {
                    angle = Mathf.Repeat(angle + vitesseAutomatique * dt, TourComplet);
                    Appliquer();
                }
                return;
            }
            // Within 0.05° of the front, the return is complete, so any pending request is
            // cleared.
            if (Mathf.Abs(Mathf.DeltaAngle(angle, 0f)) < 0.05f)
            {
                retourDemande = false;
                return;
            }
            sansContact += dt;
            if (retourDemande)
            {
                angle = acharner
                    ? Mathf.MoveTowardsAngle(angle, 0f, VitesseDuRetourDemande * dt)
                    : 0f;
                Appliquer();
                return;
            }
            // The automatic return waits for the same idle time as the auto-spin.
            if (!retourAutomatique || !acharner || sansContact < RetourApresSecondes) return;
            angle = Mathf.MoveTowardsAngle(angle, 0f, VitesseDuRetour * dt);
            Appliquer();
        }
        private void Appliquer()
        {
            if (modele == null) return;
            modele.localRotation = UI2PoseVitrine.AvecLacet(poseDOrigine, angle);
        }
        /// <summary>
        /// Sets shop motion mode even when the method returns early. Stick deflection under 0.2 is
        /// ignored. At full deflection the model turns 100°/s, and any stick input cancels inertia.
        /// </summary>
        public void PiloterAuStickDroit()
        {
            mouvementBoutique = true;
            var manette = Gamepad.current;
            if (modele == null || enRotation || manette == null) return;
            float x = manette.rightStick.x.ReadValue();
            if (Mathf.Abs(x) < 0.2f) return;
            UI2Peripherique.Poser(UI2Peripherique.Genre.Manette);
            angle = Mathf.Repeat(angle + SensDuGlissement * x * 100f * Time.unscaledDeltaTime, TourComplet);
            vitesse = 0f;
            sansContact = 0f;
            retourDemande = false;
            Appliquer();
        }
        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            Relayer(eventData, ExecuteEvents.initializePotentialDrag);
        }
        public void OnBeginDrag(PointerEventData eventData)
        {
            aTourneDepuisLAppui = false;
            var direction = eventData.position - eventData.pressPosition;
            // A drag goes to an enclosing ScrollRect when |dy| > |dx| / 0.6. With dx = 10 and dy =
            // 20, 20 > 16.7, so the view scrolls. The choice holds for the whole gesture until
            // OnEndDrag.
            bool dansLeParent = transform.parent != null
                && transform.parent.GetComponentInParent<UnityEngine.UI.ScrollRect>() != null
                && Mathf.Abs(direction.y) > Mathf.Abs(direction.x) / 0.6f;
            relaieAuParent = dansLeParent || modele == null;
            if (relaieAuParent)
            {
                Relayer(eventData, ExecuteEvents.beginDragHandler);
                return;
            }
            enRotation = true;
            vitesse = 0f;
            sansContact = 0f;
            retourDemande = false;
        }
        public void OnDrag(PointerEventData eventData)
        {
            if (relaieAuParent || !enRotation)
            {
                Relayer(eventData, ExecuteEvents.dragHandler);
                return;
            }
            float largeur = LargeurDeReference();
            // Skips frames where the reference rectangle has collapsed or is unset, instead of
            // dividing by its width.
            if (largeur <= 1f) return;
            float dt = Mathf.Max(0.0001f, Time.unscaledDeltaTime);
            // Dragging across the full width of the reference rectangle makes one full turn: with
            // a 400 px width, a 100 px drag to the right gives -90°. The per-frame speed becomes
            // the inertia on release.
            float delta = SensDuGlissement * eventData.delta.x / largeur * TourComplet;
            angle += delta;
            vitesse = delta / dt;
            aTourneDepuisLAppui = true;
            Appliquer();
        }
        public void OnEndDrag(PointerEventData eventData)
        {
            if (relaieAuParent || !enRotation)
            {
                Relayer(eventData, ExecuteEvents.endDragHandler);
                relaieAuParent = false;
                return;
            }
            enRotation = false;
            // Update slows the spin at a rate fixed by this release speed.
            vitesseAuRelache = vitesse;
            sansContact = 0f;
        }
        public void OnPointerDown(PointerEventData eventData)
        {
            Relayer(eventData, ExecuteEvents.pointerDownHandler);
        }
        public void OnPointerUp(PointerEventData eventData)
        {
            Relayer(eventData, ExecuteEvents.pointerUpHandler);
        }
        public void OnPointerClick(PointerEventData eventData)
        {
            // A click that ends a rotating drag is swallowed, so the parent never sees it.
            if (aTourneDepuisLAppui)
            {
                aTourneDepuisLAppui = false;
                return;
            }
            // A double-click returns the model to the front only when the automatic return is off.
            if (!retourAutomatique && eventData != null && eventData.clickCount >= 2)
            {
                RevenirDeFace();
                return;
            }
            Relayer(eventData, ExecuteEvents.pointerClickHandler);
        }
        public void OnScroll(PointerEventData eventData)
        {
            Relayer(eventData, ExecuteEvents.scrollHandler);
        }
        private float LargeurDeReference()
        {
            // Width in screen pixels, measured between the bottom-left and bottom-right world
            // corners; overlay canvases use a null camera.
            RectTransform rectangle = boite != null ? boite : transform as RectTransform;
            if (rectangle == null) return 0f;
            Vector3[] coins = new Vector3[4];
            rectangle.GetWorldCorners(coins);
            Canvas canvas = rectangle.GetComponentInParent<Canvas>();
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            Vector2 gauche = RectTransformUtility.WorldToScreenPoint(camera, coins[0]);
            Vector2 droite = RectTransformUtility.WorldToScreenPoint(camera, coins[3]);
            return Mathf.Abs(droite.x - gauche.x);
        }
        private void Relayer<T>(PointerEventData eventData, ExecuteEvents.EventFunction<T> quoi)
            where T : IEventSystemHandler
        {
            // ExecuteHierarchy starts at the parent and runs the first object above it that
            // handles the event, so a scroll view or button higher up still responds.
            var parent = transform.parent;
            if (parent == null) return;
            ExecuteEvents.ExecuteHierarchy(parent.gameObject, eventData, quoi);
        }
        /// <summary>
        /// Yaw offset from the origin pose, in degrees; only some paths wrap it into the 0 to 360
        /// range.
        /// </summary>
        private float angle;
        private float vitesse;
        /// <summary>
        /// Speed at release or impulse, held fixed so that it sets the slowdown rate.
        /// </summary>
        private float vitesseAuRelache;
        /// <summary>
        /// Seconds since the last touch, impulse or inertia frame; it gates the auto-spin and the
        /// automatic return.
        /// </summary>
        private float sansContact;
        private bool enRotation;
        private bool relaieAuParent;
        private bool aTourneDepuisLAppui;
        /// <summary>
        /// Set by PiloterAuStickDroit and not cleared by Reprendre.
        /// </summary>
        private bool mouvementBoutique;
    }
}
