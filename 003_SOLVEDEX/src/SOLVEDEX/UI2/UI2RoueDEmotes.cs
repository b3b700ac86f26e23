using System;
using SOLVEDEX.Recompenses;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La roue d'émotes : le voile derrière, le cercle pointillé autour de la créature, ses huit secteurs,
    /// ses pastilles de charges, son aide.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2RoueDEmotes : MonoBehaviour
    {
        /// <summary>Le nombre de secteurs de la roue : un secteur de 45°, le nord d'abord.</summary>
        private const int Emplacements = 8;

        /// <summary>L'angle d'un secteur, comptée par <c>i</c> à partir du nord (0 = nord, sens horaire).</summary>
        public static float AngleDuSecteur(int i) => i * 2f * Mathf.PI / Emplacements;

        /// <summary>La direction unitaire d'un angle compté depuis le nord (i=0 -> nord, sens horaire).</summary>
        public static Vector2 Direction(float angle) => new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));

        /// <summary>
        /// Le secteur que le joueur vise : celui dont l'axe est le plus proche de la direction pointée, ou
        /// <c>-1</c> dans la zone morte. Un emplacement vide n'est pas visé.
        /// </summary>
        public static int SecteurVise(Vector2 visee, float zoneMorte, bool[] emplacementsPleins)
        {
            // The second test also rejects a zero vector when the dead zone is 0, because Atan2(0,
            // 0) would otherwise quietly pick north.
            if (visee.sqrMagnitude < zoneMorte * zoneMorte || visee.sqrMagnitude < 1e-8f) return -1;
            // Passing (x, y) instead of (y, x) makes the angle start at north and grow clockwise,
            // matching Direction and AngleDuSecteur.
            float angle = Mathf.Atan2(visee.x, visee.y);           // l'angle, compté depuis le nord (sens horaire)
            if (angle < 0f) angle += 2f * Mathf.PI;                // de 0° à 360°
            // Rounding to the nearest sector axis means each sector covers ±22.5° around its axis.
            // An angle just below 360° rounds to 8, and the modulo folds it back to 0 (north).
            int i = Mathf.RoundToInt(angle / (2f * Mathf.PI / Emplacements)) % Emplacements;
            // A null array accepts every sector. A shorter array treats the missing indices as
            // empty, so they return -1 rather than throwing.
            if (emplacementsPleins != null && (i >= emplacementsPleins.Length || !emplacementsPleins[i])) return -1;
            return i;
        }

        /// <summary>L'angle d'une visée, compté depuis le nord et le sens horaire.</summary>
        public static float AngleDeVisee(Vector2 visee)
        {
            float angle = Mathf.Atan2(visee.x, visee.y);
            return angle < 0f ? angle + 2f * Mathf.PI : angle;
        }

        private readonly float[] survols = new float[Emplacements];   // le survol de chaque secteur, de 0 à 1
        private readonly float[] reflets = new float[] { -1f, -1f, -1f, -1f, -1f, -1f, -1f, -1f };   // >= 0 : la course du reflet
        private readonly bool[] pleins = new bool[Emplacements];      // les emplacements occupés
        private readonly float[] pops = new float[3];                  // le rebond de chaque pastille
        private int chargesMontrees = -1;                              // les charges affichées à la frame précédente
        private float anglePointeur;                                    // le pointeur qui court sur l'anneau
        private float vitessePointeur;
        private float alphaPointeur;                                    // 0 : pas de visée encore
        private bool anneauPret = true;
        private float popAnneau = 1f;
        private string aideCourante;                                    // pour ne reformuler l'aide qu'au changement

        /// <summary>Un secteur de la roue et ce qu'il montre.</summary>
        [Serializable]
        public sealed class Secteur
        {
            [Tooltip("La racine du secteur (centrée sur la roue) : elle sort vers l'extérieur et grandit au survol.")]
            public RectTransform racine;
            public CanvasGroup groupe;                     // l'alpha du secteur entier
            [Tooltip("Le secteur d'anneau (`UI2FormeDEmote` Secteur) : un carré centré sur la roue.")]
            public Image fond;
            [Tooltip("Le contenu, posé au milieu de l'anneau sur l'axe du secteur.")]
            public RectTransform contenu;
            [Tooltip("L'alpha du contenu seul (il s'envole opaque quand le secteur, lui, s'efface).")]
            public CanvasGroup groupeContenu;
            public TextMeshProUGUI texte;                  // une émote en texte
            public Image autocollant;                      // une émote en image
            public Image glyphe;                           // une émote animée : son glyphe
            public TextMeshProUGUI nom;                    // une émote animée : son nom
        }

        public Secteur[] secteurs = new Secteur[0];

        // --- La roue, son voile, son anneau et son pointeur -------------------------------------

        public RectTransform racine;
        public CanvasGroup groupe;
        [Tooltip("Le voile derrière la roue (`UI2FormeDEmote` Voile).")]
        public Image voile;
        [Tooltip("L'anneau pointillé autour de la créature et son balayage de délai (`UI2FormeDEmote` Anneau).")]
        public Image anneau;
        [Tooltip("Le pointeur qui court sur l'anneau vers le secteur visé (`UI2FormeDEmote` Pointeur).")]
        public Image pointeur;

        // --- Les pastilles du capital sous la roue et la ligne d'aide ----------------------------

        [Tooltip("La pilule des charges (« 3 emotes par 10 s ») et ses trois pastilles (`UI2FormeDEmote` Disque).")]
        public RectTransform pastilles;
        public Image[] pastillesImages = new Image[0];     // les trois dessins, dans l'ordre des pastilles
        [Tooltip("L'aide d'une ligne sous la roue : la touche (clavier) ou le glyphe (manette), puis le texte.")]
        public RectTransform aide;
        public Image aideTouche;                           // le capuchon clavier, masqué derrière une manette
        public TextMeshProUGUI aideToucheTexte;
        public Image aideGlyphe;                           // le glyphe de manette
        public TextMeshProUGUI aideTexte;

        /// <summary>Le temps que met le contenu envoyé pour atteindre sa cible.</summary>
        public static float AtterrissageDeLEnvoi => UI2Motion.DureeClaire(0.26f) * 0.7f;

        /// <summary>
        /// This exposes the internal array itself, not a copy.
        /// </summary>
        public bool[] Pleins => pleins;

        /// <summary>Ce que le HUD renseigne avant l'ouverture : le plein ou le vide, la forme, le nom, le glyphe.</summary>
        public void Preparer(EmplacementDeRoue[] emplacements)
        {
            // Only as many sectors as both the array and the eight slots allow are set. Missing
            // entries in emplacements count as empty (default).
            int n = Mathf.Min(secteurs.Length, Emplacements);
            for (int i = 0; i < n; i++)
            {
                Secteur s = secteurs[i];
                EmplacementDeRoue d = emplacements != null
                    && i < emplacements.Length ? emplacements[i] : default;
                // The slot state is recorded even for a null sector, because SecteurVise uses
                // pleins.
                pleins[i] = d.plein;
                if (s == null) continue;
                // An image emote with no sprite falls back to its text.
                bool texte    = d.plein && (d.forme == FormeDEmote.Texte
                    || (d.forme == FormeDEmote.Image && d.image == null));
                bool image    = d.plein && d.forme == FormeDEmote.Image && d.image != null;
                bool animation = d.plein && d.forme == FormeDEmote.Animation;

                if (s.texte != null)
                {
                    s.texte.gameObject.SetActive(texte);
                    if (texte)
                    {
                        s.texte.text = d.texte ?? string.Empty;
                        s.texte.fontSize = 20f;
                        s.texte.enableAutoSizing = true;
                        s.texte.fontSizeMax = 20f;
                        s.texte.fontSizeMin = 14f;
                    }
                }
                if (s.autocollant != null)
                {
                    s.autocollant.gameObject.SetActive(image);
                    if (image)
                    {
                        s.autocollant.sprite = d.image;
                        s.autocollant.preserveAspect = true;
                    }
                }
                if (s.glyphe != null) { s.glyphe.gameObject.SetActive(animation && d.glyphe != null); if (animation && d.glyphe != null) { s.glyphe.sprite = d.glyphe; s.glyphe.color = UI2Clair.Encre; } }
                if (s.nom != null)   { s.nom.gameObject.SetActive(animation);   if (animation) { s.nom.text = d.texte ?? string.Empty; s.nom.enableAutoSizing = true; s.nom.fontSizeMax = 17f; s.nom.fontSizeMin = 12.24f; s.nom.rectTransform.sizeDelta = new Vector2(100f, 17f * 1.4f); s.nom.rectTransform.anchoredPosition = new Vector2(0f, d.glyphe != null ? -17f : 0f); } }
                // The glyph is raised when a name exists, and the name is lowered when a glyph
                // exists, so the two sit stacked.
                if (s.glyphe != null & animation) s.glyphe.rectTransform.anchoredPosition = new Vector2(0f, s.nom != null ? 11.35f : 0f);

                // La forme : un fond pâle pour un secteur vide, un fond blanc ombré pour un secteur occupé.
                if (s.fond != null)
                {
                    s.fond.color = d.plein ? UI2Clair.Blanc : new Color(1f, 1f, 1f, 0.62f);
                    UI2FormeDEmote forme = s.fond.GetComponent<UI2FormeDEmote>();
                    if (forme != null)
                    {
                        forme.ombre = d.plein ? new Vector3(4f, 12f, 0.2f) : Vector3.zero;
                        forme.creux = !d.plein;             // le vide est évidé
                        if (!d.plein)
                        {
                            // Le vide garde un liseré blanc, sans lueur, relief ni reflet.
                            forme.couleurSecondaire = UI2Clair.Blanc;
                            forme.avecSecondaire = true;
                            forme.lisere = 1.5f;
                            forme.lueur = 0f;
                            forme.relief = false;
                            forme.reflet = -1f;
                        }
                        forme.Rafraichir();
                    }
                }
            }
        }

        /// <summary>Remet la roue au repos pour la prochaine ouverture et la cache.</summary>
        public void Oublier()
        {
            // Everything that carries over between frames returns to its idle state, so the next
            // opening starts with no hover, no sweep, no pointer and no bounce.
            Array.Clear(survols, 0, survols.Length);
            for (int i = 0; i < reflets.Length; i++) reflets[i] = -1f;
            alphaPointeur = 0f;
            vitessePointeur = 0f;
            // -1 tells EvaluerLesPastilles to take the next count without a bounce.
            chargesMontrees = -1;
            anneauPret = true;
            popAnneau = 1f;
            // Clearing the key forces the help line to be laid out again at the next opening.
            aideCourante = null;
            if (racine != null) racine.gameObject.SetActive(false);
        }

        /// <summary>L'aide sous la roue : la touche, un glyphe de manette, ou rien ; puis la phrase.</summary>
        public void PoserLAide(string touche, Sprite glyphe, string phrase)
        {
            // The key joins the key text, the glyph name and the phrase. The layout is rebuilt
            // only when one of these changes, which avoids measuring the text every frame.
            string cle = (touche ?? string.Empty) + "|" + (glyphe != null ? glyphe.name : string.Empty)
                         + "|" + (phrase ?? string.Empty);
            if (cle == aideCourante || aide == null) return;
            aideCourante = cle;
            bool avecTouche = !string.IsNullOrEmpty(touche);
            // A keyboard key takes priority: the glyph is shown only when there is no key text.
            bool avecGlyphe = !avecTouche && glyphe != null;
            if (aideTouche != null) aideTouche.gameObject.SetActive(avecTouche);
            if (aideToucheTexte != null) aideToucheTexte.text = touche ?? string.Empty;
            if (aideGlyphe != null) { aideGlyphe.gameObject.SetActive(avecGlyphe); aideGlyphe.sprite = glyphe; }
            float largeurPhrase = 0f;
            if (aideTexte != null)
            {
                aideTexte.text = phrase ?? string.Empty;
                // The measured width is rounded up to the pixel so the pill does not cut off the
                // last glyph.
                largeurPhrase = Mathf.Ceil(aideTexte.GetPreferredValues(aideTexte.text).x);
            }
            float gauche = (avecTouche || avecGlyphe) ? 32f : 0f;
            float largeur = largeurPhrase + gauche + 32f;       // du confort de part et d'autre
            aide.sizeDelta = new Vector2(largeur, 34f);
            // Example: a 100 px phrase with a key gives a width of 164, so x = -66. The key is
            // centred at -54 and the text at -66 + 32 + 50 = 16.
            float x = -largeur * 0.5f + 16f;                     // la pilule centre le bloc : encre au bord gauche
            if (aideTouche != null && avecTouche) ((RectTransform)aideTouche.transform).anchoredPosition = new Vector2(x + 12f, 0f);
            if (aideGlyphe != null && avecGlyphe) ((RectTransform)aideGlyphe.transform).anchoredPosition = new Vector2(x + 12f, 0f);
            if (aideTexte != null)
            {
                ((RectTransform)aideTexte.transform).sizeDelta = new Vector2(largeurPhrase + 2f, 34f);
                ((RectTransform)aideTexte.transform).anchoredPosition = new Vector2(x + gauche + largeurPhrase * 0.5f, 0f);
            }
        }

        /// <summary>
        /// Évalue la roue à la frame : l'ouverture (fondu et ressort du conteneur), la fermeture, le refus,
        /// l'envoi, le voile, l'anneau, le pointeur, les pastilles, l'aide et chaque secteur. Tout est
        /// calculé à partir des temps que porte l'état.
        /// </summary>
        public void Evaluer(EtatDeRoue e, float dt)
        {
            if (racine == null) return;
            bool enCours = e.phase != PhaseDeRoue.Fermee;      // l'ouverture et la fermeture sont visuelles
            if (racine.gameObject.activeSelf != enCours) racine.gameObject.SetActive(enCours);
            // Once the wheel is closed, nothing else is evaluated. The hidden root keeps its last
            // scale and alpha until the next opening.
            if (!enCours) { return; }

            UI2Motion.Regime regime = UI2Motion.RegimeClair;
            bool complet = regime == UI2Motion.Regime.Complet;
            bool occulte = regime == UI2Motion.Regime.Desactive;
            float ouverture = UI2Motion.DureeClaire(0.2f);
            // With motion off, or a duration of zero, the wheel appears fully at once instead of
            // dividing by zero.
            float alphaRoue = occulte || ouverture <= 0f ? 1f
                : UI2Motion.Progression(e.depuisOuverture / ouverture);
            float scaleRoue = complet
                ? Mathf.LerpUnclamped(0.86f, 1f,
                                      UI2Motion.Ressort(e.depuisOuverture, 3.41f, 0.55f))
                : 1f;
            float secousse = 0f;
            float restant = 1f;                                  // ce qui reste du voile et des accessoires

            switch (e.phase)
            {
                case PhaseDeRoue.Fermeture:
                    float fermeture = UI2Motion.DureeClaire(0.12f);
                    float t = fermeture > 0f ? Mathf.Clamp01(e.depuisPhase / fermeture) : 1f;
                    alphaRoue *= 1f - UI2Motion.ProgressionDeSortie(t);
                    scaleRoue *= complet ? Mathf.Lerp(1f, 0.92f, t) : 1f;
                    break;
                case PhaseDeRoue.Refus:
                    float secouePh = UI2Motion.DureeClaire(0.24f);
                    float t2 = secouePh > 0 ? Mathf.Clamp01(e.depuisPhase / secouePh) : 1f;
                    if (complet)       // une secousse de 8 px à 16 Hz, amortie
                        secousse = Mathf.Sin(e.depuisPhase * 2f * Mathf.PI * 16f) * 8f * (1f - t2) * (1f - t2);
                    // During a refusal the wheel stays opaque for the first 55 % of the time, then
                    // fades over the remaining 45 %.
                    alphaRoue *= t2 < 0.55f ? 1f : 1f - UI2Motion.ProgressionDeSortie((t2 - 0.55f) / 0.45f);  // elle se retire
                    break;
                case PhaseDeRoue.Envoi:
                    // le voile et les accessoires s'effacent sur les 60 premiers pour cent du geste
                    float fondu = UI2Motion.DureeClaire(0.26f);
                    float u = fondu > 0f ? Mathf.Clamp01(e.depuisPhase / fondu) : 1f;
                    // u / 0.6 reaches 1 at 60 % of the gesture, so the veil and extras are fully
                    // gone before the content lands.
                    restant = 1f - UI2Motion.Progression(Mathf.Clamp01(u / 0.6f));
                    break;
            }

            if (groupe != null) groupe.alpha = Mathf.Clamp01(alphaRoue);
            racine.localScale = new Vector3(scaleRoue, scaleRoue, 1f);
            // Le voile suit ce qui reste du geste.
            if (voile != null)
            {
                Color c = voile.color;
                c.a = 0.3f * restant;
                voile.color = c;
            }

            EvaluerLAnneau(e, dt, complet, restant);
            EvaluerLePointeur(e, dt, complet, restant);
            EvaluerLesPastilles(e, dt, complet, restant);

            if (aide != null)
            {
                CanvasGroup cg = aide.GetComponent<CanvasGroup>();
                if (cg != null) cg.alpha = restant;
            }

            for (int i = 0; i < secteurs.Length && i < Emplacements; i++)
                EvaluerUnSecteur(i, e, dt, complet, occulte, ouverture, secousse);
        }

        private void EvaluerUnSecteur(int i, EtatDeRoue e, float dt, bool complet, bool occulte,
                                      float ouverture, float secousse)
        {
            Secteur s = secteurs[i];
            if (s == null || s.racine == null) return;

            Vector2 axe = Direction(AngleDuSecteur(i));
            bool survol = e.survol == i && pleins[i]
                          && (e.phase == PhaseDeRoue.Ouverte || e.phase == PhaseDeRoue.Refus);
            bool envol = e.phase == PhaseDeRoue.Envoi && e.envoye == i;
            float cibleSurvol = survol || envol ? 1f : 0f;
            // Le survol suit sa cible en 100 ms ; l'occulté saute tout net.
            float vitesse = dt > 0f && !occulte ? dt / 0.1f : 1f;
            float etaitSurvole = survols[i];
            survols[i] = Mathf.MoveTowards(survols[i], cibleSurvol, vitesse);
            float t = survols[i];
            if (complet)          // le reflet qui balaie le secteur en 340 ms
            {
                // The sweep restarts each time hover crosses 0.5 upward. During a send it starts
                // once, only if none is already running, so it is not retriggered every frame.
                if (etaitSurvole < 0.5f && t >= 0.5f || envol && reflets[i] < 0f) reflets[i] = 0f;
            }
            if (reflets[i] >= 0f)
            {
                reflets[i] += dt > 0f ? dt / 0.34f : 1f;
                // Leaving Complet mode cancels any sweep in progress. -1 means no sweep, which is
                // the value PoserLeReflet receives when idle.
                if (reflets[i] > 1f || !complet) reflets[i] = -1f;
            }

            // L'ouverture : chaque secteur arrive 18 ms après le précédent, depuis 22 px vers l'intérieur.
            float recul = complet ? i * 0.018f : 0f;
            float progression = UI2Motion.Progression(ouverture > 0f && !occulte
                ? Mathf.Clamp01((e.depuisOuverture - recul) / ouverture) : 1f);
            float arrivee = complet ? -22f * (1f - progression) : 0f;
            float depasseSurvol = complet ? 9f * t : 0f;     // 9 px vers l'extérieur au survol
            float scaleSecteur = complet ? Mathf.Lerp(1f, 1.05f, t) : 1f;

            float alphaSecteur = progression;
            if (e.phase == PhaseDeRoue.Envoi && !envol)
            {
                // les autres secteurs s'effacent
                float fondu = UI2Motion.DureeClaire(0.26f);
                // The other sectors fade over half the gesture, so they are gone before the chosen
                // content has landed.
                float u = fondu > 0 ? Mathf.Clamp01(e.depuisPhase / (fondu * 0.5f)) : 1f;
                alphaSecteur *= 1f - UI2Motion.Progression(u);
                scaleSecteur *= complet ? Mathf.Lerp(1f, 0.94f, u) : 1f;
            }
            float alphaFond = 1f;
            float alphaContenu = 1f;
            if (e.phase == PhaseDeRoue.Envoi && envol)
            {
                // Le secteur choisi pique un peu, son fond s'efface, son contenu s'envole puis disparaît.
                float duree = UI2Motion.DureeClaire(0.26f);
                float u2 = duree > 0f ? Mathf.Clamp01(e.depuisPhase / duree) : 1f;
                if (complet)
                { float c = Mathf.Sin(Mathf.Clamp01(u2 / 0.45f) * Mathf.PI); scaleSecteur *= Mathf.Lerp(1f, 1.0666667f, c); }
                alphaFond = 1f - UI2Motion.Progression(Mathf.Clamp01((u2 - 0.2f) / 0.4f));
                // When the duration is zero, reçu is 1 so the divisions below stay finite.
                float reçu = duree > 0 ? UI2RoueDEmotes.AtterrissageDeLEnvoi / duree : 1f;
                // The content stays opaque for the first half of the landing time, then fades out
                // over the second half. With a 0.26 s gesture, reçu is 0.7, so the fade runs from
                // u2 = 0.35 to u2 = 0.7.
                alphaContenu = 1f - UI2Motion.ProgressionDeSortie(Mathf.Clamp01((u2 - reçu * 0.5f) / (reçu * 0.5f)));
            }
            if (s.groupeContenu != null)
            {
                // While suspended, content sits at half opacity and comes back only to 0.75 when
                // fully hovered. The sector being sent is left untouched.
                float estompe = e.suspendue && !envol ? Mathf.Lerp(0.5f, 1f, t * 0.5f) : 1f;
                s.groupeContenu.alpha = alphaContenu * estompe;
            }
            // Each bit of the occultes mask dims one sector: bit i covers sector i.
            if ((e.occultes & (1 << i)) != 0) alphaSecteur *= 0.22f;
            if (s.groupe != null) s.groupe.alpha = Mathf.Clamp01(alphaSecteur);

            s.racine.anchoredPosition = axe * (arrivee + depasseSurvol) + new Vector2(secousse, 0f);
            s.racine.localScale = new Vector3(scaleSecteur, scaleSecteur, 1f);

            // le secteur d'anneau plein : il se teinte au survol, rougit au refus
            if (s.fond != null && pleins[i])
            {
                Color coeur = e.suspendue ? UI2Clair.PrimairePale : UI2Clair.Primaire;
                Color repos = e.suspendue
                    ? Color.Lerp(UI2Clair.Blanc, UI2Clair.Teinte, 0.55f)
                    : UI2Clair.Blanc;                                   // le fond d'un plein au repos, le blanc
                Color liseret = UI2Clair.PrimaireBord;
                Color coeurFinal = Color.Lerp(repos, coeur, t);
                // The red flash applies only to the hovered sector during the refusal phase.
                float nonPose = e.phase == PhaseDeRoue.Refus && survol ? RougeDuRefus(e.depuisPhase) : 0f;
                if (nonPose > 0f)                                        // le refus : un flash rouge
                { coeurFinal = Color.Lerp(coeurFinal, UI2Clair.DangerPale, nonPose); liseret = Color.Lerp(liseret, UI2Clair.Danger, nonPose); }
                coeurFinal.a = alphaFond;
                s.fond.color = coeurFinal;
                UI2FormeDEmote forme = s.fond.GetComponent<UI2FormeDEmote>();
                if (forme != null)
                {
                    // The outline width follows the stronger of hover and refusal. The glow fades
                    // out while the refusal is red.
                    forme.PoserLaSecondaire(liseret, 2.5f * Mathf.Max(t, nonPose),
                                            (complet ? 12f : 0f) * t * (1f - nonPose));
                    forme.PoserLeRelief(t > 0.02f);
                    forme.PoserLeReflet(reflets[i]);
                }
            }

            // le contenu, posé sur l'axe ; le survol le grossit
            if (s.contenu != null)
            {
                Vector2 place = axe * 141f;
                float grossissement = complet ? 1f + 0.08f * t : 1f;
                Vector2 depart = place;
                if (envol && complet)
                {
                    // l'envol : le contenu rejoint sa cible en arc et rapetisse
                    float reçu = UI2RoueDEmotes.AtterrissageDeLEnvoi;
                    float u = UI2Motion.Progression(reçu > 0 ? Mathf.Clamp01(e.depuisPhase / reçu) : 1f);
                    // La cible est ramenée au repère de la racine du secteur, sans son échelle.
                    Vector2 cible = ((Vector2)e.cibleDEnvol - s.racine.anchoredPosition)
                                    / Mathf.Max(0.01f, s.racine.localScale.x);
                    depart = Vector2.LerpUnclamped(place, cible, u)
                             + new Vector2(0f, Mathf.Sin(u * Mathf.PI) * 28f);   // l'arc de l'envol
                    grossissement *= Mathf.Lerp(1f, 0.55f, u);                   // l'émote qui rapetisse en arrivant
                }
                s.contenu.anchoredPosition = depart;
                s.contenu.localScale = new Vector3(grossissement, grossissement, 1f);
            }
        }

        /// <summary>Le rouge du refus : il monte sur le premier quart, puis redescend vers 0,4.</summary>
        public static float RougeDuRefus(float depuisLeRefus)
        {
            float d = UI2Motion.DureeClaire(0.24f);
            // A zero or negative duration returns 0 so no red flash is shown, rather than dividing
            // by zero.
            if (d <= 0f) return 0f;
            float t = Mathf.Clamp01(depuisLeRefus / d);
            // The value rises from 0 to 1 over the first quarter, then falls to 0.4 by the end,
            // since the fall is scaled by 0.6. At t = 1 it gives 1 - 1 * 0.6 = 0.4.
            return t < 0.25f ? UI2Motion.Progression(t / 0.25f)
                : 1f - UI2Motion.ProgressionDeSortie((t - 0.25f) / 0.75f) * 0.6f;
        }

        /// <summary>L'anneau pointillé, son balayage pendant l'attente, et son rebond quand il redevient prêt.</summary>
        private void EvaluerLAnneau(EtatDeRoue e, float dt, bool complet, float restant)
        {
            if (anneau == null) return;
            UI2FormeDEmote forme = anneau.GetComponent<UI2FormeDEmote>();
            // Any wait below 0.999 counts as busy. The 0.001 floor keeps the sweep visible even at
            // the very start of a wait, when the value may be 0.
            bool enAttente = e.attente < 0.999f;
            if (forme != null) forme.PoserLeBalayage(enAttente ? Mathf.Max(0.001f, e.attente) : 0f);
            bool pret = !enAttente;
            if (anneauPret != pret)
            {
                anneauPret = pret;
                // The bounce plays only on the change from waiting to ready, not on every frame
                // while ready.
                if (pret && complet) popAnneau = 0f;               // le rebond quand l'anneau redevient prêt
            }
            float scale = 1f;
            if (popAnneau < 1f)
            {
                popAnneau += dt > 0f ? dt / Mathf.Max(0.01f, 0.3f) : 1f;
                scale = 1f + 0.1f * Mathf.Sin(Mathf.Clamp01(popAnneau) * Mathf.PI);
            }
            ((RectTransform)anneau.rectTransform).localScale = new Vector3(scale, scale, 1f);
            Color c = anneau.color;
            c.a = 0.92f * restant;
            anneau.color = c;
        }

        /// <summary>
        /// La visée qui court sur l'anneau. En Complet, un ressort amorti la mène vers l'angle visé ;
        /// sinon, ou quand le pointeur apparaît, elle y saute directement.
        /// </summary>
        private void EvaluerLePointeur(EtatDeRoue e, float dt, bool complet, float restant)
        {
            if (pointeur == null) return;
            bool dirige = e.viseeActive && e.phase == PhaseDeRoue.Ouverte;
            float viseCible = dirige ? 1f : 0f;
            alphaPointeur = dt > 0f
                ? Mathf.MoveTowards(alphaPointeur, viseCible, dt / Mathf.Max(0.01f, 0.1f))
                : viseCible;
            if (dirige)
            {
                // DeltaAngle gives the shortest signed gap in degrees. This keeps the pointer from
                // going the long way round when the aim crosses north, for example from 350° to
                // 10°.
                float ecart = Mathf.DeltaAngle(anglePointeur * Mathf.Rad2Deg, e.angleDeVisee * Mathf.Rad2Deg)
                              * Mathf.Deg2Rad;
                // A pointer that is almost invisible is placed directly on the aim, so it never
                // appears swinging in from an old angle.
                if (!complet || dt <= 0f || alphaPointeur < 0.05f)
                {
                    anglePointeur = e.angleDeVisee;                 // le pointeur qui apparaît est déjà là
                    vitessePointeur = 0f;
                }
                else
                {
                    // un ressort amorti vers la visée
                    const float pulsation = 26f;
                    // A damping of 2·ω makes the spring critically damped (ω = 26 rad/s), so it
                    // settles without overshoot.
                    float accel = pulsation * pulsation * ecart - 2f * pulsation * vitessePointeur;
                    vitessePointeur += accel * dt;
                    anglePointeur += vitessePointeur * dt;
                }
            }
            Vector2 dir = Direction(anglePointeur);
            ((RectTransform)pointeur.rectTransform).anchoredPosition = dir * 82f;
            ((RectTransform)pointeur.rectTransform).localEulerAngles = new Vector3(0f, 0f, -anglePointeur * Mathf.Rad2Deg);
            Color c = pointeur.color;
            c.a = alphaPointeur * restant * (e.suspendue ? 0.6f : 1f);
            pointeur.color = c;
        }

        /// <summary>Les pastilles de charges, et le rebond d'une charge qui s'allume ou s'éteint.</summary>
        private void EvaluerLesPastilles(EtatDeRoue e, float dt, bool complet, float restant)
        {
            if (pastilles != null)
            {
                CanvasGroup cg = pastilles.GetComponent<CanvasGroup>();
                if (cg != null) cg.alpha = restant;
            }
            if (pastillesImages == null) return;
            // The count is clamped to the number of pills, so extra charges do not leave pills on.
            int charges = Mathf.Clamp(e.charges, 0, pastillesImages.Length);
            // On the first frame after Oublier, the shown count is taken as the current one, so
            // opening the wheel does not bounce every pill.
            if (chargesMontrees < 0) chargesMontrees = charges;
            for (int i = 0; i < pastillesImages.Length && i < pops.Length; i++)
            {
                Image im = pastillesImages[i];
                if (im == null) continue;
                bool pleine = i < charges;
                bool etaitPleine = i < chargesMontrees;
                // A pill bounces only when it changes state between two frames, whichever way it
                // changes.
                if (pleine != etaitPleine && complet) pops[i] = 0f;
                if (pops[i] < 1f) pops[i] += dt > 0f ? dt / 0.28f : 1f;
                // Le rebond : une crête à +0,35 au milieu de ses 280 ms.
                float k = pops[i] < 1f ? 1f + 0.35f * Mathf.Sin(Mathf.Clamp01(pops[i]) * Mathf.PI) : 1f;
                ((RectTransform)im.rectTransform).localScale = new Vector3(k, k, 1f);
                im.color = pleine ? UI2Clair.Primaire : Color.white;
                UI2FormeDEmote forme = im.GetComponent<UI2FormeDEmote>();
                if (forme != null) forme.PoserLaSecondaire(pleine ? UI2Clair.PrimaireBord : UI2Clair.TeinteBord, 1.6f, 0f);
            }
            chargesMontrees = charges;
        }
    }
}
