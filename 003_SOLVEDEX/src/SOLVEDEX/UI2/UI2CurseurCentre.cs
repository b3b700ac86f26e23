/*
 * A Unity UI slider whose fill runs from the zero origin to the current value, so negatives fill
 * leftward and positives rightward. PoserLaPlage and PoserLaValeur change the range and value
 * without callbacks. Pointer drags pass through Set, which snaps and caps the value and raises
 * ValeurChangee; arrow keys only raise CranDemande and leave the value alone. LateUpdate redraws
 * every frame: the fill edges glide toward their targets, the origin marker is placed, and any
 * pulse started by Battre advances.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Slider anchored at the origin (0): negatives fill to the left, positives to the right.
    /// Left/right arrows do not move the value themselves; they ask for one step through
    /// CranDemande.
    /// </summary>
    public class UI2CurseurCentre : Slider, IPointerClickHandler
    {
        public RectTransform remplissage;
        public RectTransform repere;
        public const int Origine = 0;

        public event Action<int> CranDemande;
        public event Action GlisserCommence;
        public event Action<int> ValeurChangee;
        public event Action GlisserTermine;
        public event Action DoubleClic;
        public event Action FocusPerdu;

        /// <summary>
        /// A negative edge means no fill has been drawn yet, so the next LateUpdate places the fill
        /// at once instead of gliding from -1.
        /// </summary>
        float bordBas = -1f;
        float bordHaut = -1f;
        /// <summary>
        /// Negative means no pulse is running; Battre sets it to 0, and AvancerLeBattement counts
        /// it up in seconds.
        /// </summary>
        float battement = -1f;
        /// <summary>
        /// The real upper bound requested. It can sit below maxValue: PoserLaPlage(5, 5) sets
        /// maxValue to 6 but plafond to 5, so drags stop at 5.
        /// </summary>
        float plafond = float.MaxValue;
        bool pointeurActif;
        public int Valeur { get { return Mathf.RoundToInt(value); } }
        public bool GesteDePointeurEnCours { get { return pointeurActif; } }

        public float OrigineNormalisee
        {
            get
            {
                // An empty or near-empty range puts the origin at the left edge.
                if (maxValue - minValue <= 0.0001f) return 0f;
                // Range -10..30 puts the origin at 0.25; a range of 3..8 clamps it to 0.
                return Mathf.Clamp01(Mathf.InverseLerp(minValue, maxValue, Origine));
            }
        }

        public bool OrigineInterieure
        {
            get
            {
                float o = OrigineNormalisee;
                // The marker is needed only when zero lies strictly inside the track; at either
                // end, the fill already starts from that edge.
                return o > 0.001f && o < 0.999f;
            }
        }

        public void PoserLaPlage(int minimum, int maximum)
        {
            int actuel = Valeur;
            wholeNumbers = true;
            if (maximum < minimum) maximum = minimum;
            plafond = maximum;
            // The slider needs minValue below maxValue, so an empty range becomes one unit wide.
            float max = maximum > minimum ? maximum : minimum + 1;
            if (!Mathf.Approximately(minValue, minimum) || !Mathf.Approximately(maxValue, max))
            {
                minValue = minimum;
                maxValue = max;   // minValue must stay below maxValue
            }
            // The previous value is kept, clamped to the requested bounds rather than the widened
            // max, with no callback.
            SetValueWithoutNotify(Mathf.Clamp(actuel, minimum, maximum));
        }

        public void PoserLaValeur(int valeur, bool immediat)
        {
            SetValueWithoutNotify(Mathf.Clamp(valeur, minValue, maxValue));
            // Resetting the edge sentinel makes the next frame draw the fill without gliding.
            if (immediat) bordBas = -1f;   // the next frame sets the fill without gliding
        }

        public void Battre()
        {
            battement = 0f;
        }

        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || eventData == null)
            {
                base.OnMove(eventData);
                return;
            }

            // Left and right are consumed here so the base slider never steps the value itself;
            // other directions keep normal navigation.
            switch (eventData.moveDir)
            {
                case MoveDirection.Right:
                    eventData.Use();
                    if (CranDemande != null) CranDemande(1);
                    break;
                case MoveDirection.Left:
                    eventData.Use();
                    if (CranDemande != null) CranDemande(-1);
                    break;
                default:
                    base.OnMove(eventData);
                    break;
            }
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            // The gesture is flagged before base.OnPointerDown, so a value set by that press
            // already goes through the snapping in Set.
            if (eventData != null && eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable())
            {
                pointeurActif = true;
                if (GlisserCommence != null) GlisserCommence();
            }
            base.OnPointerDown(eventData);
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            // The gesture ends after the base handler, so GlisserTermine fires once the final
            // value is in place.
            TerminerLeGesteDePointeur();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null || eventData.clickCount < 2 || !IsActive() || !IsInteractable()) return;
            if (DoubleClic != null) DoubleClic();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            // When UI2MenuBase.EstSousUnHubCache is true for this slider, the deselect is ignored:
            // the base handler does not run and FocusPerdu is not raised.
            if (UI2MenuBase.EstSousUnHubCache(this)) return;
            base.OnDeselect(eventData);
            if (FocusPerdu != null) FocusPerdu();
        }

        protected override void OnDisable()
        {
            // A slider disabled mid-drag still raises GlisserTermine, so listeners are not left
            // waiting.
            TerminerLeGesteDePointeur();
            base.OnDisable();
        }

        protected override void Set(float input, bool sendCallback = true)
        {
            float aConserver = input;
            // Only user drags are snapped; SetValueWithoutNotify calls Set with sendCallback
            // false, so values set in code are kept as given.
            if (sendCallback && pointeurActif)
            {
                // while the pointer is down the value is snapped
                aConserver = Mathf.Clamp(UI2AjustementBrouillon.Aimanter(Mathf.RoundToInt(input)), minValue, Mathf.Min(maxValue, plafond));
            }

            int dernier = Valeur;
            base.Set(aConserver, sendCallback);
            // ValeurChangee fires only during a pointer gesture, and only when the rounded value
            // actually changed.
            if (sendCallback && pointeurActif && Valeur != dernier && ValeurChangee != null) ValeurChangee(Valeur);
        }

        void TerminerLeGesteDePointeur()
        {
            if (!pointeurActif) return;
            pointeurActif = false;
            if (GlisserTermine != null) GlisserTermine();
        }

        void LateUpdate()
        {
            // Outside play mode, the fill is always placed at once.
            PoserLeRemplissage(bordBas < 0f || !Application.isPlaying);
            PoserLeRepere();
            AvancerLeBattement();
        }

        /// <summary>Fills from the origin toward the current number; the edges glide.</summary>
        public void PoserLeRemplissage(bool immediat)
        {
            if (remplissage == null) return;

            float origine = OrigineNormalisee;
            float courant = normalizedValue;
            float basCible = Mathf.Min(origine, courant);
            float hautCible = Mathf.Max(origine, courant);

            if (immediat)
            {
                bordBas = basCible;
                bordHaut = hautCible;
            }
            else
            {
                // Edges move 0.8 of the track width per second: at 60 fps that is about 0.013 per
                // frame, so a full-width change takes 1.25 s.
                float pas = 0.8f * Time.unscaledDeltaTime;
                bordBas = Mathf.MoveTowards(bordBas, basCible, pas);
                bordHaut = Mathf.MoveTowards(bordHaut, hautCible, pas);
            }

            remplissage.anchorMin = new Vector2(bordBas, remplissage.anchorMin.y);
            remplissage.anchorMax = new Vector2(bordHaut, remplissage.anchorMax.y);
            // Zero offsets make the fill cover exactly the span between its anchors.
            remplissage.offsetMin = new Vector2(0f, remplissage.offsetMin.y);
            remplissage.offsetMax = new Vector2(0f, remplissage.offsetMax.y);

            // A fill narrower than 0.0005 of the track is hidden, as happens at value 0.
            bool visible = bordHaut - bordBas > 0.0005f;
            if (remplissage.gameObject.activeSelf != visible) remplissage.gameObject.SetActive(visible);
        }

        /// <summary>Redraw right now, without gliding.</summary>
        public void Rafraichir()
        {
            PoserLeRemplissage(true);
            PoserLeRepere();
        }

        void PoserLeRepere()
        {
            if (repere == null) return;
            bool visible = OrigineInterieure;
            if (repere.gameObject.activeSelf != visible) repere.gameObject.SetActive(visible);
            if (!visible) return;

            float origine = OrigineNormalisee;
            repere.anchorMin = new Vector2(origine, repere.anchorMin.y);
            repere.anchorMax = new Vector2(origine, repere.anchorMax.y);
            repere.anchoredPosition = new Vector2(0f, repere.anchoredPosition.y);
        }

        void AvancerLeBattement()
        {
            if (battement < 0f || handleRect == null) return;

            float duree = UI2Motion.DureeClaire(0.18f);
            battement += Time.unscaledDeltaTime;
            // The pulse stops at the end of its duration, when the duration is zero or less, or
            // outside play mode, and the handle returns to scale 1.
            if (duree <= 0f || battement >= duree || !Application.isPlaying)
            {
                battement = -1f;
                handleRect.localScale = Vector3.one;
                return;
            }

            float apogee = UI2Motion.EchelleClaire(1.08f) - 1f;
            // The sine rises from 0 to its peak halfway through and back to 0, so the handle
            // swells and returns smoothly.
            float echelle = 1f + apogee * Mathf.Sin(Mathf.PI * battement / duree);
            handleRect.localScale = new Vector3(echelle, echelle, 1f);
        }
    }
}
