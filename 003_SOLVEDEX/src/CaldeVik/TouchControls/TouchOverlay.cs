/*
 * Lays a touch input layer over combat on its own screen-space overlay canvas: a joystick zone,
 * five action buttons, drag aiming for throw and melee, and an edit mode where the player drags
 * buttons to new places. Each Update refreshes the mm-to-pixel scale and re-applies the stored
 * layout when it changes. It then either runs the edit gesture or routes the frame's touches from
 * TouchInputSource to the buttons and joystick, and advances the pause, melee and aim gestures.
 * Results are published through static properties and the Pressed/Stick accessors, and PoserLaPeau
 * redraws the skin at the end of each path. SetVisible gates input and clears all gesture and aim
 * state when hiding.
 */
using System.Collections.Generic;
using SOLVEDEX.Recompenses;
using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.UI;

namespace CaldeVik.TouchControls
{
    /// <summary>
    /// Couche d'entrée tactile superposée au combat : stick, boutons d'action, visée par glissé
    /// et édition de la disposition des boutons. Dessinée sur son propre canevas, au-dessus du jeu.
    /// </summary>
    public sealed class TouchOverlay : MonoBehaviour
    {
        /// <summary>
        /// DisqueEditionHautMm also acts as the factor between millimetre values and canvas units
        /// throughout: PoserLaDisposition multiplies CentreMm by it, while ZoneSureMm and
        /// TerminerLeGeste divide by it, so a centre of (3, 4) mm lands at (30, 40) units.
        /// </summary>
        public const float DisqueEditionMm = 12f;
        public const float DisqueEditionEcartMm = 9f;
        public const float DisqueEditionHautMm = 10f;

        /// <summary>
        /// Sentinel for "no finger held", compared against touch ids by the edit gesture and both
        /// aim trackers.
        /// </summary>
        const int NoPointer = int.MinValue;

        /// <summary>
        /// Instance flag for edit mode; EditionEnCours mirrors it statically for other systems and
        /// both are set and cleared together.
        /// </summary>
        bool _edition;
        bool _visibleAvantLEdition;
        /// <summary>
        /// Id of the finger currently dragging a button in edit mode, with _indexEdite its index in
        /// BoutonsDuGabarit order and _ecartDuDoigt the finger-to-button offset captured at touch
        /// down.
        /// </summary>
        int _doigtEdition = NoPointer;
        int _indexEdite = -1;
        /// <summary>
        /// Working copy of the settings during edit mode; it is written to storage only when
        /// SortirDeLEdition is called with true.
        /// </summary>
        ReglagesTactiles _reglagesEdition;
        GameObject _voileEdition;
        GameObject _barreEdition;
        RectTransform _termine;
        RectTransform _reinitialiser;
        Vector2 _ecartDuDoigt;
        /// <summary>
        /// Scratch corner buffers reused on every call; RectDEcran and AjouterZoneConseil each have
        /// their own so the two never overwrite each other's corners.
        /// </summary>
        readonly Vector3[] _coinsDEdition = new Vector3[4];
        readonly Vector3[] _coinsZonesConseil = new Vector3[4];

        /// <summary>Vrai tant que la disposition des boutons est en cours d'édition.</summary>
        public static bool EditionEnCours { get; private set; }

        /// <summary>Un doigt pris par l'UI2 lorsqu'il n'est pas déjà sur le gabarit.</summary>
        public static bool DoigtsRetenus { get; private set; }

        /// <summary>
        /// True while editing and also after the finish disc is tapped, until every finger has
        /// lifted (see LeverLaRetenueDesDoigts).
        /// </summary>
        public static bool PointeurUI2Retenu => EditionEnCours || DoigtsRetenus;

        public bool EnEdition => _edition;
        /// <summary>
        /// Outside edit mode this reads the stored settings afresh on each access rather than
        /// returning a cached copy.
        /// </summary>
        public ReglagesTactiles ReglagesEnEdition => _edition
            ? _reglagesEdition
            :     ReglagesTactilesDuJeu.Lire();

        public void EntrerEnEdition()
        {
            // Called before the early return, so the edit request is served even when edit mode is
            // already on or the overlay was never built.
            EditionTactile.Servir();
            if (_edition || _safeRt == null)
            {
                return;
            }
            // Must be read before SetVisible(false) below, which sets alpha to zero and would make
            // the saved visibility always false.
            _visibleAvantLEdition = _group != null && _group.alpha > 0.5f;
            // SetVisible(false) relache aussi les boutons, sinon un appui en cours se poursuivrait
            // sous le voile d'edition.
            SetVisible(false);
            // Set after SetVisible(false); in the other order AppliquerLesReglages and the edit
            // code would already see edit mode during the release.
            _edition = true;
            EditionEnCours = true;
            // L'edition reste visible meme si les controles etaient masques.
            _group.alpha = 1f;
            _reglagesEdition = ReglagesTactilesDuJeu.Lire();
            // Builds the veil and the two discs only on the first entry; later entries just
            // reactivate them.
            ConstruireLEdition();
            _voileEdition.SetActive(true);
            _barreEdition.SetActive(true);
            if (_emote != null)
            {
                // The emote button is shown during editing so it can be placed even when the emote
                // wheel is not armed.
                _emote.gameObject.SetActive(true);
            }
            PoserLaDisposition(_reglagesEdition);
            // A dt of zero redraws the skin without playing haptics.
            PoserLaPeau(0f);
        }

        public void SortirDeLEdition(bool enregistrer)
        {
            if (!_edition)
            {
                return;
            }
            // With false the working copy is dropped, and AppliquerLesReglages below restores the
            // stored layout.
            if (enregistrer)
            {
                ReglagesTactilesDuJeu.Enregistrer(_reglagesEdition);
            }
            _edition = false;
            EditionEnCours = false;
            // The same call Update makes after seeing SortieDemandee, so an exit requested
            // elsewhere does not trigger a second exit on the next frame.
            EditionTactile.ServirLaSortie();
            _doigtEdition = NoPointer;
            _indexEdite = -1;
            if (_voileEdition != null) _voileEdition.SetActive(false);
            if (_barreEdition != null) _barreEdition.SetActive(false);
            if (_emote != null)
            {
                _emote.gameObject.SetActive(false);
            }
            // Must follow _edition = false, since AppliquerLesReglages returns early while
            // editing; force is true because the edited positions differ from the last applied
            // layout even though the stored footprint may not.
            AppliquerLesReglages(true);
            // Rend la visibilite d'avant l'edition.
            SetVisible(_visibleAvantLEdition);
        }

        void LeverLaRetenueDesDoigts(IReadOnlyList<TouchSample> touches)
        {
            // Only runs outside edit mode; a null or empty touch list is the signal that every
            // finger has lifted.
            if (!DoigtsRetenus || _edition)
            {
                return;
            }
            if (touches == null || touches.Count == 0)
            {
                DoigtsRetenus = false;
            }
        }

        /// <summary>
        /// Clears the per-button offsets in the working copy only and re-lays out from it; nothing
        /// is stored until the finish disc is tapped.
        /// </summary>
        public void ReinitialiserLesPlaces()
        {
            _reglagesEdition.DecalagesMm = null;
            PoserLaDisposition(_reglagesEdition);
        }

        void AvancerLEdition(IReadOnlyList<TouchSample> touches)
        {
            // Only one finger edits at a time: a Began is acted on only when no finger is held,
            // and samples from any other finger are ignored.
            for (int i = 0; i < touches.Count; i++)
            {
                TouchSample t = touches[i];
                if (t.Phase == TouchPhase2.Began && _doigtEdition == NoPointer)
                {
                    CommencerLeGeste(t.Id, t.ScreenPos);
                }
                else if (t.Id == _doigtEdition && t.Phase == TouchPhase2.Held)
                {
                    SuivreLeGeste(t.ScreenPos);
                }
                else if (t.Id == _doigtEdition && t.Phase == TouchPhase2.Ended)
                {
                    TerminerLeGeste();
                }
            }
            // Un doigt disparu sans Ended ne doit pas laisser un bouton suspendu.
            if (_doigtEdition != NoPointer)
            {
                // Scans the whole list because a finger can vanish without an Ended sample;
                // without this check the button would stay dragged and no new gesture could start.
                bool present = false;
                for (int i = 0; i < touches.Count; i++)
                {
                    present |= touches[i].Id == _doigtEdition;
                }
                if (!present)
                {
                    _doigtEdition = NoPointer;
                    _indexEdite = -1;
                    // Re-laying out from the working copy snaps the dragged button back to its
                    // last committed place.
                    PoserLaDisposition(_reglagesEdition);
                }
            }
        }

        void CommencerLeGeste(int id, Vector2 ecran)
        {
            // Buttons are tested before the discs, in throw, melee, dash, pause, emote order, and
            // the first active one under the finger wins.
            var boutons = BoutonsDuGabarit();
            for (int i = 0; i < boutons.Length; i++)
            {
                if (boutons[i] != null && boutons[i].gameObject.activeInHierarchy && boutons[i].Contains(ecran))
                {
                    _doigtEdition = id;
                    _indexEdite = i;
                    // Offset kept so the button does not jump its centre onto the finger: a button
                    // at (500, 300) touched at (520, 310) gives (-20, -10), which SuivreLeGeste
                    // adds back. On this overlay canvas world positions are screen pixels.
                    _ecartDuDoigt = (Vector2)boutons[i].Rect.position - ecran;
                    return;
                }
            }
            if (Contient(_termine, ecran))
            {
                // Saves the working copy and leaves edit mode before the retention flag is raised,
                // so the finger that tapped finish is not passed on as a gameplay touch.
                SortirDeLEdition(true);
                // Le doigt reste retenu pour l'UI2 jusqu'a ce qu'il soit leve.
                DoigtsRetenus = true;
            }
            else if (Contient(_reinitialiser, ecran))
            {
                // A touch outside every button and both discs does nothing.
                ReinitialiserLesPlaces();
            }
        }

        // Un bouton pose sur un disque d'edition est refuse plutot que cache sous lui.
        bool RecouvreUnDisque(RectTransform bouton)
        {
            // Compares screen-space rectangles, so the test holds whatever the parent scale of the
            // bar and the buttons.
            if (bouton == null)
            {
                return false;
            }
            Rect r = RectDEcran(bouton);
            return (_termine != null && r.Overlaps(RectDEcran(_termine)))
                || (_reinitialiser != null && r.Overlaps(RectDEcran(_reinitialiser)));
        }

        Rect RectDEcran(RectTransform rt)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right; indices 0 and
            // 2 are opposite corners, and the Min/Max calls order them even if the projection
            // flips an axis. With a null camera the world point is used as the screen point.
            rt.GetWorldCorners(_coinsDEdition);
            Vector2 bas = RectTransformUtility.WorldToScreenPoint(_uiCamera, _coinsDEdition[0]);
            Vector2 haut = RectTransformUtility.WorldToScreenPoint(_uiCamera, _coinsDEdition[2]);
            return Rect.MinMaxRect(Mathf.Min(bas.x, haut.x), Mathf.Min(bas.y, haut.y),
                Mathf.Max(bas.x, haut.x), Mathf.Max(bas.y, haut.y));
        }

        void SuivreLeGeste(Vector2 ecran)
        {
            var boutons = BoutonsDuGabarit();
            // Only moves the visible button; the settings are updated once, in TerminerLeGeste.
            if (_indexEdite >= 0 && _indexEdite < boutons.Length && boutons[_indexEdite] != null)
            {
                boutons[_indexEdite].Rect.position = ecran + _ecartDuDoigt;
            }
        }

        void TerminerLeGeste()
        {
            var boutons = BoutonsDuGabarit();
            if (_indexEdite >= 0 && _indexEdite < boutons.Length && boutons[_indexEdite] != null)
            {
                // A drop over the finish or reset disc throws the drag away and restores the
                // previous layout instead of moving the button.
                if (RecouvreUnDisque(boutons[_indexEdite].Rect))
                {
                    PoserLaDisposition(_reglagesEdition);
                    _doigtEdition = NoPointer;
                    _indexEdite = -1;
                    return;
                }
                // Converts the button centre into safe-area local space and measures it from the
                // safe area's bottom-left corner: with rect.min (-400, -200) and a local point
                // (-100, 50), centre is (300, 250) units, and dividing by 10 gives (30, 25) mm.
                Vector2 centre = (Vector2)_safeRt.InverseTransformPoint(boutons[_indexEdite].Rect.position)
                    - _safeRt.rect.min;
                bool colle;
                // Deplacer returns the new settings from the button index, its centre in mm, the
                // scale and the safe-zone size; the layout is then re-posed from what it returns,
                // so the button lands where Deplacer placed it.
                _reglagesEdition = DispositionTactile.Deplacer(_reglagesEdition, _indexEdite,
                    centre / DisqueEditionHautMm, _echelle, ZoneSureMm, out colle);
            }
            _doigtEdition = NoPointer;
            _indexEdite = -1;
            PoserLaDisposition(_reglagesEdition);
        }

        bool Contient(RectTransform rt, Vector2 ecran)
        {
            // Null-safe so checks against the discs can run before the edit bar has been built.
            return rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, ecran, _uiCamera);
        }

        void ConstruireLEdition()
        {
            // Built once; later entries into edit mode only reactivate the objects kept here.
            if (_voileEdition != null)
            {
                return;
            }
            _voileEdition = new GameObject("VoileEdition", typeof(RectTransform));
            _voileEdition.layer = gameObject.layer;
            _voileEdition.transform.SetParent(transform, false);
            // As the first child of the overlay root the veil draws before the safe area, so every
            // button stays on top of it.
            _voileEdition.transform.SetAsFirstSibling();
            StretchFull((RectTransform)_voileEdition.transform);
            var voile = _voileEdition.AddComponent<Image>();
            voile.color = new Color(0.05f, 0.07f, 0.16f, 0.62f);
            // The veil is only visual and takes no raycasts.
            voile.raycastTarget = false;
            // Au-dessus du voile, en pleine lumiere.
            RectTransform barre = PeauTactile.Enfant("BarreEdition", _safeRt, Vector2.zero);
            barre.anchorMin = barre.anchorMax = new Vector2(0.5f, 1f);
            barre.SetAsLastSibling();
            _barreEdition = barre.gameObject;
            float taille = DisqueEditionHautMm;
            // Both discs are offset from the bar's top-centre anchor: (-9, -10) × 10 = (-90, -100)
            // units for reset and (90, -100) for finish.
            _reinitialiser = Disque("Reinitialiser", barre, new Vector2(-DisqueEditionEcartMm, -DisqueEditionHautMm) * taille,
                false, "UI2_IcoClair_ArrowCounterClockwise");
            _termine = Disque("Termine", barre, new Vector2(DisqueEditionEcartMm, -DisqueEditionHautMm) * taille,
                true, "UI2_IcoClair_Check");
        }

        RectTransform Disque(string nom, RectTransform parent, Vector2 position, bool principal, string icone)
        {
            // The disc size is Unites of 12 mm and the glyph takes half of it.
            float unite = MiseEnPageTactile.Unites(DisqueEditionMm);
            var rt = PeauTactile.Enfant(nom, parent, new Vector2(unite, unite));
            rt.anchoredPosition = position;
            var forme = PeauTactile.Forme("Corps", rt, UI2FormeDEmote.Mode.Bouton, unite + 20f,
                false);
            forme.PoserLesCotes(new Vector2(unite * 0.5f, 2.5f));
            // The principal flag picks the Lancer colour set for the finish disc and the Verre set
            // for reset, for the fill and the shape parameters alike.
            forme.GetComponent<Image>().color = principal
                ? SOLVEDEX.UI2.UI2Clair.Tactile.LancerHaut
                : SOLVEDEX.UI2.UI2Clair.Tactile.VerreHaut;
            forme.PoserLesParametres(PeauTactile.ParametresDeBouton(
                principal
                    ? SOLVEDEX.UI2.UI2Clair.Tactile.LancerBas
                    : SOLVEDEX.UI2.UI2Clair.Tactile.VerreBas,
                principal
                    ? SOLVEDEX.UI2.UI2Clair.Tactile.LancerLevre
                    : SOLVEDEX.UI2.UI2Clair.Tactile.VerreLevre,
                principal
                    ? SOLVEDEX.UI2.UI2Clair.Tactile.LancerLisere
                    : SOLVEDEX.UI2.UI2Clair.Tactile.VerreLisere, 1f));
            var glyphe = PeauTactile.Icone("Glyphe", rt, unite * 0.5f, icone);
            glyphe.color = SOLVEDEX.UI2.UI2Clair.Tactile.EncreIcone;
            // The returned root rectangle is what Contient and RecouvreUnDisque test against.
            return rt;
        }

        /// <summary>
        /// Set by Build and cleared by OnDestroy only while it still points to this instance, so a
        /// newer overlay is not unregistered by an older one being destroyed.
        /// </summary>
        public static TouchOverlay CourantPourConseils { get; internal set; }

        public bool TryZoneDeLaCommandePixels(CommandeTactile commande, out Rect zone)
        {
            zone = default;
            // Reports no area when the overlay or its canvas is off or the overlay is faded to
            // zero, so hints are never pointed at invisible controls.
            if (!isActiveAndEnabled || _canvas == null || !_canvas.isActiveAndEnabled
                || _group == null || _group.alpha <= 0f) return false;
            RectTransform cible;
            switch (commande)
            {
                case CommandeTactile.Deplacement:
                    cible = _joystick != null ? _joystick.Socle : null;
                    break;
                case CommandeTactile.Foncer:
                    cible = _dash != null ? _dash.Rect : null;
                    break;
                case CommandeTactile.Lancer:
                    cible = _throw != null ? _throw.Rect : null;
                    break;
                // The default branch covers melee and any other command value.
                default:
                    cible = _melee != null ? _melee.Rect : null;
                    break;
            }
            if (cible == null) return false;
            var zones = new List<Rect>(1);
            // An overlay canvas needs a null camera for the screen-point conversion in
            // AjouterZoneConseil.
            Camera camera = _canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : _canvas.worldCamera;
            AjouterZoneConseil(cible, camera, zones);
            // AjouterZoneConseil adds nothing for a hidden or zero-size target, which turns into a
            // false return here.
            if (zones.Count == 0) return false;
            zone = zones[0];
            return true;
        }

        public void CopierZonesConseilPixels(List<Rect> destination)
        {
            if (destination == null) return;
            // Cleared before the visibility checks, so a hidden overlay leaves the caller an empty
            // list rather than stale rectangles.
            destination.Clear();
            if (!isActiveAndEnabled || _canvas == null || !_canvas.isActiveAndEnabled
                || _group == null || _group.alpha <= 0f) return;
            Camera camera = _canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : _canvas.worldCamera;
            // Rectangles come in _buttons order followed by the joystick base; hidden or inactive
            // targets are skipped, so the list can be shorter than six.
            for (int i = 0; i < _buttons.Count; i++)
            {
                TouchActionButton bouton = _buttons[i];
                if (bouton != null) AjouterZoneConseil(bouton.Rect, camera, destination);
            }
            if (_joystick != null) AjouterZoneConseil(_joystick.Socle, camera, destination);
        }

        void AjouterZoneConseil(RectTransform cible, Camera camera, List<Rect> destination)
        {
            if (cible == null || !cible.gameObject.activeInHierarchy) return;
            // Walks up the parents: any enabled CanvasGroup at zero alpha hides the target, and a
            // group that ignores parent groups ends the walk because its ancestors no longer
            // affect it.
            for (Transform courant = cible; courant != null; courant = courant.parent)
            {
                if (courant.TryGetComponent(out CanvasGroup groupe) && groupe.enabled)
                {
                    if (groupe.alpha <= 0f) return;
                    if (groupe.ignoreParentGroups) break;
                }
            }
            // All four corners are projected and a bounding box kept, so a rotated or scaled
            // target still gets a rectangle that covers it.
            cible.GetWorldCorners(_coinsZonesConseil);
            Vector2 premier = RectTransformUtility.WorldToScreenPoint(camera, _coinsZonesConseil[0]);
            float gauche = premier.x, droite = premier.x, bas = premier.y, haut = premier.y;
            for (int i = 1; i < _coinsZonesConseil.Length; i++)
            {
                Vector2 point = RectTransformUtility.WorldToScreenPoint(camera, _coinsZonesConseil[i]);
                gauche = Mathf.Min(gauche, point.x);
                droite = Mathf.Max(droite, point.x);
                bas = Mathf.Min(bas, point.y);
                haut = Mathf.Max(haut, point.y);
            }
            // A zero-width or zero-height result is dropped.
            if (droite > gauche && haut > bas) destination.Add(Rect.MinMaxRect(gauche, bas, droite, haut));
        }

        /// <summary>
        /// Statics published for other systems; SetVisible, PublishEmote and OnDestroy keep them in
        /// step with this instance.
        /// </summary>
        public static bool ScoresMaintenus { get; private set; }
        public static bool EmoteMaintenue { get; private set; }
        public static Vector2 EmoteDepart { get; private set; }
        public static Vector2 EmotePosition { get; private set; }
        /// <summary>Nombre d'attaques de melee declenchees par le tactile.</summary>
        public int FrappesEcrites { get; private set; }
        public static bool Active { get; private set; }
        public static EtatDeViseeTactile Visee { get; private set; }
        /// <summary>
        /// Touch aim goes only to seat 0 and only while the overlay is active; every other seat
        /// gets the default state.
        /// </summary>
        public static EtatDeViseeTactile ViseePourLeSiege(int rewiredId)
        {
            return Active && rewiredId == 0 ? Visee : default;
        }

        public float StickX => _joystick != null ? _joystick.Value.x : 0f;
        public float StickY => _joystick != null ? _joystick.Value.y : 0f;

        public bool DashPressed => _dash != null && _dash.Pressed;
        /// <summary>
        /// Melee and pause come from gesture objects, so they can differ from the raw button press.
        /// </summary>
        public bool MeleePressed => _gesteMelee.Attaque;
        public bool ThrowPressed => _throw != null && _throw.Pressed;
        public bool StartPressed => _gestePause.Pause;

        /// <summary>
        /// The overlay starts hidden with input off; the caller must call SetVisible(true) to use
        /// it.
        /// </summary>
        public static TouchOverlay Create(Transform parent)
        {
            var go = new GameObject("TouchOverlayCanvas");
            go.transform.SetParent(parent, false);
            var overlay = go.AddComponent<TouchOverlay>();
            overlay.Build();
            overlay.SetVisible(false);
            return overlay;
        }

        void Build()
        {
            CourantPourConseils = this;
            // Sorting order 32000 puts this canvas above the game's own canvases.
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 32000;
            _canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1
                | AdditionalCanvasShaderChannels.TexCoord2
                | AdditionalCanvasShaderChannels.TexCoord3
                | AdditionalCanvasShaderChannels.Tangent;
            _scaler = gameObject.AddComponent<CanvasScaler>();
            // Constant pixel size lets RafraichirLEchelle set scaleFactor itself from the physical
            // size of the screen.
            _scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            _group = gameObject.AddComponent<CanvasGroup>();
            _group.interactable = true;
            // The group blocks no raycasts because input is read from TouchInputSource, not from
            // the event system.
            _group.blocksRaycasts = false;
            // The overlay mode was set just above, so this is null, which RectTransformUtility
            // treats as plain screen space.
            _uiCamera = _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera;
            // Needs _scaler assigned first to push the computed scale factor onto the canvas.
            RafraichirLEchelle();

            var zoneSure = new GameObject("SafeArea", typeof(RectTransform));
            zoneSure.transform.SetParent(transform, false);
            var safe = (RectTransform)zoneSure.transform;
            StretchFull(safe);
            zoneSure.AddComponent<SafeAreaFitter>();
            // Buttons and the joystick zone are parented to this rectangle, and its size gives
            // ZoneSureMm.
            _safeRt = safe;

            var zoneStick = new GameObject("JoystickZone", typeof(RectTransform)) { layer = gameObject.layer };
            zoneStick.transform.SetParent(safe, false);
            var stickRt = (RectTransform)zoneStick.transform;
            stickRt.anchorMin = new Vector2(0f, 0f);
            // Left half of the safe area by default; PoserLaDisposition moves it to the right half
            // for left-handed settings.
            stickRt.anchorMax = new Vector2(0.5f, 1f);
            stickRt.offsetMin = Vector2.zero;
            stickRt.offsetMax = Vector2.zero;
            _zoneStick = stickRt;
            _joystick = TouchJoystick.Attach(stickRt);
            _joystick.SetUICamera(_uiCamera);

            _throw = Poser(safe, MiseEnPageTactile.Lancer, "LANCER");
            // Throw and emote are given KeepOnDrag here; melee gets it from the setting in Update.
            _throw.KeepOnDrag = true;
            _melee = Poser(safe, MiseEnPageTactile.Melee, "MELEE");
            _dash = Poser(safe, MiseEnPageTactile.Dash, "DASH");
            _start = Poser(safe, MiseEnPageTactile.Pause, "PAUSE");
            _emote = Poser(safe, MiseEnPageTactile.Emote, "EMOTE");
            _emote.KeepOnDrag = true;
            // PoserLaDisposition pairs BoutonsDuGabarit index i with index i of
            // MiseEnPageTactile.Tous() and of the computed layout, so both orders must match;
            // DispatchBegan also tries buttons in this order.
            _buttons.Add(_throw);
            _buttons.Add(_melee);
            _buttons.Add(_dash);
            _buttons.Add(_start);
            _buttons.Add(_emote);
            for (int i = 0; i < _buttons.Count; i++)
            {
                _buttons[i].SetUICamera(_uiCamera);
            }
            _peau = new PeauTactile(_throw, _dash, _melee, _start, _emote, _joystick);
            // The emote button stays hidden until Update sees the emote wheel armed.
            _emote.gameObject.SetActive(false);
            PoserLaPeau(0f);
            // Forced so the stored layout applies even though no footprint has been recorded yet.
            AppliquerLesReglages(true);
        }

        TouchActionButton[] BoutonsDuGabarit()
        {
            // A new array on each call, in the same order as _buttons.
            return new[] { _throw, _melee, _dash, _start, _emote };
        }

        /// <summary>
        /// Safe-area size in canvas units divided by 10: an area of 1800 × 900 units gives 180 × 90
        /// mm.
        /// </summary>
        public Vector2 ZoneSureMm => _safeRt != null ? _safeRt.rect.size / DisqueEditionHautMm : Vector2.zero;

        public float EchelleDuGabarit => _echelle;

        void AppliquerLesReglages(bool force)
        {
            // Skipped while editing so that the working layout on screen is not replaced by the
            // stored one.
            if (_safeRt == null || _edition)
            {
                return;
            }
            ReglagesTactilesDuJeu.Empreinte empreinte = ReglagesTactilesDuJeu.EmpreinteCourante();
            Vector2 zone = ZoneSureMm;
            // Without force, re-laying out happens only after a first application and only when
            // the settings footprint, the safe-zone size or the scale has changed since then.
            if (!force && _signaturePosee && empreinte.Egale(_signatureAppliquee) && zone == _zoneAppliquee
                && Mathf.Approximately(_echelle, _echelleAppliquee))
            {
                return;
            }
            _signatureAppliquee = empreinte;
            _signaturePosee = true;
            _zoneAppliquee = zone;
            _echelleAppliquee = _echelle;
            PoserLaDisposition(ReglagesTactilesDuJeu.Lire());
        }

        public void PoserLaDisposition(ReglagesTactiles r)
        {
            EmplacementTactile[] origines = MiseEnPageTactile.Tous();
            // Places are computed from the settings, the current scale and the safe-zone size;
            // origines are the default slots used as the reference for scaling.
            EmplacementTactile[] places = DispositionTactile.Disposition(r, _echelle, ZoneSureMm);
            var boutons = BoutonsDuGabarit();
            float opacite = DispositionTactile.BornerLOpacite(r.Opacite);
            // Bounded by both arrays, so a layout with fewer entries leaves the remaining buttons
            // where they are.
            for (int i = 0; i < boutons.Length && i < places.Length; i++)
            {
                TouchActionButton bouton = boutons[i];
                if (bouton == null)
                {
                    continue;
                }
                RectTransform rt = bouton.Rect;
                rt.anchorMin = rt.anchorMax = places[i].Ancre;
                rt.anchoredPosition = places[i].CentreMm * DisqueEditionHautMm;
                // The visual scale is the placed diameter over the default one: 20 mm by default
                // placed at 25 mm gives 1.25; a zero default diameter keeps a scale of 1.
                float echelle = origines[i].DiametreMm > 0f ? places[i].DiametreMm / origines[i].DiametreMm : 1f;
                rt.localScale = new Vector3(echelle, echelle, 1f);
                // The hit size is divided by the scale so that after localScale the touch area is
                // still Unites(ToucherMm); with 1.25 the sizeDelta is Unites(30) / 1.25 for a 30
                // mm touch. Mathf.Max avoids a division by zero.
                float toucher = MiseEnPageTactile.Unites(places[i].ToucherMm) / Mathf.Max(0.0001f, echelle);
                rt.sizeDelta = new Vector2(toucher, toucher);
                Opacite(bouton.gameObject, opacite);
            }
            if (_zoneStick != null)
            {
                // Left-handed settings move the stick zone to the right half and mirror the
                // joystick.
                _zoneStick.anchorMin = new Vector2(r.Gaucher ? 0.5f : 0f, 0f);
                _zoneStick.anchorMax = new Vector2(r.Gaucher ? 1f : 0.5f, 1f);
                _zoneStick.offsetMin = Vector2.zero;
                _zoneStick.offsetMax = Vector2.zero;
                Opacite(_zoneStick.gameObject, opacite);
            }
            if (_joystick != null)
            {
                _joystick.Miroir = r.Gaucher;
                // Resets the joystick's rest position to match the new zone.
                _joystick.PoserLeRepos();
            }
        }

        static void Opacite(GameObject go, float alpha)
        {
            // Each control gets its own CanvasGroup on first use, created without blocking
            // raycasts or interaction so it only carries the alpha.
            var groupe = go.GetComponent<CanvasGroup>();
            if (groupe == null)
            {
                groupe = go.AddComponent<CanvasGroup>();
                groupe.blocksRaycasts = false;
                groupe.interactable = false;
            }
            groupe.alpha = alpha;
        }

        static TouchActionButton Poser(RectTransform parent, EmplacementTactile e, string name)
        {
            // Places a button at its default slot; PoserLaDisposition later moves it to the stored
            // layout.
            return TouchActionButton.Attach(parent, name, e.Ancre, e.CentreMm * DisqueEditionHautMm,
                MiseEnPageTactile.Unites(e.ToucherMm), MiseEnPageTactile.Unites(e.DiametreMm));
        }

        void Update()
        {
            // The scale is refreshed first so that AppliquerLesReglages compares against the
            // current safe-zone size and scale.
            RafraichirLEchelle();
            AppliquerLesReglages(false);
            if (EditionTactile.Demandee && !_edition)
            {
                EntrerEnEdition();
            }
            // An exit request is always served, and acts only when edit mode is on.
            if (EditionTactile.SortieDemandee)
            {
                EditionTactile.ServirLaSortie();
                if (_edition)
                {
                    SortirDeLEdition(false);
                }
            }
            // Runs before the edit branch so that the retention raised by the finish disc can end
            // on the first frame with no touches.
            LeverLaRetenueDesDoigts(TouchInputSource.GetActiveTouches());
            if (_edition)
            {
                AvancerLEdition(TouchInputSource.GetActiveTouches());
                _joystick?.PoserLeRepos();
                PoserLaPeau(Time.unscaledDeltaTime);
                // Edit mode returns here: no gameplay dispatch, aim or gestures run while buttons
                // are being moved.
                return;
            }
            if (!_inputEnabled)
            {
                // With input off, PublishEmote still runs and publishes released emote and scores.
                PublishEmote();
                return;
            }
            bool roueArmee = EmotesEnPartie.RoueArmee;
            if (_emote != null && _emote.gameObject.activeSelf != roueArmee)
            {
                if (!roueArmee)
                {
                    // The emote is released before being hidden so no hold is left in progress
                    // when the wheel disarms.
                    _emote.ForceRelease();
                }
                _emote.gameObject.SetActive(roueArmee);
            }
            _meleeOrientable = ReglagesTactilesDuJeu.MeleeOrientable();
            // KeepOnDrag is changed only while melee is not tracking, so a press in progress keeps
            // the mode it began with.
            if (_melee != null && _melee.KeepOnDrag != _meleeOrientable && !_melee.IsTracking)
            {
                _melee.KeepOnDrag = _meleeOrientable;
            }
            IReadOnlyList<TouchSample> touches = TouchInputSource.GetActiveTouches();
            _frameIds.Clear();
            for (int i = 0; i < touches.Count; i++)
            {
                _frameIds.Add(touches[i].Id);
            }
            // Ids of every touch present this frame; controls whose finger is missing were lost
            // without an Ended sample and are force-released.
            UI2GesteConseilCombat.LibererTouchersAbsents(_frameIds);
            for (int i = 0; i < _buttons.Count; i++)
            {
                TouchActionButton bouton = _buttons[i];
                if (bouton.IsTracking && !_frameIds.Contains(bouton.TrackedPointerId))
                {
                    bouton.ForceRelease();
                }
            }
            if (_joystick != null && _joystick.IsTracking && !_frameIds.Contains(_joystick.TrackedPointerId))
            {
                _joystick.ForceRelease();
            }
            for (int i = 0; i < touches.Count; i++)
            {
                TouchSample t = touches[i];
                // Touches claimed by the UI2 combat hint are consumed there and never reach the
                // buttons or joystick.
                if (UI2GesteConseilCombat.RetenirToucher(t.Id, t.ScreenPos,
                    t.Phase == TouchPhase2.Began, t.Phase == TouchPhase2.Ended))
                {
                    continue;
                }
                switch (t.Phase)
                {
                    case TouchPhase2.Began:
                        // A Began for a finger a control already owns is handled as a move, so it
                        // is not captured a second time.
                        if (IsOwned(t.Id))
                        {
                            DispatchHeld(t.Id, t.ScreenPos);
                        }
                        else
                        {
                            DispatchBegan(t.Id, t.ScreenPos);
                        }
                        break;
                    case TouchPhase2.Held:
                        DispatchHeld(t.Id, t.ScreenPos);
                        break;
                    case TouchPhase2.Ended:
                        DispatchEnded(t.Id, t.ScreenPos);
                        break;
                }
            }
            // Unscaled time keeps the pause gesture timing correct when the game's time scale is
            // zero.
            _gestePause.Avancer(_start != null && _start.Pressed, Time.unscaledTime, UI2TabMaintenu.EstArme);
            _gesteMelee.Avancer(_melee != null && _melee.Pressed,
                _meleeOrientable && _melee != null && _melee.KeepOnDrag);
            // Counts rising edges only: one increment each time Attaque goes from false to true,
            // however long it stays true.
            if (_gesteMelee.Attaque && !_attaqueAvant)
            {
                FrappesEcrites++;
            }
            _attaqueAvant = _gesteMelee.Attaque;
            // Aim runs after dispatch so it reads button positions from this frame.
            AvancerLaVisee();
            PublishEmote();
            _joystick?.PoserLeRepos();
            PoserLaPeau(Time.unscaledDeltaTime);
        }

        void PoserLaPeau(float dt)
        {
            if (_peau == null)
            {
                return;
            }
            float maintenant = Time.unscaledTime;
            // The motion regime and the night flag are re-read at most once per second of unscaled
            // time; a negative _regimeLuA forces a read.
            if (_regimeLuA < 0f || maintenant - _regimeLuA >= 1f)
            {
                _regime = UI2Motion.RegimeCourant;
                _nuit = AreneDeNuit();
                _regimeLuA = maintenant;
            }
            SignauxTactiles signaux = SignauxDesGestes();
            _joueur.Lire(ref signaux, maintenant);
            VueTactile vue = _etatVisuel.Avancer(in signaux, dt, _regime);
            _peau.Poser(in vue);
            // Haptics play only when time advances, so the zero-dt redraws from EntrerEnEdition
            // and SetVisible give no feedback.
            if (dt > 0f)
            {
                _haptique.Jouer(vue.Evenements, Time.unscaledTime);
            }
        }

        SignauxTactiles SignauxDesGestes()
        {
            // Uses the aim state stored by the last AvancerLaVisee, so during edit mode or with
            // input off the signals keep the values from the last active frame.
            EtatDeViseeTactile lancer = _etatLancer;
            return new SignauxTactiles
            {
                LancerTenu = _throw != null && _throw.Pressed,
                ViseeExplicite = lancer.Tenu && lancer.Explicite,
                ViseeDirection = lancer.Direction,
                PastilleLancer = _pastilleLancer,
                DashTenu = _dash != null && _dash.Pressed,
                MeleeTenu = _melee != null && _melee.Pressed,
                MeleeViseeExplicite = _etatMelee.Tenu && _etatMelee.Explicite,
                MeleeViseeDirection = _etatMelee.Direction,
                PastilleMelee = _pastilleMelee,
                PauseTenue = _start != null && _start.Pressed,
                EmoteTenue = _emote != null && _emote.Pressed,
                EmoteVisible = _emote != null && _emote.gameObject.activeSelf,
                StickTenu = _joystick != null && _joystick.IsTracking,
                StickValeur = _joystick != null ? _joystick.Value : Vector2.zero,
                Nuit = _nuit,
            };
        }

        static bool AreneDeNuit()
        {
            // False when no level manager or no level exists.
            return Singleton<LevelManager>.InstanceExists
                && Singleton<LevelManager>.Instance.level != null
                && Singleton<LevelManager>.Instance.level.isDarkLevel;
        }

        void AvancerLaVisee()
        {
            float maintenant = Time.unscaledTime;
            bool gelee = EmotesEnPartie.RoueTientLaVisee;
            // The throw finger counts as aiming only while the throw button tracks it.
            int doigt = _throw != null && _throw.IsTracking ? _throw.TrackedPointerId : NoPointer;
            // When the aiming finger changes or ends, the old aim is released; if the button no
            // longer tracks a finger, the aim is first moved to the last position so the release
            // uses where the finger really was.
            if (_viseeDoigt != NoPointer && doigt != _viseeDoigt)
            {
                if (doigt == NoPointer)
                {
                    _visee.Deplacer(_throw.CurrentScreenPos);
                }
                _visee.Relacher(maintenant, _pixelsParMm, gelee);
            }
            if (doigt != NoPointer && doigt != _viseeDoigt)
            {
                // A new finger starts the aim at its press point and unlocks the melee aim.
                _visee.Appuyer(_throw.PressScreenPos);
                _viseeMelee.LeverLeVerrou();
            }
            if (doigt != NoPointer)
            {
                _visee.Deplacer(_throw.CurrentScreenPos);
            }
            _viseeDoigt = doigt;
            EtatDeViseeTactile lancer = _visee.Avancer(maintenant, _pixelsParMm, gelee);
            _etatLancer = lancer;
            EtatDeViseeTactile melee = AvancerLaViseeDeMelee(maintenant, gelee);
            _etatMelee = melee;
            // Visee, published to other systems, combines throw and melee aim; Active is raised
            // here and cleared only by SetVisible(false) and OnDestroy.
            Visee = ViseeTactile.Composer(lancer, melee);
            Active = true;
            if (_throw != null)
            {
                Vector2 pastille = Vector2.zero;
                if (lancer.Tenu && _canvas != null && _canvas.scaleFactor > 0.0001f)
                {
                    // The drag offset is converted from screen pixels to canvas units by dividing
                    // by scaleFactor, then clamped to Unites(4 mm); an offset of (60, 0) px with a
                    // factor of 2 gives (30, 0) before the clamp.
                    pastille = Vector2.ClampMagnitude(
                        (_throw.CurrentScreenPos - _throw.PressScreenPos) / _canvas.scaleFactor,
                        MiseEnPageTactile.Unites(4f));
                }
                _pastilleLancer = pastille;
            }
        }

        EtatDeViseeTactile AvancerLaViseeDeMelee(float maintenant, bool gelee)
        {
            // Melee drives aim only while it keeps the finger on drag, that is when the orientable
            // option is on.
            int doigt = _melee != null && _melee.IsTracking && _melee.KeepOnDrag ? _melee.TrackedPointerId : NoPointer;
            if (_viseeMeleeDoigt != NoPointer && doigt != _viseeMeleeDoigt)
            {
                if (doigt == NoPointer)
                {
                    _viseeMelee.Deplacer(_melee.CurrentScreenPos);
                }
                _viseeMelee.Relacher(maintenant, _pixelsParMm, gelee);
            }
            if (doigt != NoPointer && doigt != _viseeMeleeDoigt)
            {
                _viseeMelee.Appuyer(_melee.PressScreenPos);
            }
            if (doigt != NoPointer)
            {
                _viseeMelee.Deplacer(_melee.CurrentScreenPos);
            }
            _viseeMeleeDoigt = doigt;
            EtatDeViseeTactile etat = _viseeMelee.Avancer(maintenant, _pixelsParMm, gelee);
            Vector2 pastille = Vector2.zero;
            if (etat.Tenu && _melee != null && _canvas != null && _canvas.scaleFactor > 0.0001f)
            {
                pastille = Vector2.ClampMagnitude(
                    (_melee.CurrentScreenPos - _melee.PressScreenPos) / _canvas.scaleFactor,
                    MiseEnPageTactile.Unites(4f));
            }
            _pastilleMelee = pastille;
            return etat;
        }

        void RafraichirLEchelle()
        {
            float dpi = UnityEngine.Device.Screen.dpi;
            int largeur = UnityEngine.Device.Screen.width;
            int hauteur = UnityEngine.Device.Screen.height;
            Rect zoneSure = UnityEngine.Device.Screen.safeArea;
            // An early return when DPI, resolution and safe area are unchanged, so the work and
            // the log below happen only on change.
            if (dpi == _dernierDpi && largeur == _derniereLargeur && hauteur == _derniereHauteur
                && zoneSure == _derniereZoneSure)
            {
                return;
            }
            _dernierDpi = dpi;
            _derniereLargeur = largeur;
            _derniereHauteur = hauteur;
            _derniereZoneSure = zoneSure;
            _pixelsParMm = MiseEnPageTactile.PixelsParMm(dpi, largeur, hauteur);
            // The height in mm uses the safe area, with the full screen height used when the safe
            // area's height is zero: 1000 px at 10 px/mm gives 100 mm.
            float hauteurMm = (zoneSure.height > 0f ? zoneSure.height : hauteur) / _pixelsParMm;
            _echelle = MiseEnPageTactile.Echelle(hauteurMm);
            if (_scaler != null)
            {
                // The canvas factor comes from pixels per mm and the scale, so the unit sizes used
                // in layout track the physical screen size.
                _scaler.scaleFactor = MiseEnPageTactile.FacteurDuCanevas(_pixelsParMm, _echelle);
            }
            Debug.Log("[TouchControls] Gabarit ecran=" + largeur + "x" + hauteur
                + " dpi=" + dpi.ToString("0.#")
                + " pxParMm=" + _pixelsParMm.ToString("0.00")
                + " zoneSureMm=" + hauteurMm.ToString("0.0")
                + " echelle=" + _echelle.ToString("0.00"));
        }

        void PublishEmote()
        {
            // Scores count as held only with input on, the pause gesture reporting Scores and the
            // held-tab option armed.
            ScoresMaintenus = _inputEnabled && _gestePause.Scores && UI2TabMaintenu.EstArme;
            bool tenue = _inputEnabled && _emote != null && _emote.gameObject.activeSelf && _emote.Pressed;
            EmoteMaintenue = tenue;
            // The start and current positions update only while held, so after release they keep
            // their last values.
            if (tenue)
            {
                EmoteDepart = _emote.PressScreenPos;
                EmotePosition = _emote.CurrentScreenPos;
            }
        }

        void DispatchBegan(int pointerId, Vector2 screenPos)
        {
            // The first free, active button under the finger takes it; the joystick is offered the
            // finger only if no button did.
            for (int i = 0; i < _buttons.Count; i++)
            {
                TouchActionButton bouton = _buttons[i];
                if (!bouton.IsTracking && bouton.gameObject.activeInHierarchy && bouton.Contains(screenPos))
                {
                    bouton.Capture(pointerId, screenPos);
                    return;
                }
            }
            if (_joystick != null && !_joystick.IsTracking && _joystick.Contains(screenPos))
            {
                _joystick.Capture(pointerId, screenPos);
            }
        }

        void DispatchHeld(int pointerId, Vector2 screenPos)
        {
            // Every button and the joystick receive the sample; the pointer id is passed on
            // without an ownership check here.
            for (int i = 0; i < _buttons.Count; i++)
            {
                _buttons[i].Poll(pointerId, screenPos);
            }
            _joystick?.Poll(pointerId, screenPos);
        }

        void DispatchEnded(int pointerId, Vector2 screenPos)
        {
            // As with Held, the ended sample goes to every button and to the joystick.
            for (int i = 0; i < _buttons.Count; i++)
            {
                _buttons[i].Release(pointerId, screenPos);
            }
            _joystick?.Release(pointerId);
        }

        bool IsOwned(int pointerId)
        {
            for (int i = 0; i < _buttons.Count; i++)
            {
                if (_buttons[i].Owns(pointerId))
                {
                    return true;
                }
            }
            return _joystick != null && _joystick.Owns(pointerId);
        }

        public void SetVisible(bool visible)
        {
            // Does nothing before Build has created the group.
            if (_group == null)
            {
                return;
            }
            _group.alpha = visible ? 1f : 0f;
            // The input flag follows visibility, so a hidden overlay reads no touches in Update.
            _inputEnabled = visible;
            if (!visible)
            {
                // Hiding releases every control and cancels every gesture and aim tracker, and
                // clears the published Visee and Active, so no press or aim survives into the next
                // show.
                _joystick?.ForceRelease();
                for (int i = 0; i < _buttons.Count; i++)
                {
                    _buttons[i].ForceRelease();
                }
                _visee.Annuler();
                _gestePause.Annuler();
                _viseeDoigt = NoPointer;
                _pastilleLancer = Vector2.zero;
                _etatLancer = default;
                _gesteMelee.Annuler();
                _attaqueAvant = false;
                _viseeMelee.Annuler();
                _viseeMeleeDoigt = NoPointer;
                _pastilleMelee = Vector2.zero;
                _etatMelee = default;
                Visee = default;
                Active = false;
                _etatVisuel.Annuler();
                _joueur.Oublier();
            }
            else
            {
                // Showing resets the visual state and sets _regimeLuA to -1 so the next
                // PoserLaPeau reads the regime and night flag again before drawing.
                _etatVisuel.Annuler();
                _regimeLuA = -1f;
                _joystick?.PoserLeRepos();
                PoserLaPeau(0f);
            }
            PublishEmote();
        }

        void OnDisable()
        {
            // Clears retention on disable, as LeverLaRetenueDesDoigts would no longer run.
            DoigtsRetenus = false;
        }

        void OnDestroy()
        {
            if (CourantPourConseils == this)
            {
                CourantPourConseils = null;
            }
            // Resets every static this overlay publishes, so readers see no aim, emote, scores,
            // edit mode or retention once it is gone.
            Active = false;
            Visee = default;
            EmoteMaintenue = false;
            ScoresMaintenus = false;
            EditionEnCours = false;
            DoigtsRetenus = false;
        }

        static void StretchFull(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        Canvas _canvas;
        CanvasScaler _scaler;
        CanvasGroup _group;
        Camera _uiCamera;
        TouchJoystick _joystick;
        TouchActionButton _throw;
        TouchActionButton _melee;
        TouchActionButton _dash;
        TouchActionButton _start;
        TouchActionButton _emote;
        /// <summary>
        /// Holds the five buttons in the order Build adds them; dispatch and the hint areas iterate
        /// it.
        /// </summary>
        readonly List<TouchActionButton> _buttons = new List<TouchActionButton>(6);
        /// <summary>
        /// Touch ids of the current frame, rebuilt at the start of each dispatch.
        /// </summary>
        readonly HashSet<int> _frameIds = new HashSet<int>();
        // Pastille = offset du doigt depuis son point d'appui, en pixels du canevas de reference,
        // bornee a 4 mm.
        Vector2 _pastilleLancer;
        EtatDeViseeTactile _etatLancer;
        Vector2 _pastilleMelee;
        EtatDeViseeTactile _etatMelee;
        // Relue a chaque frame : l'option peut changer en cours de partie.
        bool _meleeOrientable;
        /// <summary>
        /// Attaque from the previous frame, used to detect the rising edge counted in
        /// FrappesEcrites.
        /// </summary>
        bool _attaqueAvant;
        PeauTactile _peau;
        UI2Motion.Regime _regime;
        bool _nuit;
        // -1 pour forcer la lecture dès la première frame.
        float _regimeLuA = -1f;
        Rect _derniereZoneSure;
        readonly GestePauseTactile _gestePause = new GestePauseTactile();
        /// <summary>
        /// Starts true, but Create calls SetVisible(false) right after Build, which turns it off.
        /// </summary>
        bool _inputEnabled = true;
        readonly ViseeTactile _visee = new ViseeTactile();
        int _viseeDoigt = NoPointer;
        readonly GesteMeleeTactile _gesteMelee = new GesteMeleeTactile();
        readonly ViseeTactile _viseeMelee = new ViseeTactile(0.45f);
        int _viseeMeleeDoigt = NoPointer;
        readonly EtatVisuelTactile _etatVisuel = new EtatVisuelTactile();
        readonly SignauxDuJoueurTactile _joueur = new SignauxDuJoueurTactile();
        readonly RetourHaptique _haptique = new RetourHaptique();
        float _pixelsParMm = 6.2992125f;
        float _echelle = 1f;
        /// <summary>
        /// Negative sentinels so the first RafraichirLEchelle call always computes the scale.
        /// </summary>
        float _dernierDpi = -1f;
        int _derniereLargeur = -1;
        int _derniereHauteur = -1;
        RectTransform _safeRt;
        RectTransform _zoneStick;
        ReglagesTactilesDuJeu.Empreinte _signatureAppliquee;
        /// <summary>
        /// False until the first application, so the default footprint is never taken as already
        /// applied.
        /// </summary>
        bool _signaturePosee;
        // Zone sure et echelle au dernier pose : la disposition est reposee quand elles changent.
        Vector2 _zoneAppliquee = new Vector2(-1f, -1f);
        float _echelleAppliquee = -1f;
    }
}
