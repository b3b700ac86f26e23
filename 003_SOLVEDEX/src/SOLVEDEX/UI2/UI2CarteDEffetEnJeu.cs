/*
 * Shows a preview card for an effect identified by a kind and a key. The card shows a poster image
 * first and then, when playback is allowed, a looping silent video that fades in over the poster.
 * Callers get or create the card with Assurer, place it with Poser, then call Montrer or Arreter.
 * Montrer loads the catalog, then the poster and the clip path through ApercusEnJeu. Every
 * asynchronous callback carries the request counter `demande` and is dropped once that counter has
 * moved on. Update grants or withdraws playback each frame, detects the first real frame, enforces
 * a 10-second preparation timeout and runs the fade. A static slot makes sure only one card plays
 * video at a time. The card can also copy a host's CanvasGroup fade and replay a host layout when
 * tracked markers move vertically.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2CarteDEffetEnJeu : MonoBehaviour
    {
        public const string Nom = "CarteDEffetEnJeu";

        /// <summary>
        /// Chargement, Affiche and Lecture count as occupying the slot (OccupeSaPlace). Eteinte is
        /// set by Arreter, and Absente by Retirer when no poster or clip could be had. Every
        /// transition goes through PoserLEtat, which raises Changement.
        /// </summary>
        public enum Etat
        {
            Eteinte = 0,
            Chargement = 1,
            Affiche = 2,
            Lecture = 3,
            Absente = 4,
        }

        private RectTransform racine;
        private UI2Surface verre;
        private UI2CadreDeClip cadre;
        private RawImage ecranAffiche;
        private RawImage ecranVideo;
        private RectTransform etiquette;
        private Image glyphe;
        private TextMeshProUGUI mot;
        private bool surUnPanneau = true;

        private VideoPlayer lecteur;
        private RenderTexture cible;
        private string kind;
        private string cle;
        private string chemin;
        /// Jeton de réparation de la fiche, réservé quand la lecture échoue.
        private string empreinte;
        private Etat etat;
        /// <summary>
        /// Request token, incremented by Montrer, Arreter, OnDestroy and Retirer (unless it is told
        /// to let the poster arrive). Callbacks capture its value and return if it no longer
        /// matches.
        /// </summary>
        private int demande;
        private bool construite;
        /// <summary>
        /// Becomes true once Update sees the playing player report a frame above zero. Until then
        /// the poster stays uncovered and the timeout runs.
        /// </summary>
        private bool videoPrete;
        /// <summary>
        /// True from LancerLaVideo until ArreterLaVideo. It blocks a second launch and makes
        /// QuandPret and QuandErreur ignore events from an abandoned launch.
        /// </summary>
        private bool videoEngagee;
        /// La source image déclare avoir fini d'arriver, succès ou support absent.
        private bool afficheTerminee;
        /// Le fichier a fini d'arriver, lecture possible ou clip absent.
        private bool clipTermine;
        /// Date du départ de préparation, en temps réel.
        private double debutDePreparation;
        /// <summary>
        /// Set by ExpirerLaPreparation so that a poster arriving after the timeout can move an
        /// Absente card back to Affiche and reactivate it.
        /// </summary>
        private bool preparationExpiree;
        /// <summary>
        /// Fade progress of the video image over the poster, from 0 to 1. It is reset on every
        /// launch and stop.
        /// </summary>
        private float alphaVideo;

        public event System.Action<UI2CarteDEffetEnJeu> Changement;

        public Etat EtatCourant => etat;
        public string KindMontre => kind;
        public string CleMontree => cle;
        /// <summary>
        /// Absente and Eteinte free the slot, so layout replay in LateUpdate and
        /// RejouerLaMiseEnPage is skipped for them.
        /// </summary>
        public bool OccupeSaPlace => etat == Etat.Chargement || etat == Etat.Affiche || etat == Etat.Lecture;
        public VideoPlayer Lecteur => lecteur;
        public Texture TextureDeLaVideo => ecranVideo != null ? ecranVideo.texture : null;
        public Texture TextureDeLAffiche => ecranAffiche != null ? ecranAffiche.texture : null;
        /// <summary>
        /// Real time is not scaled by Time.timeScale, so a paused game still lets the 10-second
        /// preparation timeout run out.
        /// </summary>
        private double Maintenant => Time.realtimeSinceStartupAsDouble;

        private void DemanderLAffiche(System.Action<Texture2D> pret)
        {
            SOLVEDEX.Recompenses.ApercusEnJeu.DemanderLAffiche(kind, cle, this, pret);
        }

        private void DemanderLeClip(bool reextraire, System.Action<string> pret)
        {
            if (reextraire)
            {
                SOLVEDEX.Recompenses.ApercusEnJeu.ReextraireLeClip(kind, cle, this, pret);
                return;
            }
            SOLVEDEX.Recompenses.ApercusEnJeu.DemanderLeClip(kind, cle, (Object)this, pret);
        }

        /// Marge de 14 de chaque côté, soit 28 en tout, autour d'un clip en 4:3.
        public static float HauteurPour(float largeur)
        {
            // Worked example: a width of 300 gives (300 − 28) / 1.3333334 = 204, plus 28, so a
            // height of 232. Any width up to 28 yields 28.
            return Mathf.Max(0f, largeur - 28f) / 1.3333334f + 28f;
        }

        public static float LargeurPour(float hauteur)
        {
            // This is the inverse of HauteurPour: a height of 232 gives 204 × 1.3333334 = 272,
            // plus 28, so a width of 300.
            return Mathf.Max(0f, hauteur - 28f) * 1.3333334f + 28f;
        }

        /// Pose la carte sous `parent`, la crée une fois puis la réutilise.
        public static UI2CarteDEffetEnJeu Assurer(RectTransform parent, TMP_FontAsset police, bool surUnPanneau)
        {
            // A null parent yields null, so callers must check the result.
            if (parent == null) return null;
            // The lookup uses the fixed name Nom, so repeated calls reuse the same child. A child
            // with that name but without the component leads to a new sibling of the same name.
            var existante = parent.Find(Nom);
            var carte = existante != null ? existante.GetComponent<UI2CarteDEffetEnJeu>() : null;
            if (carte == null)
            {
                // DontSave keeps the object out of saved scenes. The layer is copied from the
                // parent so the card renders with it.
                var go = new GameObject(Nom, typeof(RectTransform))
                {
                    hideFlags = HideFlags.DontSave,
                    layer = parent.gameObject.layer
                };
                go.transform.SetParent(parent, false);
                // The card is created inactive. Montrer activates it once it has something to
                // load.
                go.SetActive(false);
                carte = go.AddComponent<UI2CarteDEffetEnJeu>();
            }
            // This runs on every call. After the first build it only switches panel mode and
            // updates the font.
            carte.Construire(police, surUnPanneau);
            return carte;
        }

        public void Poser(Rect dansLeParent, bool garderLeFormat = true)
        {
            if (racine == null) return;
            RectTransform parentRT = racine.parent as RectTransform;
            Vector2 taille = dansLeParent.size;
            // By default the given rect's height is ignored and replaced by the 4:3-plus-margin
            // height for its width.
            if (garderLeFormat) taille.y = HauteurPour(taille.x);

            racine.anchorMin = racine.anchorMax = new Vector2(0.5f, 0.5f);
            racine.pivot = new Vector2(0.5f, 0.5f);
            racine.sizeDelta = taille;
            // The anchor and pivot are centred, so the position is an offset from the parent
            // rect's centre. A parent whose pivot is bottom-left has its rect centre at (w/2,
            // h/2), and that is subtracted from the target centre given in parent-local
            // coordinates.
            racine.anchoredPosition = dansLeParent.center - (parentRT != null ? parentRT.rect.center : Vector2.zero);
            // The label is re-laid out because its scale depends on the new width.
            Disposer();
        }

        /// Cadre posé de la carte.
        public RectTransform Boite => racine;

        private void Construire(TMP_FontAsset police, bool panneau)
        {
            racine = transform as RectTransform;
            // On later builds, the panel switch only re-applies the glass visibility and the frame
            // setting, and the font is replaced only when it differs.
            if (construite)
            {
                if (panneau != surUnPanneau)
                {
                    surUnPanneau = panneau;
                    PoserLaMatiere();
                }
                if (police != null && mot != null && mot.font != police) mot.font = police;
                return;
            }
            construite = true;
            surUnPanneau = panneau;

            // Le clair au verso, le cadre par-dessus.
            var verso = Enfant("Verre", racine);
            Etirer(verso, 0f);
            verso.gameObject.AddComponent<Image>().raycastTarget = false;
            verre = verso.gameObject.AddComponent<UI2Surface>();
            // The glass backing is shown only when the card is not on a panel (see
            // PoserLaMatiere).
            verre.PoserLePreset(UI2Surface.Preset.CarteVoileLiseree, enPilule: false);

            var zoneDuCadre = Enfant("Cadre", racine);
            Etirer(zoneDuCadre, 0f);
            var porteurDuCadre = zoneDuCadre.gameObject.AddComponent<Image>();
            porteurDuCadre.raycastTarget = false;
            // These two values must stay the same as the ones passed to cadre.Regler in
            // PoserLaMatiere, because that call re-applies the setting on a panel switch.
            cadre = UI2CadreDeClip.Assurer(porteurDuCadre, surUnPanneau ? 0.9f : 0.42f);
            PoserLaMatiere();

            // Deux images empilées dans le même cadre : le cliché, puis la vidéo.
            ecranAffiche = Ecran("Affiche");
            // The poster keeps the waiting colour until a texture arrives, at which point it is
            // set to white.
            ecranAffiche.color = UI2Clair.ApercuEnJeu.EcranEnAttente;
            ecranVideo = Ecran("Video");
            // The video image stays hidden until Update detects the first real frame.
            ecranVideo.enabled = false;

            etiquette = Enfant("Etiquette", racine);
            // The label hangs from the top-left corner, and Disposer sets its inset and size.
            etiquette.anchorMin = etiquette.anchorMax = new Vector2(0f, 1f);
            etiquette.pivot = new Vector2(0f, 1f);
            var fond = etiquette.gameObject.AddComponent<Image>();
            fond.raycastTarget = false;
            etiquette.gameObject.AddComponent<UI2Surface>().PoserLePreset(UI2Surface.Preset.ChipPeint, enPilule: true);
            var blanc = UI2Clair.Blanc;
            blanc.a = 0.94f;
            fond.color = blanc;

            var z = Enfant("Glyphe", etiquette);
            z.anchorMin = z.anchorMax = new Vector2(0f, 0.5f);
            z.pivot = new Vector2(0f, 0.5f);
            z.sizeDelta = new Vector2(17f, 17f);
            z.anchoredPosition = new Vector2(12f, 0f);
            glyphe = z.gameObject.AddComponent<Image>();
            glyphe.raycastTarget = false;
            glyphe.preserveAspect = true;
            glyphe.color = UI2Clair.Encre;
            glyphe.sprite = UI2CalquesDeCarte.Glyphe("UI2_IcoClair_GameController");
            // Without the sprite the glyph is disabled, and Disposer then leaves out its width
            // from the label.
            glyphe.enabled = glyphe.sprite != null;

            var t = Enfant("Mot", etiquette);
            t.anchorMin = t.anchorMax = new Vector2(0f, 0.5f);
            t.pivot = new Vector2(0f, 0.5f);
            mot = t.gameObject.AddComponent<TextMeshProUGUI>();
            mot.raycastTarget = false;
            // Without a font, the card takes the font of any TMP_Text under the same parent,
            // inactive ones included.
            if (police == null)
            {
                var tmp = racine.parent != null ? racine.parent.GetComponentInChildren<TMP_Text>(true) : null;
                police = tmp != null ? tmp.font : null;
            }
            if (police != null) mot.font = police;
            mot.fontSize = 13f;
            mot.fontStyle = FontStyles.Bold;
            mot.characterSpacing = 1f;
            mot.color = UI2Clair.Encre;
            mot.alignment = TextAlignmentOptions.Left;
            mot.enableWordWrapping = false;
            mot.overflowMode = TextOverflowModes.Overflow;
            mot.text = UI2Strings.Resolve("ui2_apercu_en_jeu_etiquette", UI2Strings.CurrentLanguageCode(), "IN MATCH");

            Disposer();
        }

        private RawImage Ecran(string nom)
        {
            var rt = Enfant(nom, racine);
            // The 14 inset on every side is the 28 total margin that HauteurPour and LargeurPour
            // add around the 4:3 clip.
            Etirer(rt, 14f);
            var img = rt.gameObject.AddComponent<RawImage>();
            img.raycastTarget = false;
            UI2MasqueDeClip.Assurer(img, 13f, 2f);
            return img;
        }

        private static RectTransform Enfant(string nom, Transform parent)
        {
            var go = new GameObject(nom, typeof(RectTransform))
            {
                hideFlags = HideFlags.DontSave,
                layer = parent.gameObject.layer
            };
            go.transform.SetParent(parent, false);
            return go.transform as RectTransform;
        }

        private static void Etirer(RectTransform rt, float retrait)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(retrait, retrait);
            rt.offsetMax = new Vector2(-retrait, -retrait);
        }

        /// <summary>
        /// Everything in the label scales with the card width relative to 300. For example, a width
        /// of 360 gives a scale of 1.2, a font size of Round(31.2) × 0.5 = 15.5, a height of 36, a
        /// margin of 14, a glyph of 20, an icon gap of 7 and a corner inset of 14 + 12 = 26.
        /// </summary>
        private void Disposer()
        {
            // This returns early until Construire has created the label.
            if (etiquette == null || mot == null) return;
            // The text is resolved again on every layout so a language change is picked up.
            mot.text = UI2Strings.Resolve("ui2_apercu_en_jeu_etiquette", UI2Strings.CurrentLanguageCode(), "IN MATCH");

            float mise = racine != null && racine.rect.width > 1f
                ? Mathf.Clamp(racine.rect.width / 300f, 0.92f, 1.35f) : 1f;
            float tailleDuMot = Mathf.Round(13f * mise * 2f) * 0.5f;
            if (!Mathf.Approximately(mot.fontSize, tailleDuMot)) mot.fontSize = tailleDuMot;
            float hauteur = Mathf.Round(30f * mise);
            float marge = Mathf.Round(12f * mise);
            float coteDuGlyphe = Mathf.Round(17f * mise);
            // The preferred width is measured after the font size is set and rounded up to whole
            // units.
            float largeurDuMot = Mathf.Ceil(mot.GetPreferredValues(mot.text).x);

            RectTransform rtMot = mot.rectTransform;
            rtMot.sizeDelta = new Vector2(largeurDuMot, hauteur);
            bool avecLeLogo = glyphe != null && glyphe.enabled && glyphe.sprite != null;
            if (glyphe != null)
            {
                glyphe.rectTransform.sizeDelta = new Vector2(coteDuGlyphe, coteDuGlyphe);
                glyphe.rectTransform.anchoredPosition = new Vector2(marge, 0f);
            }

            // With the glyph hidden, the text starts right after the left margin.
            float largeurIcone = avecLeLogo ? coteDuGlyphe + Mathf.Round(6f * mise) : 0f;
            float depart = marge + largeurIcone;
            rtMot.anchoredPosition = new Vector2(depart, 0f);
            etiquette.sizeDelta = new Vector2(depart + largeurDuMot + marge, hauteur);
            float bord = 14f + Mathf.Round(10f * mise);
            etiquette.anchoredPosition = new Vector2(bord, -bord);

            // The glass corner radius is held at 26 and assigned only when it differs.
            if (verre != null && !Mathf.Approximately(verre.rayonElement, 26f))
                verre.rayonElement = 26f;
        }

        private void PoserLaMatiere()
        {
            // The glass is toggled only when its active state disagrees with the panel mode, so it
            // ends up active exactly when the card is off a panel.
            if (verre != null && verre.gameObject.activeSelf == surUnPanneau)
                verre.gameObject.SetActive(!surUnPanneau);
            if (cadre != null)
                cadre.Regler(surUnPanneau ? 0.9f : 0.42f);
        }

        public void Montrer(string kindEffet, string cleEffet)
        {
            // Kinds that ApercusEnJeu does not list as filmed, and empty keys, turn the card off.
            if (!SOLVEDEX.Recompenses.ApercusEnJeu.EstFilme(kindEffet) || string.IsNullOrEmpty(cleEffet))
            {
                Arreter();
                return;
            }
            var allure = UI2Motion.RegimeClair;
            // The same effect returns early when it is already known to be Absente, so a missing
            // preview is not fetched again. It also returns early when the effect is still live
            // under the same motion regime. A regime change falls through and restarts the load.
            if (kindEffet == kind && cleEffet == cle && (etat == Etat.Absente || (etat != Etat.Eteinte && allure == regime))) return;

            // The new token makes every callback from the previous request a no-op.
            int d = ++demande;
            ArreterLaVideo();
            kind = kindEffet;
            cle = cleEffet;
            chemin = null;
            empreinte = null;
            regime = allure;
            afficheTerminee = false;
            // Hors mouvement entier ou hors jeu, pas de clip : l'affiche suffit.
            clipTermine = regime != UI2Motion.Regime.Complet || !AvecLectureVideo;
            preparationExpiree = false;
            if (ecranAffiche != null)
            {
                ecranAffiche.texture = null;
                ecranAffiche.color = UI2Clair.ApercuEnJeu.EcranEnAttente;
            }
            PoserLEtat(Etat.Chargement);
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            Disposer();

            // The catalog load is asynchronous, and Suite continues only if this request is still
            // the current one.
            SOLVEDEX.Recompenses.ApercusEnJeu.ChargerLeCatalogue(() => Suite(d));
        }

        private void Suite(int d)
        {
            // `this == null` catches a destroyed Unity object whose callback still fires.
            if (d != demande || this == null) return;
            var fiche = SOLVEDEX.Recompenses.ApercusEnJeu.FicheDe(kind, cle);
            // With no catalog entry the card becomes Absente and hides.
            if (fiche == null) { Retirer(); return; }
            // The fingerprint is kept for QuandErreur, which passes it to ReserverLaReparation.
            empreinte = fiche.empreinte;

            DemanderLAffiche(tex =>
            {
                if (this == null || d != demande) return;
                afficheTerminee = true;
                if (tex != null && ecranAffiche != null)
                {
                    ecranAffiche.texture = tex;
                    ecranAffiche.color = Color.white;
                    // After a timeout without a poster, Retirer leaves the token unchanged, so
                    // this late poster can still land. It restores Affiche and shows the card
                    // again.
                    bool reparation = etat == Etat.Absente && preparationExpiree;
                    if (etat == Etat.Chargement || reparation)
                    {
                        PoserLEtat(Etat.Affiche);
                        if (reparation && d == demande && !gameObject.activeSelf) gameObject.SetActive(true);
                    }
                }
                // Once both sources have finished, the card is removed if it has neither a poster
                // nor a clip.
                RetirerSiSansSupport();
            });

            // The token is checked again because the poster request may already have removed the
            // card. When clipTermine was preset (reduced motion or edit mode), only the poster is
            // fetched.
            if (d != demande || clipTermine) return;
            ChargerLeFichier(d);
        }

        private void ChargerLeFichier(int d, bool reextraire = false)
        {
            // `reextraire` is used only after a playback error that obtained a repair reservation.
            DemanderLeClip(reextraire, ch =>
            {
                if (this == null || d != demande) return;
                // The clip counts as finished even when the path is empty. LancerLaVideo then does
                // nothing, and the removal check decides.
                clipTermine = true;
                chemin = ch;
                LancerLaVideo();
                RetirerSiSansSupport();
            });
        }

        private void RetirerSiSansSupport()
        {
            // Both requests must have finished, with no clip path and no poster texture, before
            // the card is removed.
            if (afficheTerminee && clipTermine && string.IsNullOrEmpty(chemin) && TextureDeLAffiche == null)
                Retirer();
        }

        public void Arreter()
        {
            // Bumping the token stops pending catalog, poster and clip callbacks from reviving the
            // card.
            ++demande;
            ArreterLaVideo();
            kind = null;
            cle = null;
            chemin = null;
            PoserLEtat(Etat.Eteinte);
            if (gameObject.activeSelf) gameObject.SetActive(false);
        }

        public void Rejouer()
        {
            if (!LecturePermise) return;
            // Restarting only works on a prepared player that this card has launched.
            if (!videoEngagee || lecteur == null || !lecteur.isPrepared) return;
            lecteur.time = 0.0;
            lecteur.Play();
        }

        // -- Suivi du fondu d'un hôte --
        //  La carte reprend l'alpha du CanvasGroup du porteur dans son propre
        //  CanvasGroup, créé seulement quand l'alpha descend sous 1.
        private Component porteurDuFondu;
        private CanvasGroup fonduSuivi;
        private CanvasGroup groupe;

        /// <summary>
        /// The cached CanvasGroup is cleared so the new holder is looked up again.
        /// </summary>
        public void SuivreLeFondu(Component porteur)
        {
            porteurDuFondu = porteur;
            fonduSuivi = null;
            AppliquerLeFondu();
        }

        private void AppliquerLeFondu()
        {
            float a = 1f;
            if (porteurDuFondu != null)
            {
                // If the holder has no CanvasGroup, the lookup is repeated on each call and alpha
                // stays 1.
                if (fonduSuivi == null) fonduSuivi = porteurDuFondu.GetComponent<CanvasGroup>();
                if (fonduSuivi != null) a = fonduSuivi.alpha;
            }
            if (groupe == null)
            {
                // No group is added while the host is fully opaque. Once added, it is kept and
                // updated every frame, going back to 1 when the host does.
                if (a >= 0.999f) return;
                groupe = gameObject.AddComponent<CanvasGroup>();
                // The group only carries alpha and never takes input or raycasts.
                groupe.interactable = false;
                groupe.blocksRaycasts = false;
            }
            if (!Mathf.Approximately(groupe.alpha, a)) groupe.alpha = a;
        }

        // -- Suivi d'une mise en page déjà posée --
        //  Quand un repère suivi bouge verticalement, la mise en page fournie
        //  par l'hôte est rejouée.
        private System.Action reposerLaMiseEnPage;
        private RectTransform[] reperesSuivis = new RectTransform[0];
        private Vector3[] empreintesDesReperes = new Vector3[0];
        private readonly Vector3[] coinsDUnRepere = new Vector3[4];

        /// <summary>
        /// Calling this records the markers' current extents as a baseline, so only later movement
        /// triggers a replay.
        /// </summary>
        public void SuivreLaMiseEnPage(System.Action reposer, params RectTransform[] reperes)
        {
            reposerLaMiseEnPage = reposer;
            reperesSuivis = reperes ?? new RectTransform[0];
            if (empreintesDesReperes.Length != reperesSuivis.Length)
                empreintesDesReperes = new Vector3[reperesSuivis.Length];
            ReleverLesReperes();
        }

        /// Rejoue la mise en page suivie tant que la carte occupe sa place.
        public void RejouerLaMiseEnPage()
        {
            if (reposerLaMiseEnPage != null && OccupeSaPlace)
            {
                reposerLaMiseEnPage();
                ReleverLesReperes();
            }
        }

        private bool ReleverLesReperes()
        {
            bool change = false;
            var porteur = racine != null ? racine.parent as RectTransform : null;
            for (int i = 0; i < reperesSuivis.Length; i++)
            {
                var repere = reperesSuivis[i];
                // A missing or inactive marker gets z = −1 while a measured one gets z = 1, so
                // showing or hiding a marker counts as a change.
                Vector3 empreinte = new Vector3(0f, 0f, -1f);
                if (repere != null && porteur != null && repere.gameObject.activeInHierarchy)
                {
                    repere.GetWorldCorners(coinsDUnRepere);
                    float bas = float.MaxValue;
                    float haut = float.MinValue;
                    for (int c = 0; c < 4; c++)
                    {
                        // The corners are converted into the card's parent space, and only the
                        // vertical range is kept, so horizontal moves never trigger a replay.
                        float y = porteur.InverseTransformPoint(coinsDUnRepere[c]).y;
                        bas = Mathf.Min(bas, y);
                        haut = Mathf.Max(haut, y);
                    }
                    empreinte = new Vector3(bas, haut, 1f);
                }
                // The squared threshold of 0.25 means about half a unit. A bottom edge moving 0.4
                // gives 0.16, which is ignored, while 0.6 gives 0.36, which triggers a replay.
                if ((empreinte - empreintesDesReperes[i]).sqrMagnitude > 0.25f) change = true;
                empreintesDesReperes[i] = empreinte;
            }
            return change;
        }

        private void LateUpdate()
        {
            // The fade is followed every frame while a holder is set or a group exists.
            if (porteurDuFondu != null || groupe != null) AppliquerLeFondu();
            if (reposerLaMiseEnPage != null && OccupeSaPlace && ReleverLesReperes())
            {
                reposerLaMiseEnPage();
                // The markers are measured again after the replay so the layout's own movement
                // does not trigger another replay next frame.
                ReleverLesReperes();
            }
        }

        /// <summary>
        /// A frame supplied from outside shows on the video image at once and puts the card in
        /// Lecture. A null image hides the video image.
        /// </summary>
        public void PoserUneImageDuClip(Texture image)
        {
            if (ecranVideo == null) return;
            ecranVideo.texture = image;
            ecranVideo.enabled = image != null;
            ecranVideo.color = Color.white;
            if (image != null && etat != Etat.Lecture) PoserLEtat(Etat.Lecture);
        }

        private void Retirer(bool laisserLAfficheArriver = false)
        {
            // When the poster may still arrive, the token is left unchanged so its callback can
            // restore the card.
            if (!laisserLAfficheArriver) ++demande;
            ArreterLaVideo();
            PoserLEtat(Etat.Absente);
            if (gameObject.activeSelf) gameObject.SetActive(false);
        }

        private void PoserLEtat(Etat e)
        {
            // Changement is raised only on a real state change.
            if (etat == e) return;
            etat = e;
            Changement?.Invoke(this);
        }

        // -- Allure du clair --
        //  Hors mouvement entier, le clip n'est pas chargé et l'affiche tient le cadre.
        private UI2Motion.Regime regime = UI2Motion.Regime.Complet;

        /// <summary>
        /// Only one card plays at a time. A clip waits while another card may still play; a card
        /// that may no longer play is stopped and its texture freed.
        /// </summary>
        static UI2CarteDEffetEnJeu carteEnLecture;

        /// <summary>
        /// Video is used only in play mode. In the editor the card shows only the poster.
        /// </summary>
        bool AvecLectureVideo => Application.isPlaying;

        bool LecturePermise
        {
            get
            {
                // Playback needs an active card that occupies its slot, play mode and the full
                // motion regime.
                if (!isActiveAndEnabled || !AvecLectureVideo || !OccupeSaPlace) return false;
                if (UI2Motion.RegimeClair != UI2Motion.Regime.Complet) return false;
                // The host screen is looked up once, through inactive parents included, then
                // through the modal layer's origin screen, and cached.
                if (ecranHote == null)
                    ecranHote = GetComponentInParent<UI2MenuBase>(true)
                                ?? UI2CoucheModale.EcranDOrigineDe(transform);
                // Without a UIManager instance playback is always allowed. Otherwise it is allowed
                // only while the host screen is the top menu.
                return !Singleton<UIManager>.InstanceExists
                    || (ecranHote != null && ecranHote.IsTopMenu());
            }
        }

        private UI2MenuBase ecranHote;

        void AccorderLaLecture()
        {
            // Losing permission stops the player and frees the render target. Update calls this
            // every frame, so permission that comes back relaunches playback.
            if (!LecturePermise) { if (videoEngagee) { ArreterLaVideo(); LibererLaCible(); } return; }
            LancerLaVideo();
        }

        // -- Cycle de vie vidéo --
        //  L'affiche tient jusqu'à la première trame réelle, puis la vidéo prend le relais par un fondu ;
        //  la cible est libérée avec le lecteur.

        private void LancerLaVideo()
        {
            // Without a path or permission, or with a launch already running, nothing happens.
            if (videoEngagee || string.IsNullOrEmpty(chemin) || !LecturePermise) return;
            // While another card may still play, this card waits, and AccorderLaLecture retries it
            // every frame.
            if (carteEnLecture != null && carteEnLecture != this && carteEnLecture.LecturePermise) return;
            // The other card may no longer play, so it is stopped and its target freed before this
            // card takes the slot.
            if (carteEnLecture != null && carteEnLecture != this)
            {
                var autre = carteEnLecture;
                autre.ArreterLaVideo();
                autre.LibererLaCible();
            }
            carteEnLecture = this;
            videoEngagee = true;
            // This starts the 10-second window that Update checks until the first frame.
            debutDePreparation = Maintenant;

            var fiche = SOLVEDEX.Recompenses.ApercusEnJeu.FicheDe(kind, cle);
            // When the catalog lacks dimensions, the target falls back to 640×480.
            int largeur = fiche != null && fiche.largeur > 0 ? fiche.largeur : 640;
            int hauteur = fiche != null && fiche.hauteur > 0 ? fiche.hauteur : 480;
            // The render target is reused when its size matches. Otherwise it is released and
            // recreated at the clip size.
            if (cible == null || cible.width != largeur || cible.height != hauteur)
            {
                LibererLaCible();
                cible = new RenderTexture(largeur, hauteur, 0, RenderTextureFormat.ARGB32) { name = "UI2CarteDEffetEnJeu" };
                cible.Create();
            }

            // The player is created once, and its event handlers are removed in OnDestroy.
            if (lecteur == null)
            {
                lecteur = gameObject.AddComponent<VideoPlayer>();
                lecteur.playOnAwake = false;
                lecteur.waitForFirstFrame = true;
                lecteur.isLooping = true;
                lecteur.skipOnDrop = true;
                lecteur.source = VideoSource.Url;
                lecteur.renderMode = VideoRenderMode.RenderTexture;
                lecteur.audioOutputMode = VideoAudioOutputMode.None;
                lecteur.aspectRatio = VideoAspectRatio.Stretch;
                lecteur.prepareCompleted += QuandPret;
                lecteur.errorReceived += QuandErreur;
            }
            videoPrete = false;
            alphaVideo = 0f;
            // The video image points at the target but stays hidden, with the poster visible,
            // until the first frame.
            ecranVideo.texture = cible;
            ecranVideo.enabled = false;
            lecteur.targetTexture = cible;
            lecteur.url = chemin;
            lecteur.Prepare();
        }

        void QuandPret(VideoPlayer source)
        {
            // Events from a stopped launch or a replaced player are ignored.
            if (source != lecteur || !videoEngagee) return;
            // Permission may have been lost during preparation, in which case the clip is not
            // started.
            if (!LecturePermise) { ArreterLaVideo(); LibererLaCible(); return; }
            lecteur.Play();
        }

        void QuandErreur(VideoPlayer source, string message)
        {
            if (source != lecteur || !videoEngagee) return;
            UnityEngine.Debug.LogWarning("[BBBUI2] UI2_CARTE_EFFET_EN_JEU lecture-impossible " + kind + "/" + cle + " : " + message);
            ArreterLaVideo();
            LibererLaCible();
            chemin = null;
            // One re-extraction may be reserved for this fingerprint, and it runs under the
            // current token. Without the reservation the clip counts as finished and the card is
            // removed if it has no poster.
            if (SOLVEDEX.Recompenses.ApercusEnJeu.ReserverLaReparation(empreinte))
            {
                clipTermine = false;
                ChargerLeFichier(demande, reextraire: true);
            }
            else
            {
                clipTermine = true;
                RetirerSiSansSupport();
            }
        }

        /// <summary>
        /// This runs when no frame has appeared within 10 seconds of Prepare.
        /// </summary>
        void ExpirerLaPreparation()
        {
            ArreterLaVideo();
            LibererLaCible();
            chemin = null;
            clipTermine = true;
            preparationExpiree = true;
            // If the poster is still pending, Retirer keeps the token so that poster can bring the
            // card back.
            if (TextureDeLAffiche != null) PoserLEtat(Etat.Affiche);
            else Retirer(laisserLAfficheArriver: !afficheTerminee);
        }

        private void ArreterLaVideo()
        {
            videoEngagee = false;
            // This frees the single playback slot so another waiting card can take it.
            if (carteEnLecture == this) carteEnLecture = null;
            videoPrete = false;
            alphaVideo = 0f;
            if (lecteur != null) lecteur.Stop();
            if (ecranVideo != null) ecranVideo.enabled = false;
            // Leaving Lecture falls back to Affiche when a poster is shown, otherwise to
            // Chargement.
            if (etat == Etat.Lecture) PoserLEtat(ecranAffiche != null && ecranAffiche.texture != null ? Etat.Affiche : Etat.Chargement);
        }

        private void LibererLaCible()
        {
            if (cible == null) return;
            // The texture is detached from the player and the image before it is released.
            if (lecteur != null && lecteur.targetTexture == cible) lecteur.targetTexture = null;
            if (ecranVideo != null && ecranVideo.texture == cible) ecranVideo.texture = null;
            cible.Release();
            // Destroy is used in play mode and DestroyImmediate in edit mode.
            if (Application.isPlaying) Object.Destroy(cible);
            else Object.DestroyImmediate(cible);
            cible = null;
        }

        private void Update()
        {
            // A motion regime change restarts the load through Montrer, which skips its early
            // return because the regime differs.
            if (OccupeSaPlace && UI2Motion.RegimeClair != regime) Montrer(kind, cle);
            AccorderLaLecture();
            // Temps réel : la première trame peut arriver plusieurs secondes plus tard.
            if (videoEngagee && lecteur != null && Application.isPlaying && !videoPrete && lecteur.isPlaying && lecteur.frame > 0)
            {
                // The first frame uncovers the video image at alpha 0 and sets Lecture, and the
                // fade below then raises it.
                videoPrete = true;
                ecranVideo.enabled = true;
                ecranVideo.color = new Color(1f, 1f, 1f, 0f);
                PoserLEtat(Etat.Lecture);
            }
            // A launch that is still waiting after 10 real seconds gives up on the clip.
            if (videoEngagee && !videoPrete && Maintenant - debutDePreparation >= 10.0)
            {
                ExpirerLaPreparation();
                return;
            }
            if (lecteur == null || !Application.isPlaying) return;
            if (videoPrete && alphaVideo < 1f)
            {
                // The step is dt / 0.18, so the fade takes about 0.18 s. At 60 fps that is a step
                // of about 0.093, or roughly 11 frames.
                alphaVideo = Mathf.MoveTowards(alphaVideo, 1f, Time.unscaledDeltaTime / Mathf.Max(0.01f, 0.18f));
                ecranVideo.color = new Color(1f, 1f, 1f, alphaVideo);
            }
        }

        private void OnEnable()
        {
            // Re-enabling checks permission again and relaunches when a clip path is still kept.
            AccorderLaLecture();
        }

        private void OnDisable()
        {
            // Disabling stops the player and frees the render target, but keeps the path so
            // OnEnable can resume.
            ArreterLaVideo();
            LibererLaCible();
        }

        private void OnDestroy()
        {
            // The token is bumped so callbacks that fire after destruction do nothing.
            ++demande;
            ArreterLaVideo();
            if (lecteur != null)
            {
                lecteur.prepareCompleted -= QuandPret;
                lecteur.errorReceived -= QuandErreur;
            }
            LibererLaCible();
        }
    }
}
