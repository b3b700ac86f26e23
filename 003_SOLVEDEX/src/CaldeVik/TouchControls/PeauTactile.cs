using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.UI;

namespace CaldeVik.TouchControls
{
    /// <summary>La peau tactile claire, posée sur les boutons d'action et le stick tactiles : disques, icônes,
    /// jauges, visées et éclats, tous bâtis une fois à la construction. Chaque pose n'écrit que ce qui a changé.</summary>
    public sealed class PeauTactile
    {
        public const string IcoFrisbee = "UI2_IcoClair_Frisbee";
        public const string IcoMoyeu = "UI2_IcoClair_FrisbeeMoyeu";
        public const string IcoRappel = "UI2_IcoClair_FrisbeeRappel";
        public const string IcoDash = "UI2_IcoClair_Dash";
        public const string IcoMelee = "UI2_IcoClair_HandFist";
        public const string IcoPause = "UI2_IcoClair_Pause";
        public const string IcoEmote = "UI2_IcoClair_ChatCircleDots";

        // Millimètre → unités
        private const float U = 10f;

        private readonly PeauBouton _lancer;
        private readonly PeauBouton _dash;
        private readonly PeauBouton _melee;
        private readonly PeauBouton _pause;
        private readonly PeauBouton _emote;
        private readonly PeauStick _stick;

        public PeauTactile(TouchActionButton lancer, TouchActionButton dash, TouchActionButton melee,
            TouchActionButton pause, TouchActionButton emote, TouchJoystick stick)
        {
            _lancer = PeauBouton.Lancer(lancer);
            _dash = PeauBouton.Verre(dash, IcoDash, 0.66f, true, false);
            _melee = PeauBouton.Verre(melee, IcoMelee, 0.58f, true, true, true);
            _pause = PeauBouton.Verre(pause, IcoPause, 0.44f, false, false);
            // Dash and melee get a recharge ring, emote and melee get the glints, and pause gets
            // neither.
            _emote = PeauBouton.Verre(emote, IcoEmote, 0.52f, false, true);      // deux éclats
            _stick = new PeauStick(stick);
        }

        /// <summary>Pose la vue courante sur chaque bouton et sur le stick.</summary>
        public void Poser(in VueTactile vue)
        {
            _lancer.PoserLancer(vue.Lancer);
            _dash.PoserVerre(vue.Dash);
            _melee.PoserVerre(vue.Melee);
            // Only melee was built with a pointer. For the other glass buttons this call would do
            // nothing to the pointer.
            _melee.PoserViseeDeVerre(vue.MeleePointeurVisible, vue.MeleePointeurAngle, vue.MeleePastille, 1.1f);
            _pause.PoserVerre(vue.Pause);
            _emote.PoserVerre(vue.Emote);
            _stick.Poser(vue.Stick);
        }

        // ------------------------------------------------------------------ géométrie et paramètres partagés

        /// <summary>Les 4 paramètres d'un bouton : le bas, la lèvre et le liseré emballés, puis l'opacité de la face.</summary>
        public static Vector4 ParametresDeBouton(Color bas, Color? levre, Color? lisere, float opaciteDeLaFace)
            => new Vector4(UI2FormeDEmote.Emballer(bas),
                levre.HasValue ? UI2FormeDEmote.Emballer(levre.Value) : 0f,
                lisere.HasValue ? UI2FormeDEmote.Emballer(lisere.Value) : 0f,
                Mathf.Clamp01(opaciteDeLaFace));

        /// <summary>Les 4 paramètres d'une jauge : le remplissage, la piste emballée, son opacité et le départ en tours.</summary>
        public static Vector4 ParametresDeJauge(float remplissage, Color? piste, float opaciteDeLaPiste, float departEnTours)
            => new Vector4(Mathf.Clamp01(remplissage),
                piste.HasValue ? UI2FormeDEmote.Emballer(piste.Value) : 0f,
                Mathf.Clamp01(opaciteDeLaPiste), departEnTours);

        /// <summary>Un enfant carré de <paramref name="parent"/>, centré, portant une <c>Image</c> qui ne reçoit pas
        /// les clics et une <see cref="UI2FormeDEmote"/> du mode donné.</summary>
        public static UI2FormeDEmote Forme(string nom, Transform parent, UI2FormeDEmote.Mode mode, float cote, bool creux = false)
        {
            Image image = PeauTactile.Enfant(nom, parent, new Vector2(cote, cote)).gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            UI2FormeDEmote forme = image.gameObject.AddComponent<UI2FormeDEmote>();
            forme.mode = mode;
            forme.creux = creux;
            forme.Rafraichir();
            return forme;
        }

        /// <summary>Un enfant d'un rectangle logique : pivot et ancrage au centre, posé à l'origine.</summary>
        public static RectTransform Enfant(string nom, Transform parent, Vector2 taille)
        {
            GameObject enfant = new GameObject(nom, typeof(RectTransform)) { layer = parent.gameObject.layer };
            enfant.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)enfant.transform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = taille;
            rect.anchoredPosition = Vector2.zero;
            return rect;
        }

        /// <summary>Une icône centrée qui garde ses proportions, masquée jusqu'à ce que son sprite, demandé au
        /// <seealso cref="UI2Sprites"/>, arrive.</summary>
        public static Image Icone(string nom, Transform parent, float cote, string sprite)
        {
            RectTransform rect = PeauTactile.Enfant(nom, parent, new Vector2(cote, cote));
            Image image = rect.gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;
            image.enabled = false;
            // sans sprite rendu, l'icône reste masquée
            UI2Sprites.Demander(sprite, image, s =>
            {
                // The sprite may arrive after the image is destroyed. Unity's null check then
                // guards the write.
                if (image != null)
                {
                    image.sprite = s;
                    image.enabled = s != null;
                }
            });
            return image;
        }

        private static void Couleur(Graphic g, Color c)
        {
            // Writing only on change avoids re-marking the graphic dirty. A null graphic, for a
            // part not built on this button, is skipped.
            if (g != null && g.color != c) g.color = c;
        }

        private static Color Alpha(Color c, float a)
        {
            c.a = a;
            return c;
        }

        private static void Echelle(Transform t, float e)
        {
            Vector3 s = new Vector3(e, e, 1f);
            if (t != null && t.localScale != s) t.localScale = s;
        }

        private static void Position(RectTransform t, Vector2 p)
        {
            // Moves under 0.01 units (squared 0.0001) are ignored so a still value does not dirty
            // the layout.
            if (t != null && (t.anchoredPosition - p).sqrMagnitude > 0.0001f) t.anchoredPosition = p;
        }

        private static void Rotation(Transform t, float angleHoraire)
        {
            // le repère de visée est horaire depuis le nord, un repère Unity est antihoraire
            Quaternion q = Quaternion.Euler(0f, 0f, -angleHoraire * Mathf.Rad2Deg);
            // Rotations under 0.01° are skipped, which avoids rewriting the transform every frame.
            if (t != null && Quaternion.Angle(t.localRotation, q) > 0.01f) t.localRotation = q;
        }

        // ------------------------------------------------------------------ les boutons

        /// <summary>Un bouton tactile sous sa peau : le disque, l'icône et, selon le geste, la jauge, la visée,
        /// la recharge, l'éclair et les éclats.</summary>
        private sealed class PeauBouton
        {
            private RectTransform _racine;
            private float _rayon;
            // --- le disque ---
            private UI2FormeDEmote _corps;
            private Image _corpsImage;
            // --- l'icône ; lancer : le frisbee, le moyeu, le rappel, la piste et la jauge ---
            private Image _icone;
            private RectTransform _pastille;
            private Image _moyeu;
            private Image _rappel;
            private UI2FormeDEmote _piste;
            private UI2FormeDEmote _jauge;
            private Image _jaugeImage;
            // --- la visée ---
            private RectTransform _visee;
            private UI2FormeDEmote _pointeur;
            private Image _pointeurImage;
            // --- les étincelles de charge du lancer ---
            private UI2FormeDEmote[] _etincelles;
            private Image[] _etincellesImages;
            private float _rayonEtincelles;
            // --- le verre : la jauge de recharge et son éclair ---
            private UI2FormeDEmote _recharge;
            private Image _rechargeImage;
            private UI2FormeDEmote _eclair;
            private Image _eclairImage;

            // ------------------------------------------------------------------------ la peau du verre

            private static PeauBouton Socle(TouchActionButton bouton)
            {
                PeauBouton peau = new PeauBouton();
                RectTransform rect = bouton.Rect;
                peau._rayon = bouton.DiametreVisible * 0.5f;
                peau._racine = Enfant("Peau", rect, new Vector2(bouton.DiametreVisible, bouton.DiametreVisible));
                return peau;
            }

            /// <summary>Le disque du bouton, sa forme dépassant de 25 unités tout autour de son rayon.</summary>
            private void Corps()
            {
                // The shape quad overhangs the radius by 25 units on each side, leaving room for
                // the shadow and glow drawn outside the disc.
                float diametre = 2 * (_rayon + 25f);
                _corps = Forme("Corps", _racine, UI2FormeDEmote.Mode.Bouton, diametre);
                _corpsImage = _corps.GetComponent<Image>();
            }

            /// <summary>Le bouton de lancer : la piste et la jauge autour du socle, le disque, le frisbee avec son
            /// moyeu et son rappel, le pointeur de visée et quatre étincelles de charge.</summary>
            public static PeauBouton Lancer(TouchActionButton bouton)
            {
                PeauBouton peau = Socle(bouton);
                // la jauge ceint le socle
                float rayonDuSocle = peau._rayon + 11.25f;
                peau._piste = Forme("Piste", peau._racine, UI2FormeDEmote.Mode.Bouton,
                    2f * (rayonDuSocle + 4.9f) + 2f, true);
                peau._piste.PoserLesCotes(new Vector2(rayonDuSocle, 3f));
                peau._piste.PoserLesParametres(ParametresDeJauge(0f, UI2Clair.Tactile.JaugePiste, 0.6f, 0f));
                peau._piste.PoserLOmbre(new Vector3(0.9f, 2.5f, 0.35f));
                Couleur(peau._piste.GetComponent<Image>(), UI2Clair.Tactile.JaugePiste);
                peau._jauge = Forme("Jauge", peau._racine, UI2FormeDEmote.Mode.Bouton,
                    2f * (rayonDuSocle + 23.75f), true);
                peau._jaugeImage = peau._jauge.GetComponent<Image>();
                peau._jauge.PoserLesCotes(new Vector2(rayonDuSocle, 6.5f));
                peau._jauge.PoserLOmbre(new Vector3(0.9f, 2.5f, 0.35f));
                peau.Corps();
                float coteIcone = bouton.DiametreVisible * 0.66f;
                peau._pastille = Enfant("Pastille", peau._racine, new Vector2(coteIcone, coteIcone));
                peau._icone = Icone("Frisbee", peau._pastille, coteIcone, IcoFrisbee);
                // deux encres de la même pastille : le moyeu et le rappel
                peau._moyeu = Icone("Moyeu", peau._pastille, coteIcone, IcoMoyeu);
                peau._rappel = Icone("Rappel", peau._pastille, coteIcone, IcoRappel);
                peau._visee = Enfant("Visee", peau._racine, Vector2.zero);
                // The pointer sits 18.75 units past the gauge's inner radius, so it clears the
                // ring. On glass buttons, without a ring, it sits 15.5 past the disc instead.
                float reculDuPointeur = rayonDuSocle + 18.75f;
                peau._pointeur = Forme("Pointeur", peau._visee, UI2FormeDEmote.Mode.Pointeur, 37.2f);
                peau._pointeurImage = peau._pointeur.GetComponent<Image>();
                Position((RectTransform)peau._pointeur.transform, new Vector2(0f, reculDuPointeur));
                peau._pointeur.PoserLesCotes(new Vector2(8.5f, 8.5f));
                peau._pointeur.PoserLesParametres(new Vector4(2.55f, 0f, 0f, 0f));
                peau._pointeur.PoserLaSecondaire(UI2Clair.Tactile.VerreLisere, 1.6f, 0f);
                peau._pointeur.PoserLOmbre(new Vector3(0.9f, 2.5f, 0.35f));
                // The pointer and sparks are built fully transparent and appear only when a pose
                // gives them alpha.
                Couleur(peau._pointeurImage, Alpha(UI2Clair.Tactile.EncreIcone, 0f));
                // 4 étincelles à 90°, éteintes jusqu'à la charge
                peau._etincelles = new UI2FormeDEmote[4];
                peau._etincellesImages = new Image[4];
                float reculDesEtincelles = rayonDuSocle + 17.5f;
                peau._rayonEtincelles = reculDesEtincelles;
                for (int i = 0; i < peau._etincelles.Length; i++)
                {
                    // Built angles (i + 0.5)/4 of a turn give 45°, 135°, 225° and 315°, clockwise
                    // from north via (sin, cos). These match where PoserLancer places them with no
                    // aim.
                    float angle = 2f * Mathf.PI * (i + 0.5f) / peau._etincelles.Length;
                    UI2FormeDEmote etincelle = Forme("Etincelle" + i, peau._racine, UI2FormeDEmote.Mode.Eclat, 44f);
                    Position((RectTransform)etincelle.transform, new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * reculDesEtincelles);
                    etincelle.PoserLesCotes(new Vector2(11f, 0f));
                    etincelle.PoserLesParametres(new Vector4(0.5f, 0.85f, 0f, 0f));
                    etincelle.PoserLaSecondaire(UI2Clair.Tactile.ChargeTete, 0f, 0f);
                    peau._etincellesImages[i] = etincelle.GetComponent<Image>();
                    Couleur(peau._etincellesImages[i], Alpha(UI2Clair.Tactile.ChargeFin, 0f));
                    peau._etincelles[i] = etincelle;
                }
                return peau;
            }

            /// <summary>Un bouton de verre et son icône ; <paramref name="pointeur"/> ajoute le pointeur de visée,
            /// <paramref name="recharge"/> la jauge de recharge et son éclair, <paramref name="eclats"/> les deux éclats.</summary>
            public static PeauBouton Verre(TouchActionButton bouton, string sprite, float fractionIcone, bool recharge, bool eclats, bool pointeur = false)
            {
                PeauBouton peau = Socle(bouton);
                peau.Corps();
                if (pointeur)
                {
                    peau._visee = Enfant("Visee", peau._racine, Vector2.zero);
                    float reculDuPointeur = peau._rayon + 15.5f;
                    peau._pointeur = Forme("Pointeur", peau._visee, UI2FormeDEmote.Mode.Pointeur, 37.2f);
                    peau._pointeurImage = peau._pointeur.GetComponent<Image>();
                    Position((RectTransform)peau._pointeur.transform, new Vector2(0f, reculDuPointeur));
                    peau._pointeur.PoserLesCotes(new Vector2(8.5f, 8.5f));
                    peau._pointeur.PoserLesParametres(new Vector4(2.55f, 0f, 0f, 0f));
                    peau._pointeur.PoserLaSecondaire(UI2Clair.Tactile.VerreLisere, 1.6f, 0f);
                    peau._pointeur.PoserLOmbre(new Vector3(0.9f, 2.5f, 0.35f));
                    Couleur(peau._pointeurImage, Alpha(UI2Clair.Tactile.EncreIcone, 0f));
                }
                if (recharge)
                {
                    // The recharge ring is inset 1.2 units, so it lies over the disc's rim rather
                    // than outside it.
                    float intérieur = peau._rayon - 1.2f;
                    peau._recharge = Forme("Recharge", peau._racine, UI2FormeDEmote.Mode.Bouton,
                        2f * (intérieur + 10.5f), true);
                    peau._rechargeImage = peau._recharge.GetComponent<Image>();
                    peau._recharge.PoserLesCotes(new Vector2(intérieur, 5f));
                    peau._recharge.PoserLaSecondaire(UI2Clair.Tactile.Recharge, 5.5f, 0f);
                    peau._recharge.PoserLOmbre(new Vector3(0.9f, 2.5f, 0.35f));
                    Couleur(peau._rechargeImage, Alpha(UI2Clair.Tactile.Recharge, 0f));
                }
                float coteIcone = bouton.DiametreVisible * fractionIcone;
                peau._pastille = Enfant("Pastille", peau._racine, new Vector2(coteIcone, coteIcone));
                peau._icone = Icone("Icone", peau._pastille, coteIcone, sprite);
                if (eclats) Eclats(peau._racine, bouton.DiametreVisible);
                if (recharge)
                {
                    // l'anneau de l'éclair, éteint jusqu'à la fin de la recharge
                    peau._eclair = Forme("Eclair", peau._racine, UI2FormeDEmote.Mode.Anneau,
                        2f * (peau._rayon * 1.30f + 3.5f) + 2f);
                    peau._eclairImage = peau._eclair.GetComponent<Image>();
                    peau._eclair.PoserLesCotes(new Vector2(peau._rayon, 3.5f));
                    Couleur(peau._eclairImage, Alpha(UI2Clair.Tactile.Recharge, 0f));
                }
                return peau;
            }

            /// <summary>Les deux éclats en bulle (<seealso cref="UI2FormeDEmote.Mode.Bulle"/>) sur la gorge du verre,
            /// à 36° et 62°, le second plus petit ; ils ne reçoivent pas les clics.</summary>
            private static void Eclats(RectTransform racine, float diametre)
            {
                for (int i = 0; i < 2; i++)
                {
                    float angle = (i == 0 ? 36f : 62f) * Mathf.Deg2Rad;
                    // The distances are fractions of the diameter: for 100 units, 35 and 32 from
                    // the centre.
                    float tiers = diametre * (i == 0 ? 0.35f : 0.32f);
                    float epaisseur = 11f * (i == 0 ? 1f : 0.72f);
                    float longueur = 4f;
                    float kerf = 2f;
                    RectTransform rect = PeauTactile.Enfant("Eclat" + i, racine,
                        new Vector2(longueur + 2f * kerf, epaisseur + 2f * kerf));
                    rect.gameObject.AddComponent<Image>().raycastTarget = false;
                    UI2FormeDEmote eclat = rect.gameObject.AddComponent<UI2FormeDEmote>();
                    eclat.mode = UI2FormeDEmote.Mode.Bulle;
                    eclat.marge = kerf;
                    eclat.parametres = new Vector4(-1f, 0f, 0f, 0f);
                    eclat.couleurSecondaire = UI2Clair.Tactile.Eclats;
                    eclat.avecSecondaire = true;
                    eclat.lisere = 0f;
                    eclat.Rafraichir();
                    Position(rect, new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * tiers);
                    // Each glint is turned to its own angle, so its long side follows the curve of
                    // the disc.
                    Rotation(rect, angle);
                }
            }

            private void PoserLeDisque(Color haut, Color bas, Color levre, Color lisere, Color lueur,
                float levreMm, float reflet, float appui, float lueurPart, float opacite, float levreEnfoncee)
            {
                Couleur(_corpsImage, haut);
                // The lip height is millimetres × U, squashed toward levreEnfoncee as the press
                // goes to 1. On glass: 0.25 mm → 2.5 units at rest and 1.125 at full press (×
                // 0.45).
                float hauteur = levreMm * U * Mathf.Lerp(1f, levreEnfoncee, appui);
                _corps.PoserLesCotes(new Vector2(_rayon, hauteur));
                _corps.PoserLesParametres(ParametresDeBouton(bas, levre, lisere, opacite));
                // The glow share is clamped to 0..1, then scaled by U, so it spans 0..10 units.
                _corps.PoserLaSecondaire(lueur, 2.4f, U * Mathf.Clamp01(lueurPart));
                _corps.PoserLeReflet(reflet);
                // l'ombre portée se resserre et pâlit à l'appui
                float paresse = Mathf.Lerp(1f, 0.45f, appui);
                _corps.PoserLOmbre(new Vector3(3.5f * paresse, 8.5f, 0.3f * paresse));
            }

            /// <summary>Pose l'état d'un bouton de verre : l'échelle, le disque, l'encre de l'icône, la recharge et l'éclair.</summary>
            public void PoserVerre(in VueBouton v)
            {
                Echelle(_racine, v.Echelle);
                PoserLeDisque(UI2Clair.Tactile.VerreHaut, UI2Clair.Tactile.VerreBas,
                    UI2Clair.Tactile.VerreLevre,
                    v.Indisponible ? UI2Clair.Tactile.VerreLisereIndisponible : UI2Clair.Tactile.VerreLisere,
                    UI2Clair.Tactile.LueurVerre, 0.25f, 0.7f, v.Appui, v.Lueur, v.Opacite, 0.45f);
                Couleur(_icone, v.Indisponible ? UI2Clair.Tactile.EncreIndisponible : UI2Clair.Tactile.EncreIcone);
                if (_recharge != null)
                {
                    // The recharge ring shows only while the button is unavailable and has
                    // measurable progress. Otherwise it is hidden and its parameters are left
                    // untouched.
                    bool montree = v.Indisponible && v.Recharge > 0.0005f;
                    Couleur(_rechargeImage, Alpha(UI2Clair.Tactile.Recharge, montree ? 1f : 0f));
                    if (montree) _recharge.PoserLesParametres(ParametresDeJauge(v.Recharge, null, 0f, 0f));
                }
                if (_eclair != null)
                {
                    // The flash fades linearly with Eclair and is fully transparent once Eclair
                    // reaches 1 or the flash is inactive. The scale falls back to 1 so the next
                    // flash starts unscaled.
                    Couleur(_eclairImage, Alpha(UI2Clair.Tactile.Recharge, v.EclairActif ? 0.95f * (1f - v.Eclair) : 0f));
                    Echelle(_eclair.transform, v.EclairActif ? v.EclairEchelle : 1f);
                }
            }

            /// <summary>La visée d'un bouton de verre : le pointeur, montré et tourné vers l'angle de visée, et la
            /// pastille de l'icône déplacée d'une course donnée.</summary>
            public void PoserViseeDeVerre(bool pointeurVisible, float angle, Vector2 pastille, float courseIconeMm)
            {
                if (_pointeurImage != null)
                {
                    Couleur(_pointeurImage, Alpha(UI2Clair.Tactile.EncreIcone, pointeurVisible ? 1f : 0f));
                    if (pointeurVisible) Rotation(_visee, angle);
                }
                // The pad offset is scaled by millimetres/4. Melee passes 1.1, so a unit vector
                // moves the icon 0.275 units.
                if (_pastille != null) Position(_pastille, pastille * (courseIconeMm / 4f));
            }

            /// <summary>Pose l'état du lancer, qui passe vers le verre selon <c>v.Verre</c> : le disque, le frisbee, le
            /// moyeu et le rappel, la jauge et son reflet pulsé, le pointeur de visée et les quatre étincelles qui
            /// tournent avec la visée, chacune à sa phase.</summary>
            public void PoserLancer(in VueLancer v)
            {
                VueBouton bouton = v.Bouton;
                // verre is clamped so every Lerp below stays between the throw and glass palettes.
                float verre = Mathf.Clamp01(v.Verre);
                Echelle(_racine, bouton.Echelle);
                PoserLeDisque(Color.Lerp(UI2Clair.Tactile.LancerHaut, UI2Clair.Tactile.VerreHaut, verre),
                    Color.Lerp(UI2Clair.Tactile.LancerBas, UI2Clair.Tactile.VerreBas, verre),
                    Color.Lerp(UI2Clair.Tactile.LancerLevre, UI2Clair.Tactile.VerreLevre, verre),
                    Color.Lerp(UI2Clair.Tactile.LancerLisere, UI2Clair.Tactile.VerreLisere, verre),
                    Color.Lerp(UI2Clair.Tactile.LueurLancer, UI2Clair.Tactile.LueurVerre, verre),
                    Mathf.Lerp(0.6f, 0.25f, verre),
                    Mathf.Lerp(0.85f, 0.7f, verre), bouton.Appui, bouton.Lueur, bouton.Opacite, 0.35f);
                // The throw icon moves with the same rule as glass, with a 1.5 mm course giving
                // 0.375 units per unit of offset.
                Position(_pastille, v.Pastille * (1.5f / 4f));
                // le frisbee et le moyeu s'effacent vers le verre, le rappel y apparaît
                Couleur(_icone, Alpha(UI2Clair.Tactile.EncreSurJaune, 1f - verre));
                Couleur(_moyeu, Alpha(UI2Clair.Tactile.VerreHaut, 1f - verre));
                Couleur(_rappel, Alpha(UI2Clair.Tactile.EncreIcone, verre));
                Couleur(_jaugeImage, Alpha(v.JaugeCouleur, 1f));
                _jauge.PoserLesParametres(ParametresDeJauge(v.Jauge, null, 0f, 0f));
                _jauge.PoserLaSecondaire(UI2Clair.Tactile.ChargeTete, 9.5f, 11f);
                // A negative reflet is passed when the gauge is empty. Otherwise the pulse is
                // floored at 0.55 so the highlight never drops below it while charging.
                _jauge.PoserLeReflet(v.Jauge > 0.0005f ? Mathf.Max(0.55f, v.Pulsation) : -1f);
                Couleur(_pointeurImage, Alpha(UI2Clair.Tactile.EncreIcone, v.PointeurVisible ? 1f : 0f));
                if (v.PointeurVisible) Rotation(_visee, v.PointeurAngle);
                // The sparks are placed on the diagonals, a half step (π/4) off the aim angle, so
                // they sit between the pointer and the cardinal points. They fall back to the
                // upright when no aim is shown.
                float anglesDu4 = (v.PointeurVisible ? v.PointeurAngle : 0f) + Mathf.PI / _etincelles.Length;
                for (int i = 0; i < _etincelles.Length; i++)
                {
                    float angle = anglesDu4 + 2f * Mathf.PI * i / _etincelles.Length;
                    Position((RectTransform)_etincelles[i].transform,
                        new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * _rayonEtincelles);
                    // chaque étincelle suit le sinus de la charge, décalé d'un quart de tour
                    float x = 0f;
                    // A negative Etincelles value leaves x at 0, which makes every spark fully
                    // transparent and drawn at 0.6 scale.
                    if (v.Etincelles >= 0f)
                    {
                        // Each spark is offset by a quarter of the charge cycle, and the half sine
                        // keeps it in 0..1. With Etincelles = 0.3, spark 1 gets sin(0.55·π) ≈ 0.99
                        // while spark 3 gets sin(0.05·π) ≈ 0.16.
                        x = Mathf.Sin(Mathf.Repeat(v.Etincelles + i / (float)_etincelles.Length, 1f) * Mathf.PI);
                    }
                    Couleur(_etincellesImages[i], Alpha(UI2Clair.Tactile.ChargeFin, x));
                    Echelle(_etincelles[i].transform, Mathf.Lerp(0.6f, 1f, x));
                }
            }
        } // PeauBouton

        /// <summary>Le stick : le voile du socle, l'anneau qui s'élargit du fantôme vers le socle à mesure qu'on le
        /// tient, la pastille du pouce et le chevron de direction.</summary>
        private sealed class PeauStick
        {
            private readonly UI2FormeDEmote _voile;
            private readonly UI2FormeDEmote _anneau;
            private readonly UI2FormeDEmote _pastille;
            private readonly UI2FormeDEmote _chevron;
            private readonly Image _voileImage;
            private readonly Image _anneauImage;
            private readonly Image _pastilleImage;
            private readonly Image _chevronImage;
            private readonly RectTransform _direction;
            private readonly RectTransform _pastilleDuStick;
            private readonly float _rayonBase;
            private readonly float _rayonPastille;
            private readonly float _rayonFantome;// l'anneau au repos, 14 mm
            private readonly CanvasGroup _pastilleGroupe;

            public PeauStick(TouchJoystick stick)
            {
                RectTransform socle = stick.Socle;
                RectTransform pastille = stick.Pastille;
                _rayonBase = stick.DiametreDuSocle * 0.5f;
                // The idle ring is 14 mm across, converted by the layout helper, so its radius is
                // half that in units.
                _rayonFantome = MiseEnPageTactile.Unites(14f) * 0.5f;
                _rayonPastille = stick.DiametreDeLaPastille * 0.5f;
                _pastilleDuStick = pastille;
                float voile = 25f;
                _voile = Forme("Voile", socle, UI2FormeDEmote.Mode.Bouton,
                    2f * (_rayonBase + voile));
                _voileImage = _voile.GetComponent<Image>();
                _voile.PoserLesCotes(new Vector2(_rayonBase - 6.5f, 0f));
                _anneau = Forme("Anneau", socle, UI2FormeDEmote.Mode.Bouton, 2f * (_rayonBase + voile), true);
                _anneauImage = _anneau.GetComponent<Image>();
                _direction = Enfant("Direction", socle, Vector2.zero);
                _chevron = Forme("Chevron", _direction, UI2FormeDEmote.Mode.Pointeur, 35.2f);
                _chevronImage = _chevron.GetComponent<Image>();
                Position((RectTransform)_chevron.transform, new Vector2(0f, _rayonBase + 14f));
                _chevron.PoserLesCotes(new Vector2(7.5f, 7.5f));
                _chevron.PoserLesParametres(new Vector4(2.25f, 0f, 0f, 0f));
                _chevron.PoserLaSecondaire(UI2Clair.Tactile.VerreLisere, 1.6f, 0f);
                _chevron.PoserLOmbre(new Vector3(0.9f, 2.5f, 0.35f));
                _pastille = Forme("Pastille", pastille, UI2FormeDEmote.Mode.Bouton, 2f * (_rayonPastille + voile));
                _pastilleImage = _pastille.GetComponent<Image>();
                _pastilleGroupe = _pastille.gameObject.AddComponent<CanvasGroup>();
                // Turning off raycasts on the pad skin keeps it from catching the touches the
                // joystick itself reads.
                _pastilleGroupe.blocksRaycasts = false;
                _pastilleGroupe.interactable = false;
                // Moving the pad last among the base's children makes it draw over the chevron and
                // the ring created above.
                pastille.SetAsLastSibling();// au-dessus du chevron
            }

            /// <summary>La tenue élargit l'anneau vers le socle, épaissit son trait et fait apparaître le voile, la
            /// pastille et le chevron, qui suit la direction au bord du socle ou de la pastille.</summary>
            public void Poser(in VueStick v)
            {
                float tenue = Mathf.Clamp01(v.Tenue);
                Couleur(_voileImage, UI2Clair.Tactile.VerreHaut);
                _voile.PoserLesParametres(ParametresDeBouton(UI2Clair.Tactile.VerreBas, null, null,
                    Mathf.Lerp(0f, 0.2f, tenue)));
                float poucePresse = Mathf.Lerp(0.5f, 0.65f, tenue) * U;
                float rayonDeSocle = Mathf.Lerp(_rayonFantome, _rayonBase, tenue);
                // The ring's centre line is pulled in by half its stroke, so the outer edge lands
                // on the interpolated radius. At full grip that is _rayonBase − 3.25 with a
                // 6.5-unit stroke.
                _anneau.PoserLesCotes(new Vector2(rayonDeSocle - poucePresse * 0.5f, poucePresse));
                Couleur(_anneauImage, UI2Clair.Tactile.JaugePiste);
                float anneau = Mathf.Lerp(0.22f, 0.88f, tenue);
                _anneau.PoserLesParametres(ParametresDeJauge(0f, UI2Clair.Tactile.JaugePiste, anneau, 0f));
                // The shadow opacity scales with the ring opacity, so it reaches the 0.35 used
                // elsewhere only at full grip (0.88/0.88).
                _anneau.PoserLOmbre(new Vector3(0.9f, 2.5f, 0.35f * anneau / 0.88f));
                Couleur(_pastilleImage, UI2Clair.Tactile.VerreHaut);
                _pastille.PoserLesCotes(new Vector2(_rayonPastille, 2.5f));
                _pastille.PoserLesParametres(ParametresDeBouton(UI2Clair.Tactile.VerreBas, UI2Clair.Tactile.VerreLevre,
                    UI2Clair.Tactile.VerreLisere, Mathf.Lerp(0f, 0.72f, tenue)));
                _pastille.PoserLaSecondaire(UI2Clair.Tactile.LueurVerre, 2.4f, 0f);
                _pastille.PoserLeReflet(0.7f);
                _pastille.PoserLOmbre(new Vector3(3.5f, 8.5f, 0.3f * Mathf.Lerp(0.6f, 1f, tenue)));
                float abrit = tenue;
                // The pad's CanvasGroup alpha fades the whole pad with grip. Writing it only when
                // it differs avoids dirtying the canvas every frame.
                if (!Mathf.Approximately(_pastilleGroupe.alpha, abrit)) _pastilleGroupe.alpha = abrit;
                Couleur(_chevronImage, Alpha(UI2Clair.Tactile.EncreIcone, v.ChevronVisible ? tenue : 0f));
                if (v.ChevronVisible)
                {
                    Rotation(_direction, v.ChevronAngle);
                    // le chevron se tient au bord du socle, ou au-delà de la pastille quand elle en sort
                    float bordDuChevron = Mathf.Max(_rayonBase, _pastilleDuStick.anchoredPosition.magnitude + _rayonPastille);
                    // The 14-unit gap over the edge matches the chevron's built position, so a
                    // visible chevron never jumps at its first pose.
                    Position((RectTransform)_chevron.transform, new Vector2(0f, bordDuChevron + 14f));
                }
            }
        } // PeauStick
    }
}
