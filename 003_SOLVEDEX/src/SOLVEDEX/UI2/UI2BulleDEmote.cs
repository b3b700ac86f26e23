/*
 * A pooled on-screen emote bubble that shows one player's emote either as a tailed bubble with
 * text or a pose glyph, or as an image sticker. Montrer sets it up from a seat, key, form,
 * optional content settings and player colour. Habiller then builds the geometry and records the
 * body size and centre that the ripple and shards later read. Each frame the caller passes the
 * tail tip to Evaluer, which eases the occlusion, dismisses the bubble after its hold time and
 * calls PoserAuTemps, a pure function of elapsed time and exit progress. When the exit finishes,
 * Evaluer calls Liberer and returns false so the caller can pool the object again.
 */
using UnityEngine;
using UnityEngine.UI;
using TextMeshProUGUI = TMPro.TextMeshProUGUI;
using SOLVEDEX.Recompenses;
using static SOLVEDEX.UI2.UI2Clair;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La bulle d'une emote à l'écran — qu'elle vienne de la roue ou d'une ligne du tchat,
    /// les deux se voient pareil.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2BulleDEmote : MonoBehaviour
    {
        /// <summary>
        /// Libre is pooled and inactive, Visible covers the entrance and the hold, and Sortie is
        /// the exit fade that ends in Liberer.
        /// </summary>
        public enum Etat { Libre, Visible, Sortie }

        /// <summary>Le pivot du geste (taille nulle, à la pointe de la queue) : échelle, rotation et flottement s'y appliquent.</summary>
        [Tooltip("Le pivot du geste (taille nulle, à la pointe de la queue) : échelle, rotation et flottement s'y appliquent.")]
        public RectTransform pivot;
        /// <summary>L'alpha de toute la bulle (fondus, occultation par le frisbee).</summary>
        [Tooltip("L'alpha de toute la bulle (fondus, occultation par le frisbee).")]
        public CanvasGroup groupe;
        /// <summary>La bulle à queue (texte, étiquette de pose) : `UI2FormeDEmote` mode Bulle.</summary>
        [Tooltip("La bulle à queue (texte, étiquette de pose) : `UI2FormeDEmote` mode Bulle.")]
        public Image fond;
        /// <summary>Le texte de la bulle, ou le nom d'une pose.</summary>
        [Tooltip("Le texte de la bulle, ou le nom d'une pose.")]
        public TextMeshProUGUI texte;
        /// <summary>Le glyphe d'une pose (blanc de contenu, teinté à l'encre).</summary>
        [Tooltip("Le glyphe d'une pose (blanc de contenu, teinté à l'encre).")]
        public Image glyphe;
        /// <summary>L'autocollant d'une emote d'image.</summary>
        [Tooltip("L'autocollant d'une emote d'image.")]
        public Image autocollant;
        /// <summary>L'éclair blanc qui traverse l'autocollant quand il se colle (`UI2FormeDEmote` Silhouette, même sprite).</summary>
        [Tooltip("L'éclair blanc qui traverse l'autocollant quand il se colle (`UI2FormeDEmote` Silhouette, même sprite).")]
        public Image eclair;
        /// <summary>L'onde qui s'ouvre sous la bulle (`UI2FormeDEmote` Anneau plein).</summary>
        [Tooltip("L'onde qui s'ouvre sous la bulle (`UI2FormeDEmote` Anneau plein).")]
        public Image onde;
        /// <summary>Les éclats de l'apparition (`UI2FormeDEmote` Éclat).</summary>
        [Tooltip("Les éclats de l'apparition (`UI2FormeDEmote` Éclat).")]
        public Image[] eclats = new Image[0];

        /// <summary>
        /// Cached in Awake; Montrer and Evaluer fetch it again if it is still null, since Awake
        /// only runs once the object has been active.
        /// </summary>
        RectTransform racine;
        Etat etat;
        FormeDEmote forme;
        UI2EmoteDeContenu.Entree entree;
        /// <summary>
        /// The time Montrer ran; Evaluer measures the age from it to drive both the entrance and
        /// the automatic dismissal.
        /// </summary>
        float debut;
        /// <summary>
        /// Start time, duration and target scale of the exit, all set by Congedier.
        /// </summary>
        float debutSortie;
        float dureeSortie;
        float echelleSortie;
        /// <summary>
        /// Written by HabillerLaBulle or HabillerLAutocollant, then read by the ripple and shard
        /// placement, so it is only valid after Habiller.
        /// </summary>
        Vector2 centreDuCorps;
        Vector2 tailleDuCorps;
        /// <summary>
        /// A per-bubble phase in [0,1) that offsets the sway and the shard angles, so bubbles shown
        /// together do not move in step.
        /// </summary>
        float graine;

        /// <summary>
        /// A seat of -1 with an empty key marks a free pool slot; Liberer restores both.
        /// </summary>
        int siege = -1;
        string cle = string.Empty;
        /// <summary>
        /// Multipliers from the content settings, which stay at 1 when no content is given.
        /// </summary>
        float rebond = 1f, balance = 1f, eclatsForce = 1f;
        bool avecOnde = true;
        /// <summary>
        /// Alpha multiplier that eases toward 0.22 while the bubble is occluded and back toward 1
        /// when it is not.
        /// </summary>
        float occultation = 1f;
        /// <summary>
        /// The alpha the bubble had when its exit began, so the fade starts from there instead of
        /// jumping back to full.
        /// </summary>
        float alphaDeSortie = 1f;

        public Etat EtatCourant { get { return etat; } }
        public int Siege { get { return siege; } }
        public string Cle { get { return cle; } }
        public FormeDEmote Forme { get { return forme; } }
        public float Debut { get { return debut; } }
        public bool EstVisible { get { return etat == Etat.Visible; } }
        public Vector2 TailleDuCorps { get { return tailleDuCorps; } }
        public Vector2 CentreDuCorps { get { return centreDuCorps; } }

        void Awake() { racine = transform as RectTransform; }

        // -- piscine ------------------------------------------------------------

        public void Liberer()
        {
            // Hides through the group alpha and deactivates the object; the pool reuses it through
            // Montrer.
            etat = Etat.Libre;
            siege = -1;
            cle = string.Empty;
            if (groupe != null) groupe.alpha = 0f;
            gameObject.SetActive(false);
        }

        /// <summary>Fait apparaître l'emote dans le corps de la bulle du joueur.</summary>
        public void Montrer(int siegeDuJoueur, string cleDEmote, FormeDEmote formeDEmote,
                            string texteAffiche, Sprite image, Sprite glypheDePose,
                            UI2EmoteDeContenu contenu, Color couleurDuJoueur, float maintenant)
        {
            if (racine == null) racine = transform as RectTransform;
            siege = siegeDuJoueur;
            cle = cleDEmote ?? string.Empty;
            forme = formeDEmote;
            // An image emote without a sprite falls back to the text form, so the key is shown as
            // text instead of an empty sticker.
            if (forme == FormeDEmote.Image && image == null) forme = FormeDEmote.Texte; // filet muet
            // Without content, images get the Colle entrance and other forms get Pop, which
            // PoserAuTemps handles in its default branch.
            entree = contenu != null ? contenu.entree
                   : forme == FormeDEmote.Image ? UI2EmoteDeContenu.Entree.Colle : UI2EmoteDeContenu.Entree.Pop;
            rebond = contenu != null ? contenu.rebond : 1f;
            balance = contenu != null ? contenu.balance : 1f;
            eclatsForce = contenu != null ? contenu.eclats : 1f;
            avecOnde = contenu == null || contenu.onde;
            // A shard colour of pure white counts as unset and is replaced by the readable outline
            // colour.
            var couleurDesEclats = contenu != null && contenu.couleurDesEclats != Color.white
                ? contenu.couleurDesEclats : LisereLisible(couleurDuJoueur);
            // The fractional part of a scaled sine of seat, key length and time gives a value in
            // [0,1).
            graine = Mathf.Abs(Mathf.Sin((siege + 1) * 12.9898f + cle.Length * 78.233f + maintenant)) * 43758.5453f % 1f;

            gameObject.SetActive(true);
            // Sets tailleDuCorps and centreDuCorps, which the first pose below already needs for
            // the shards.
            Habiller(texteAffiche, image, glypheDePose, couleurDuJoueur, couleurDesEclats);

            debut = maintenant;
            // Clears the occlusion and exit alpha that a reused bubble may still carry from its
            // last use.
            occultation = 1f;
            alphaDeSortie = 1f;
            etat = Etat.Visible;
            // Poses the first frame right away, so the bubble never shows a leftover transform
            // from its previous use.
            PoserAuTemps(0f, 0f);
        }

        /// <summary>Commence la sortie, en partant de l'état où l'on est.</summary>
        public void Congedier(float duree, float echelle, float maintenant)
        {
            // A free bubble has nothing to dismiss.
            if (etat == Etat.Libre) return;
            float d = UI2Motion.DureeClaire(duree);
            float depart;
            if (etat == Etat.Sortie)
            {
                // If a running exit will end within the requested duration, it is kept. For
                // example, a 0.3 s exit started at 10.0 has 0.1 s left at 10.2, so a new 0.3 s
                // request is ignored.
                if (debutSortie + dureeSortie - maintenant <= d) return;   // déja presque parti
                // The alpha the running exit has reached becomes the start of the new one, so the
                // fade continues without a jump.
                float avancement = dureeSortie > 0f ? Mathf.Clamp01((maintenant - debutSortie) / dureeSortie) : 1f;
                depart = alphaDeSortie * (1f - UI2Motion.ProgressionDeSortie(avancement));
            }
            else depart = AlphaDEntree(maintenant - debut);   // on était encore en entrée
            alphaDeSortie = depart;
            etat = Etat.Sortie;
            debutSortie = maintenant;
            dureeSortie = d;
            echelleSortie = echelle;
        }

        /// <summary>
        /// Repeats the entrance alpha formula of PoserAuTemps so an early dismissal starts from
        /// exactly the alpha that is on screen; the two must change together.
        /// </summary>
        static float AlphaDEntree(float t)
        {
            float duree = UI2Motion.DureeClaire(0.15f);
            return UI2Motion.RegimeClair == UI2Motion.Regime.Desactive || duree <= 0f
                ? 1f : UI2Motion.Progression(t / duree);
        }

        /// <summary>Un pas de l'animation. Retourne false une fois éteinte (l'appelant la rend à la
        /// piscine).</summary>
        public bool Evaluer(float maintenant, float dt, Vector2 pointe, bool occultee)
        {
            // Tells the caller that this bubble is already back in the pool.
            if (etat == Etat.Libre) return false;
            if (racine == null) racine = transform as RectTransform;
            // The bubble follows the tail tip that the caller supplies each frame.
            racine.anchoredPosition = pointe;
            float cible = occultee ? 0.22f : 1f;
            // The alpha moves at 0.78 per 0.1 s. At dt 0.016 the step is 0.1248, so going from 1
            // to 0.22 takes about 6 frames, or 0.1 s.
            float pas = dt / 0.1f;
            occultation = Mathf.MoveTowards(occultation, cible, pas * 0.78f);

            float age = maintenant - debut;
            // The hold time is the entrance duration plus 2.5 s.
            float dureeHors = UI2Motion.DureeClaire(0.15f) + 2.5f;
            // The exit start is set to the exact expiry time rather than now, so a late frame does
            // not lengthen the bubble's life.
            if (etat == Etat.Visible && age >= dureeHors)
                Congedier(0.3f, 0.9f, debut + dureeHors);

            float avancement = 0f;
            if (etat == Etat.Sortie)
            {
                avancement = dureeSortie > 0f ? Mathf.Clamp01((maintenant - debutSortie) / dureeSortie) : 1f;
                // The exit is complete: the bubble frees itself and asks the caller to pool it.
                if (avancement >= 1f) { Liberer(); return false; }
            }
            // The age since appearance, not since the exit, is passed, so sway and float continue
            // smoothly during the exit.
            PoserAuTemps(age, avancement);
            return true;
        }

        /// <summary>Pose tout l'état de l'animation pour un temps donné (aussi utilisé par le cinéma).</summary>
        public void PoserAuTemps(float t, float sortie)
        {
            // Desactive skips the entrance fade. Only Complet plays the spring, sway, flash,
            // ripple and shards; any other regime gets the fades alone.
            UI2Motion.Regime regime = UI2Motion.RegimeClair;
            bool complet = regime == UI2Motion.Regime.Complet;
            bool desactive = regime == UI2Motion.Regime.Desactive;
            float duree = UI2Motion.DureeClaire(0.15f);
            float alphaEntree = desactive || duree <= 0f ? 1f : UI2Motion.Progression(t / duree);
            float alphaSortie = 1f - UI2Motion.ProgressionDeSortie(sortie);
            // While exiting, alpha is the starting exit alpha times what is left of the fade;
            // otherwise it is the entrance alpha. Both are multiplied by the occlusion.
            float alpha = (etat == Etat.Sortie ? alphaDeSortie * alphaSortie : alphaEntree) * occultation;
            if (groupe != null) groupe.alpha = Mathf.Clamp01(alpha);

            float echelle = 1f;
            // At rest the sticker is tilted by -4 degrees.
            float angle = forme == FormeDEmote.Image ? -4f : 0f;
            float flottement = 0f;
            if (complet)
            {
                // The spring damping comes from rebond: 0 gives 0.95, 1 gives 0.5, and values
                // outside [0,1] are clamped.
                float rebondL = UI2Motion.Ressort(t, 3.1f, Mathf.Lerp(0.95f, 0.5f, Mathf.Clamp01(rebond)));
                switch (entree)
                {
                    case UI2EmoteDeContenu.Entree.Colle:
                        // LerpUnclamped lets a spring overshoot carry the scale past 1 and the
                        // tilt past its rest angle.
                        echelle = Mathf.LerpUnclamped(1.35f, 1f, rebondL);
                        angle += Mathf.LerpUnclamped(-12f, 0f, rebondL);
                        break;
                    case UI2EmoteDeContenu.Entree.Monte:
                        echelle = 1f;
                        // Rises from 16 units below over twice the entrance duration, with no
                        // scale change.
                        flottement = -16f * (1f - UI2Motion.Progression(duree > 0f ? t / (duree * 2f) : 1f));
                        break;
                    default: // Pousse
                        // Scales up from 0.55 and rises from 10 units below over a single entrance
                        // duration.
                        echelle = Mathf.LerpUnclamped(0.55f, 1f, rebondL);
                        flottement = -10f * (1f - UI2Motion.Progression(duree > 0f ? t / duree : 1f));
                        break;
                }
                // Le balancement lent, réglé par `balance`.
                float balancement = Mathf.Clamp01((t - duree - 0.12f) / 0.35f) * balance;
                // Floats by ±2.5 units on a 1.6 s period, phase-shifted by graine.
                flottement += Mathf.Sin(Mathf.PI * 2f * (t / 1.6f + graine)) * 2.5f * balancement;
                if (forme == FormeDEmote.Image)
                    angle += Mathf.Sin(Mathf.PI * 2f * (t / 2.2f + graine * .7f)) * 2.5f * balancement;

                if (etat == Etat.Sortie)
                {
                    // During the exit the bubble shrinks toward echelleSortie and drifts 12 units
                    // along +y.
                    float recul = UI2Motion.ProgressionDeSortie(sortie);
                    echelle *= Mathf.Lerp(1f, echelleSortie, recul);
                    flottement += 12f * UI2Motion.Progression(sortie);
                }
            }

            if (pivot != null)
            {
                pivot.localScale = new Vector3(echelle, echelle, 1f);
                pivot.localEulerAngles = new Vector3(0f, 0f, angle);
                pivot.anchoredPosition = new Vector2(0f, flottement);
            }

            // L'éclair de collage : la silhouette blanche de l'autocollant, qui s'efface vite.
            if (eclair != null)
            {
                // The flash only plays for a sticker with the Colle entrance in the full motion
                // regime.
                bool estCole = complet && forme == FormeDEmote.Image
                    && entree == UI2EmoteDeContenu.Entree.Colle;
                float alphaEclair = 0f;
                if (estCole)
                {
                    // The flash runs from 0.06 to 0.20 s at 0.85·(1-p)²; at t=0.13, p is 0.5 and
                    // the alpha is 0.2125.
                    float p = (t - 0.06f) / 0.14f;
                    alphaEclair = p < 0f || p > 1f ? 0f : (1f - p) * (1f - p) * 0.85f;
                }
                Color ce = eclair.color;
                ce.a = alphaEclair;
                eclair.color = ce;
                // The flash image is disabled whenever it is practically invisible, and enabled is
                // only written when its value changes.
                if (eclair.enabled != (alphaEclair > .001f)) eclair.enabled = alphaEclair > .001f;
            }

            // L'onde d'appui, sous les pieds de la bulle.
            if (onde != null)
            {
                const float debutOnde = 0.075f;
                // The ripple lives from 0.075 to 0.375 s, grows from scale 1 to 1.38 and fades as
                // 0.5·(1-p)².
                bool enOnde = complet && avecOnde && t >= debutOnde
                    && t < debutOnde + 0.3f;
                if (onde.enabled != enOnde) onde.enabled = enOnde;
                if (enOnde)
                {
                    float p = Mathf.Clamp01((t - debutOnde) / 0.3f);
                    float e = Mathf.Lerp(1f, 1.38f, UI2Motion.Progression(p));
                    onde.rectTransform.localScale = new Vector3(e, e, 1f);
                    Color b = onde.color;
                    b.a = 0.5f * (1f - p) * (1f - p);
                    onde.color = b;
                }
            }

            // Les éclats sortent du corps de la bulle.
            if (eclats != null)
            {
                // The active count is the shard count times the clamped force, rounded; with 8
                // shards and a force of 0.5, four fly. A force above 1 uses every shard and also
                // widens the radius.
                int atifs = Mathf.Clamp(Mathf.RoundToInt(eclats.Length * Mathf.Clamp01(eclatsForce)), 0, eclats.Length);
                if (eclatsForce > 1f) atifs = eclats.Length;
                const float duree2 = 0.46f;
                for (int i = 0; i < eclats.Length; i++)
                {
                    Image particule = eclats[i];
                    if (particule == null) continue;
                    // Shards only fly during the first 0.46 s, and inactive ones are disabled.
                    bool actif = complet && i < atifs && t < duree2;
                    if (particule.enabled != actif) particule.enabled = actif;
                    if (!actif) continue;
                    float p = Mathf.Clamp01(t / duree2);
                    // Per-shard jitter in [0,1), built from graine and a 0.618 step per index.
                    float hasard = Mathf.Repeat(graine * 7.13f + i * .618f, 1f);
                    // The active shards are spread evenly around the circle, then jittered and
                    // rotated by graine.
                    float angleParticule = (float)i / Mathf.Max(1, atifs) * Mathf.PI * 2f
                                         + hasard * .9f + graine * 6.28f;
                    float rayon = 34f * Mathf.Max(1f, eclatsForce)
                                * (.75f + .45f * hasard) * UI2Motion.Progression(p);
                    // Each shard starts on an ellipse at 85% of the body's half-size and is pushed
                    // outward by a radius of 34·max(1,force)·(0.75 to 1.2), scaled by the
                    // progression.
                    Vector2 pos = new Vector2(tailleDuCorps.x * .5f * Mathf.Cos(angleParticule),
                                              tailleDuCorps.y * .5f * Mathf.Sin(angleParticule)) * .85f
                                + new Vector2(Mathf.Cos(angleParticule), Mathf.Sin(angleParticule)) * rayon;
                    particule.rectTransform.anchoredPosition = centreDuCorps + pos;
                    // Shrinks as 1-p², stays fully opaque until p=0.55, then fades linearly to 0.
                    float k = (.75f + .5f * hasard) * (1f - p * p);
                    particule.rectTransform.localScale = new Vector3(k, k, 1f);
                    particule.rectTransform.localEulerAngles = new Vector3(0f, 0f, (hasard - .5f) * 60f + p * 45f);
                    Color b = particule.color;
                    b.a = p < .55f ? 1f : 1f - (p - .55f) / .45f;
                    particule.color = b;
                }
            }
        }

        // -- l'habillage (les géométries) ---------------------------------------

        void Habiller(string texteAffiche, Sprite image, Sprite glypheDePose,
                      Color couleurDuJoueur, Color couleurDesEclats)
        {
            // Every form except Image is drawn as a bubble; Animation is a pose that may add a
            // glyph.
            bool bulle = forme != FormeDEmote.Image;
            bool animation = forme == FormeDEmote.Animation;
            Color liseres = LisereLisible(couleurDuJoueur);

            if (fond != null) fond.gameObject.SetActive(bulle);
            if (texte != null) texte.gameObject.SetActive(bulle);
            if (glyphe != null) glyphe.gameObject.SetActive(animation && glypheDePose != null);
            if (autocollant != null) autocollant.gameObject.SetActive(!bulle);
            if (eclair != null) eclair.gameObject.SetActive(!bulle);
            // Must run before the ripple block below, because that block reads the body size and
            // centre set here.
            if (bulle) HabillerLaBulle(texteAffiche, animation ? glypheDePose : null, liseres);
            else HabillerLAutocollant(image);

            if (onde != null)
            {
                // The ripple takes the outline colour at alpha 0; PoserAuTemps raises its alpha
                // during its window.
                onde.color = new Color(liseres.r, liseres.g, liseres.b, 0f);
                onde.rectTransform.anchoredPosition = centreDuCorps;    // au centre du corps
                var forme2 = onde.GetComponent<UI2FormeDEmote>();
                if (bulle)
                {
                    // Le contour de la bulle, plus large que le corps
                    onde.rectTransform.sizeDelta = new Vector2(tailleDuCorps.x + 36f, tailleDuCorps.y + 36f);
                    if (forme2 != null)
                    {
                        forme2.mode = UI2FormeDEmote.Mode.Bulle;
                        forme2.creux = true;
                        forme2.marge = 18f;
                        forme2.lisere = 3f;
                        forme2.ombre = Vector3.zero;
                        // The same tail parameters as the bubble background, with the tail at
                        // -0.18 of the body width.
                        forme2.parametres = new Vector4(12f, 8f, 10f, -tailleDuCorps.x * .18f);
                        forme2.Rafraichir();
                    }
                }
                else
                {
                    // L'anneau plein, aux cotes tirées de la taille du corps.
                    float diametre = tailleDuCorps.x * 0.9f + 12f;
                    onde.rectTransform.sizeDelta = new Vector2(diametre, diametre);
                    if (forme2 != null)
                    {
                        forme2.mode = UI2FormeDEmote.Mode.Anneau;
                        forme2.creux = false;
                        forme2.cotes = new Vector2(tailleDuCorps.x * 0.42f, 3f);
                        forme2.parametres = Vector4.zero;
                        forme2.Rafraichir();
                    }
                }
            }

            // Un éclat sur trois en blanc, les autres à la couleur des éclats.
            if (eclats != null)
                for (int i = 0; i < eclats.Length; i++)
                {
                    if (eclats[i] == null) continue;
                    // Indices 2, 5, 8 and so on are white.
                    Color couleur = i % 3 == 2 ? Color.white : couleurDesEclats;
                    // Shards stay hidden until PoserAuTemps turns them on inside their time
                    // window.
                    couleur.a = 0f;
                    eclats[i].color = couleur;
                    eclats[i].enabled = false;
                }
        }

        void HabillerLaBulle(string texteAffiche, Sprite glypheDePose, Color liseres)
        {
            // With no display text, the bubble shows the emote key.
            string contenu = string.IsNullOrEmpty(texteAffiche) ? cle : texteAffiche;
            float largeurSouhaitee = 0f;
            // La taille de la typo.
            if (texte != null)
            {
                texte.text = contenu;
                texte.fontSize = forme == FormeDEmote.Animation ? 19f : 21f;
                largeurSouhaitee = Mathf.Ceil(texte.GetPreferredValues(contenu).x);
            }
            float hauteurDeLaBulle = forme == FormeDEmote.Animation ? 38f : 44f;
            float glypheAvecGap = glypheDePose != null ? 27f : 0f;
            // The glyph and its gap take 27 of the 246 units of maximum width.
            float largeurMaximale = 246f - glypheAvecGap;
            if (largeurSouhaitee > largeurMaximale && texte != null)
            {
                // S'il ne tient pas dans la largeur maximale, on réduit la typo.
                float echelleTexte = largeurMaximale / Mathf.Max(1f, largeurSouhaitee);
                texte.fontSize = Mathf.Max(12f, texte.fontSize * echelleTexte);
                largeurSouhaitee = largeurMaximale;
            }
            // The width is at least the height, plus 34 units of padding. A 60-unit text with no
            // glyph gives a 94 × 44 body.
            float largeurDuCorps = Mathf.Max(hauteurDeLaBulle, largeurSouhaitee + glypheAvecGap + 34f);
            tailleDuCorps = new Vector2(largeurDuCorps, hauteurDeLaBulle);

            // Le pointu, décalé ; la bulle ronde, en retrait.
            float xPointu = -largeurDuCorps * 0.18f;
            float decalage = 2.8f;
            float xRond = xPointu - decalage;
            centreDuCorps = new Vector2(-xRond, 10f + hauteurDeLaBulle * .5f);

            if (fond != null)
            {
                var rt = fond.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
                rt.pivot = new Vector2(.5f, .5f);
                rt.anchoredPosition = centreDuCorps;
                // The 18-unit margin on each side matches the marge given to the shape, leaving
                // room for the outline and the shadow.
                rt.sizeDelta = new Vector2(largeurDuCorps + 18f * 2f,
                                           hauteurDeLaBulle + 18f * 2f);
                fond.color = liseres;
                var forme2 = fond.GetComponent<UI2FormeDEmote>();
                if (forme2 != null)
                {
                    forme2.marge = 18f;
                    forme2.parametres = new Vector4(12f, 8f,
                                                    10f, xPointu);
                    forme2.couleurSecondaire = Blanc;
                    forme2.avecSecondaire = true;
                    forme2.lisere = 3f;
                    forme2.ombre = new Vector3(3f, 9f,
                                               0.2f);
                    forme2.Rafraichir();
                }
            }

            // Le texte : le glyphe de la pose, puis le texte, serrés ensemble autour du centre.
            float groupe = -(largeurSouhaitee + glypheAvecGap) * .5f;
            if (glyphe != null && glypheDePose != null)
            {
                glyphe.sprite = glypheDePose;
                glyphe.color = Encre;
                var rt = glyphe.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
                rt.sizeDelta = new Vector2(20f, 20f);
                rt.anchoredPosition = new Vector2(groupe + 20f * .5f, 0f);
            }
            if (texte != null)
            {
                var rt = texte.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
                rt.pivot = new Vector2(.5f, .5f);
                rt.sizeDelta = new Vector2(largeurSouhaitee + 2f, hauteurDeLaBulle);
                rt.anchoredPosition = new Vector2(groupe + glypheAvecGap + largeurSouhaitee * .5f, 0f);
                texte.color = Encre;
            }
        }

        void HabillerLAutocollant(Sprite image)
        {
            // Stickers use a fixed 88-unit square body, centred 16 units right of the tip and 27
            // units up.
            float taille = 88f;
            tailleDuCorps = new Vector2(taille, taille);
            centreDuCorps = new Vector2(16f, taille * .5f - 5f - 12f);
            if (autocollant != null)
            {
                autocollant.sprite = image;
                autocollant.preserveAspect = true;
                autocollant.color = Color.white;
                var rt = autocollant.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
                rt.pivot = new Vector2(.5f, .5f);
                rt.sizeDelta = new Vector2(taille, taille);
                rt.anchoredPosition = centreDuCorps;
            }
            // Le même dessin, en blanc plein, traverse l'autocollant au collage.
            if (eclair != null)
            {
                // The flash uses the same sprite and frame as the sticker and starts fully
                // transparent.
                eclair.sprite = image;
                eclair.preserveAspect = true;
                eclair.color = new Color(1f, 1f, 1f, 0f);
                var rt = eclair.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
                rt.pivot = new Vector2(.5f, .5f);
                rt.sizeDelta = new Vector2(taille, taille);
                rt.anchoredPosition = centreDuCorps;
            }
        }

        // -- la couleur de la bulle ---------------------------------------------

        /// <summary>Les bornes de saturation et de valeur du liseré.</summary>
        public const float SaturationDuGris = 0.08f;
        /// <summary>
        /// Readable outline bounds: colours below SaturationDuGris count as grey, saturation is
        /// raised to at least 0.55, and value is kept between 0.55 and 0.85.
        /// </summary>
        public const float SaturationMinimale = 0.55f;
        public const float ValeurMinimale = 0.55f;
        public const float ValeurMaximale = 0.85f;

        /// <summary>Un liseré lisible tiré de la couleur du joueur.</summary>
        public static Color LisereLisible(Color couleurDuJoueur)
        {
            Color.RGBToHSV(couleurDuJoueur, out float teinte, out float saturation, out float valeur);
            Color lisere;
            if (saturation < SaturationDuGris)
            {
                // Near-grey player colours have no usable hue, so a fixed blend of Encre toward
                // Bleu is used.
                lisere = Color.Lerp(Encre, Bleu, 0.35f); // l'Encre tirée vers le bleu
            }
            else
            {
                // The hue is kept, saturation is raised and value is clamped to the bounds above.
                lisere = Color.HSVToRGB(teinte, Mathf.Max(saturation, SaturationMinimale),
                                        Mathf.Clamp(valeur, ValeurMinimale, ValeurMaximale));
            }
            lisere.a = 1f;
            // Ramenée à la luminance cible si elle dépasse encore — ne jamais l'éclaircir.
            float luminance = 0.2126f * lisere.r + 0.7152f * lisere.g + 0.0722f * lisere.b;
            if (luminance > 0.62f && luminance > 0.001f)
            {
                float facteur = 0.62f / luminance;
                lisere = new Color(lisere.r * facteur, lisere.g * facteur, lisere.b * facteur, 1f);
            }
            return lisere;
        }
    }
}
