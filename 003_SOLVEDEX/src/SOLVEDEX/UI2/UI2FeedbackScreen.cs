/*
 * Two components live here: the feedback screen and a pose corrector for idle animation loops. The
 * screen wires its buttons once, resets itself on each opening through Poser (which bumps an
 * opening counter), checks input locally in Envoyer, then hands the text to UI2Feedback.Deposer.
 * Its callback drops any reply whose captured counter no longer matches. UI2FermetureDeBoucle
 * samples four poses of the idle clip once per clip. In LateUpdate it then overrides the last
 * window of the clip with cubic Hermite curves that run from the pose at the window start to the
 * pose at frame zero.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'écran d'envoi du retour : trois catégories, un champ de saisie, un
    /// compteur près de la limite, une ligne de contexte et un bouton
    /// « Envoyer ». Une réponse arrivée après une nouvelle ouverture est
    /// ignorée.
    /// </summary>
    public sealed class UI2FeedbackScreen : UI2MenuBase
    {
        public const string CatalogName = "UI2FeedbackScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2FeedbackScreen";

        public const string GesteTag = "UI2_FEEDBACK_ECRAN";

        /// <summary>
        /// Waits of an hour or more keep the service's generic reason text instead of a minute
        /// count.
        /// </summary>
        const int SecondesParHeure = 3600;
        public const string TermeToastRefus = "ui2_toast_refuse";
        public const string RepliToastRefus = "Not allowed";
        public const string TermeEnvoye = "ui2_feedback_envoye";
        public const string RepliEnvoye = "Thanks — your message is on its way.";

        public TextMeshProUGUI titre;
        public UI2ButtonStyle[] puces; // l'ordre de UI2Feedback.Categories
        public TMP_InputField champ;
        public TextMeshProUGUI compteur;
        public TextMeshProUGUI contexte;
        public UI2ButtonStyle boutonEnvoyer;
        public TextMeshProUGUI raison;
        public UI2ButtonStyle promptEnvoyer;
        public UI2ButtonStyle promptAnnuler;
        public RectTransform cartoucheSecouee;

        /// <summary>
        /// Set once both OnSetup and Init have run the wiring, so listeners are added only once and
        /// one click never sends twice.
        /// </summary>
        bool cable;
        /// <summary>
        /// Raised by Envoyer and cleared by Poser or by the reply of the current opening; while it
        /// is set, Envoyer refuses with the in-progress reason.
        /// </summary>
        bool enVol;

        public string Categorie => categorie;

        // -------------------------------------------------- cycle de vie
        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            base.Init();
            CablerUneFois();
            Poser();
        }

        void CablerUneFois()
        {
            if (cable) return;
            cable = true;
            Brancher(boutonEnvoyer, Envoyer);
            Brancher(promptEnvoyer, Envoyer);
            Brancher(promptAnnuler, Fermer);
            if (boutonEnvoyer != null)
            {
                // A press on the greyed send button shows why the capability is closed.
                boutonEnvoyer.onRefuse += _ => AfficherLaRaison(RaisonDeLIndisponibilite());
            }

            // Les puces : un gestionnaire chacune, dans l'ordre de
            // UI2Feedback.Categories.
            for (int p = 0; puces != null && p < puces.Length; p++)
            {
                if (puces[p] == null) continue;
                Button cliquable = puces[p].GetComponent<Button>();
                if (cliquable == null) continue;
                // A for loop has one shared variable, so each closure needs its own copy;
                // otherwise every chip would pass puces.Length and be ignored by
                // ChoisirLaCategorie.
                int index = p;
                cliquable.onClick.AddListener(() => ChoisirLaCategorie(index));
            }
            if (champ != null)
            {
                champ.onValueChanged.AddListener(_ => ApplyCompteur());
                // The limit leaves room for the context prefix inside the 2000-character contract,
                // and Poser recomputes it because EcranDOrigine is static and can change between
                // openings.
                champ.characterLimit = UI2Feedback.LongueurSaisissable(EcranDOrigine);
            }
        }

        static void Brancher(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            Button cliquable = style != null ? style.GetComponent<Button>() : null;
            if (cliquable != null) cliquable.onClick.AddListener(action);
        }

        void Update()
        {
            // Cancel input is read only while this screen is the open top menu, so a menu stacked
            // above it handles its own cancel.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu()) return;
            // Annulation : rend au jeu sans qu'aucun envoi ne se produise.
            if (ReadCancelDown())
            {
                Fermer();
                return;
            }
        }

        public void Fermer()
        {
            if (!IsOpen) return;
            // CloseTop would close whatever is on top, so closing is abandoned and logged when
            // another menu covers this one.
            if (!IsTopMenu())
            {
                Debug.Log("[BBBUI2] " + GesteTag + " fermeture=abandonnee raison=feedback-n-est-plus-au-sommet", this);
                return;
            }
            UI2Menus.CloseTop();
        }

        /// <summary>
        /// Counts openings; each send captures the value, and a reply that carries an older value
        /// is ignored.
        /// </summary>
        int generationDOuverture;

        public int GenerationDOuverture { get { return generationDOuverture; } }

        // ---------------------------------------------------- démarrage frais
        public void Poser()
        {
            // The bump must happen before anything else so that replies still pending from the
            // last opening count as stale.
            generationDOuverture++;
            categorie = UI2Feedback.CategorieParDefaut;
            // A new opening can send at once even if an earlier request has not answered; the late
            // reply is then dropped by the generation check.
            enVol = false;
            if (champ != null)
            {
                champ.text = string.Empty;
                champ.characterLimit = UI2Feedback.LongueurSaisissable(EcranDOrigine);
                UI2ChampTexte.Poser(
                    champ,
                    "ui2_feedback_clavier_titre",
                    "DESCRIBE THE PROBLEM",
                    "ui2_feedback_saisie",
                    champ.characterLimit,
                    null);
            }
            if (raison != null)
            {
                raison.text = string.Empty;
                raison.gameObject.SetActive(false);
            }
            Rafraichir();
        }

        // -------------------------------------------------------- état d'envoi
        public bool EnVol { get { return enVol; }}

        public void Rafraichir()
        {
            ApplyContexte();
            ApplyPuces();
            ApplyCompteur();
            ApplyCapacite();
        }

        /// <summary>
        /// Une seule catégorie à la fois, changeable jusqu'à l'envoi.
        /// </summary>
        public void ChoisirLaCategorie(int index)
        {
            // Out-of-range indexes, such as a chip beyond the three categories, leave the choice
            // unchanged.
            if (index < 0 || index >= UI2Feedback.Categories.Length) return;
            categorie = UI2Feedback.Categories[index];
            if (raison != null) raison.gameObject.SetActive(false);
            ApplyPuces();
        }

        /// <summary>Le soulignement suit la catégorie choisie, sur les puces
        /// disponibles.</summary>
        void ApplyPuces()
        {
            for (int k = 0; puces != null && k < puces.Length; k++)
            {
                UI2ButtonStyle bt = puces[k];
                if (bt == null) continue;
                bool choisi = k < UI2Feedback.Categories.Length
                    && string.Equals(
                        UI2Feedback.Categories[k], categorie, StringComparison.Ordinal);
                bt.ApplyVisualState();
                Selectable interactif = bt.GetComponent<Selectable>();
                // A chip with no Selectable counts as available.
                bool disponible = interactif == null || interactif.interactable;
                bt.AllumerLeSoulignement(choisi && disponible);
                // Unavailable chips keep the label colour left by ApplyVisualState.
                if (disponible && bt.label != null)
                    bt.label.color = bt.CouleurDuLibelle(choisi, true);
            }
        }

        void ApplyCompteur()
        {
            if (compteur == null) return;
            int utilises = champ != null ? (champ.text ?? string.Empty).Length : 0;
            int max = UI2Feedback.LongueurSaisissable(EcranDOrigine);
            // Silencieux bien en dessous du plafond.
            bool pres = utilises >= max - Mathf.Max(1, max / 4);
            compteur.text = pres ? utilises.ToString() + " / " + max : string.Empty;
        }

        void ApplyContexte()
        {
            // Même contexte que le préfixe envoyé : le joueur voit ce qui part.
            if (contexte != null) contexte.text = UI2Feedback.Affichage(EcranDOrigine);
        }

        void ApplyCapacite()
        {
            // Only the send button follows the capability, and the reason is shown at once when it
            // is closed.
            bool disponible = UI2Capabilities.IsAvailable(UI2Feedback.Capabilite);
            if (boutonEnvoyer != null) boutonEnvoyer.SetUsable(disponible);
            // Le champ de saisie n'est pas gardé par la capacité : seul l'envoi
            // est grisé.
            if (champ != null) champ.interactable = true;
            if (!disponible) AfficherLaRaison(RaisonDeLIndisponibilite());
        }

        static string RaisonDeLIndisponibilite()
        {
            return UI2Capabilities.ResolveReasonCode(UI2Feedback.Capabilite);
        }

        // ----------------------------------------------------------- envoi
        public void Envoyer()
        {
            // A second press during a send shakes the card and shows the in-progress reason; no
            // new deposit starts.
            if (enVol)
            {
                AfficherLaRaison(UI2Feedback.RaisonEnCours);
                UI2Motion.Secouer(cartoucheSecouee, gameObject);
                return;
            }
            string brut = champ != null ? champ.text : string.Empty;
            // This is the same check that Deposer runs first, so an empty message or an unknown
            // category is reported without a call.
            string aLocal = UI2Feedback.JugerLaSaisie(brut, categorie);
            if (!string.IsNullOrEmpty(aLocal))
            {
                AfficherLaRaison(aLocal);
                UI2Motion.Secouer(cartoucheSecouee, gameObject);
                return;
            }

            enVol = true;
            // The opening counter is captured now and compared when the reply arrives.
            int generation = generationDOuverture;
            UI2Feedback.Deposer(categorie, brut, EcranDOrigine, verdict =>
            {
                // Unity's overloaded equality makes a destroyed screen compare equal to null, so a
                // reply after destruction does nothing.
                if (this == null) return;

                Debug.Log("[BBBUI2] " + GesteTag
                          + " resultat=" + (verdict.reussi ? "envoye" : "refus")
                          + " categorie=" + categorie
                          + " raison=" + (string.IsNullOrEmpty(verdict.raison) ? "(aucune)" : verdict.raison)
                          + (verdict.rejeu ? " rejeu=1" : " rejeu=0"), this);

                // Réponse d'un dépôt parti avant une nouvelle ouverture : elle
                // ne s'affiche pas dans l'écran neuf.
                if (generation != generationDOuverture)
                {
                    Debug.Log("[BBBUI2] " + GesteTag
                              + " reponse=ignoree raison=ouverture-perimee"
                              + " generation=" + generation + " courante=" + generationDOuverture, this);
                    return;
                }

                // The in-flight flag is cleared only for the current opening; a stale reply leaves
                // the new opening's flag alone.
                enVol = false;
                if (verdict.reussi)
                {
                    UI2TelemetrieAccroches.FeedbackDepose(categorie);
                    Remercier();
                    return;
                }
                AfficherLaRaison(verdict.raison, verdict.secondesAvantRetour);
                UI2Motion.Secouer(cartoucheSecouee, gameObject);
                // When the screen is already closed or has no reason label, the refusal still
                // reaches the player as an error toast.
                if (!LeBlocDeRefusEstAffiche())
                    UI2Toasts.Montrer(UI2Toast.Type.Erreur,
                        UI2Strings.Resolve(TermeToastRefus, UI2Strings.CurrentLanguageCode(), RepliToastRefus),
                        TexteDeLaRaison(verdict.raison, verdict.secondesAvantRetour));
            });
        }

        void Remercier()
        {
            // The screen closes before the thanks toast appears.
            Fermer();
            string langue = UI2Strings.CurrentLanguageCode();
            // When Montrer returns false, the thanks go to the banner instead.
            if (!UI2Toasts.Montrer(UI2Toast.Type.Succes,
                    UI2Strings.Resolve("ui2_toast_succes", langue, "Success!"),
                    UI2Strings.Resolve(TermeEnvoye, langue, RepliEnvoye)))
                UI2Bandeau.Annoncer(TermeEnvoye, RepliEnvoye, false, null);
        }

        /// <summary>Vrai si l'écran est ouvert et que le bloc de refus est
        /// visible.</summary>
        public bool LeBlocDeRefusEstAffiche()
        {
            return IsOpen && raison != null && raison.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Reset to the default by each Poser, and changed only through ChoisirLaCategorie.
        /// </summary>
        string categorie = UI2Feedback.CategorieParDefaut;

        /// <summary>L'écran d'où l'appel est parti, posé par le point
        /// d'entrée.</summary>
        public static string EcranDOrigine = string.Empty;

        /// <summary>
        /// An empty code hides the reason block, and the retry delay matters only for the
        /// rate-limit code.
        /// </summary>
        public void AfficherLaRaison(string code, int secondes = 0)
        {
            if (string.IsNullOrEmpty(code))
            {
                if (raison != null) raison.gameObject.SetActive(false);
                return;
            }
            string texte = TexteDeLaRaison(code, secondes);
            if (raison != null)
            {
                raison.gameObject.SetActive(true);
                raison.text = texte;
            }
            Debug.Log("[BBBUI2] " + GesteTag + " refus=" + code + " texte=" + texte, this);
        }

        static string TexteDeLaRaison(string code, int secondes)
        {
            string texte = UI2Capabilities.ReasonText(code);

            // Rate-limit waits become whole minutes: 90 s gives ceil(1.5) = 2 min, 20 s gives 1
            // min, while 0 (unknown) or 3600 and more keep the generic text.
            if (secondes > 0 && secondes < SecondesParHeure && string.Equals(code, UI2Feedback.RaisonPlafond, StringComparison.Ordinal))
            {
                // Jamais « 0 min » : l'attente sous la minute s'arrondit à une
                // minute.
                int minutes = Mathf.Max(1, Mathf.CeilToInt(secondes / 60f));
                texte = UI2Strings.Format("ui2_feedback_retour_dans", UI2Strings.CurrentLanguageCode(),
                    "Try again in {0} min.", minutes.ToString());
            }
            return texte;
        }
    }

    /// <summary>
    /// Overrides the end of a looping idle clip so the pose joins the clip's first frame smoothly.
    /// The order value places its LateUpdate among other scripts.
    /// </summary>
    [DefaultExecutionOrder(78)]
    [DisallowMultipleComponent]
    public sealed class UI2FermetureDeBoucle : MonoBehaviour
    {
        /// <summary>
        /// Mirrors the DefaultExecutionOrder argument so other code can read it.
        /// </summary>
        public const int OrdreDExecution = 78;

        /// <summary>
        /// Fenêtre avant la fin du clip sur laquelle la pose est raccordée
        /// au début de la boucle.
        /// </summary>
        public const float FenetreSecondes = 0.25f;

        /// <summary>
        /// The sampling step: each tangent is measured from two samples one sixtieth of a second
        /// apart.
        /// </summary>
        public const float Pas = 1f / 60f;

        /// <summary>Écart maximal (degrés) entre la pose échantillonnée et la
        /// pose courante pour qu'un os soit jugé reproductible.</summary>
        public const float ToleranceDeReproduction = 0.05f;

        /// <summary>
        /// Compared with shortNameHash, so the state must be named exactly "idle" in layer 0.
        /// </summary>
        static readonly int EtatDAttente = Animator.StringToHash("idle");

        Animator animator;
        /// <summary>
        /// Reused on each frame by GetCurrentAnimatorClipInfo, with no new list per frame.
        /// </summary>
        readonly List<AnimatorClipInfo> clips = new List<AnimatorClipInfo>(2);
        IdleClipPhaseTracker phase;
        /// <summary>
        /// The clip whose samples fill the arrays below; a different clip triggers a new sampling.
        /// </summary>
        AnimationClip clipEchantillonne;
        float longueur;
        float fenetre;

        /// <summary>
        /// These arrays run in parallel, one entry per kept bone. Rotations are stored as log-space
        /// offsets from the entry rotation, while positions and scales are stored as plain values.
        /// </summary>
        Transform[] os = new Transform[0];
        Quaternion[] entreeRotation = new Quaternion[0];
        Vector3[] sortieRotation = new Vector3[0];
        Vector3[] tangenteEntreeRotation = new Vector3[0];
        Vector3[] tangenteSortieRotation = new Vector3[0];
        Vector3[] entreePosition = new Vector3[0];
        Vector3[] sortiePosition = new Vector3[0];
        Vector3[] tangenteEntreePosition = new Vector3[0];
        Vector3[] tangenteSortiePosition = new Vector3[0];
        Vector3[] entreeEchelle = new Vector3[0];
        Vector3[] sortieEchelle = new Vector3[0];
        Vector3[] tangenteEntreeEchelle = new Vector3[0];
        Vector3[] tangenteSortieEchelle = new Vector3[0];

        public int OsCorriges { get { return os.Length; } }
        public float DernierAvancement { get; private set; }

        /// <summary>
        /// Puts one corrector on the Character above the animator, or on the animator's object. A
        /// change of animator clears the sampled clip so the next LateUpdate samples again.
        /// </summary>
        public static UI2FermetureDeBoucle Assurer(Animator animator)
        {
            if (animator == null) return null;
            Character character = animator.GetComponentInParent<Character>();
            GameObject hote = character != null ? character.gameObject : animator.gameObject;
            UI2FermetureDeBoucle fermeture = hote.GetComponent<UI2FermetureDeBoucle>();
            if (fermeture == null) fermeture = hote.AddComponent<UI2FermetureDeBoucle>();
            if (fermeture.animator != animator)
            {
                fermeture.animator = animator;
                fermeture.clipEchantillonne = null;
                fermeture.os = new Transform[0];
            }
            return fermeture;
        }

        void LateUpdate()
        {
            // Reads 0 on any frame where no correction is applied.
            DernierAvancement = 0f;
            // Runs after the Animator has posed the bones, and skips transitions so that blended
            // poses are left untouched.
            if (animator == null || !animator.isActiveAndEnabled
                || animator.runtimeAnimatorController == null || animator.IsInTransition(0)) return;
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            if (state.shortNameHash != EtatDAttente) return;
            animator.GetCurrentAnimatorClipInfo(0, clips);
            // Blend trees or states with several clips are not corrected.
            if (clips.Count != 1 || clips[0].clip == null) return;
            AnimationClip clip = clips[0].clip;
            float tempsCourant = phase.ClipPhase(animator, state) * clip.length;
            // The first frame of a new clip only samples it; correction starts on a later frame.
            if (!ReferenceEquals(clip, clipEchantillonne))
            {
                Echantillonner(clip, tempsCourant);
                return;
            }
            float debut = longueur - fenetre;
            // Outside the final window the Animator's own pose stands.
            if (os.Length == 0 || tempsCourant <= debut) return;

            // u runs 0..1 across the window: for a 2 s clip with a 0.25 s window, time 1.875 gives
            // u = 0.5.
            float u = Mathf.Clamp01((tempsCourant - debut) / fenetre);
            float u2 = u * u, u3 = u2 * u;
            // Cubic Hermite bases under local names: h11 weighs the start value, h10 the end
            // value, h00 the start tangent and h01 the end tangent. At u = 0.5 they are 0.5, 0.5,
            // 0.125 and -0.125.
            float h00 = u3 - 2f * u2 + u;
            float h10 = -2f * u3 + 3f * u2;
            float h01 = u3 - u2;
            float h11 = 1f - h10;
            for (int i = 0; i < os.Length; i++)
            {
                Transform t = os[i];
                if (t == null) continue;
                // The start term is absent because the offset of the entry pose from itself is
                // zero; the curve runs in log space and Exp turns it back into a rotation.
                Vector3 v = h00 * tangenteEntreeRotation[i] + h10 * sortieRotation[i]
                            + h01 * tangenteSortieRotation[i];
                t.localRotation = entreeRotation[i] * Exp(v);
                t.localPosition = h11 * entreePosition[i] + h00 * tangenteEntreePosition[i]
                                  + h10 * sortiePosition[i] + h01 * tangenteSortiePosition[i];
                t.localScale = h11 * entreeEchelle[i] + h00 * tangenteEntreeEchelle[i]
                               + h10 * sortieEchelle[i] + h01 * tangenteSortieEchelle[i];
            }
            DernierAvancement = u;
        }

        /// <summary>
        /// Turns a rotation into axis times angle in radians, with angles above 180° folded to
        /// negative values so the shorter way round is used.
        /// </summary>
        static Vector3 Log(Quaternion q)
        {
            q.ToAngleAxis(out float angle, out Vector3 axis);
            if (angle > 180f) angle -= 360f;
            // A NaN or near-zero axis, or a near-zero angle, counts as no rotation.
            if (float.IsNaN(axis.x) || axis.sqrMagnitude < 1e-8f || Mathf.Abs(angle) < 1e-6f) return Vector3.zero;
            return axis.normalized * (angle * Mathf.Deg2Rad);
        }

        /// <summary>
        /// The inverse of Log; near-zero vectors give identity so that the division by theta never
        /// reaches zero.
        /// </summary>
        static Quaternion Exp(Vector3 v)
        {
            float theta = v.magnitude;
            return theta < 1e-8f ? Quaternion.identity : Quaternion.AngleAxis(theta * Mathf.Rad2Deg, v / theta);
        }

        void Echantillonner(AnimationClip clip, float tempsCourant)
        {
            clipEchantillonne = clip;
            longueur = clip.length;
            // The window is a quarter of the clip, capped at 0.25 s: a 0.6 s clip gets 0.15 s.
            fenetre = Mathf.Min(FenetreSecondes, longueur * FenetreSecondes);
            os = new Transform[0];
            // Windows of two steps or less (clips under about 0.133 s) keep no bones, so
            // LateUpdate never corrects them.
            if (fenetre <= 2f * Pas) return;

            GameObject root = animator.gameObject;
            // Includes inactive children; index i names the same transform in every array built
            // below.
            Transform[] canon = root.GetComponentsInChildren<Transform>(true);
            int totalOs = canon.Length;
            // Saves the live pose, since SampleAnimation writes straight onto the transforms.
            Quaternion[] stockRotation = new Quaternion[totalOs];
            Vector3[] stockPosition = new Vector3[totalOs], stockEchelle = new Vector3[totalOs];
            for (int i = 0; i < totalOs; i++)
            {
                stockRotation[i] = canon[i].localRotation;
                stockPosition[i] = canon[i].localPosition;
                stockEchelle[i] = canon[i].localScale;
            }
            // Début de la fenêtre et son pas suivant (entrée), puis début du
            // clip et son pas suivant (sortie).
            float[] instants = { longueur - fenetre, longueur - fenetre + Pas, 0f, Pas };
            int nInstants = instants.Length;
            Quaternion[,] sourceRotation = new Quaternion[nInstants, totalOs];
            Vector3[,] sourcePosition = new Vector3[nInstants, totalOs], sourceEchelle = new Vector3[nInstants, totalOs];
            bool[] reproductible = new bool[totalOs];
            // The finally block restores the saved pose even when sampling throws.
            try
            {
                // Re-sampling at the current time tells which bones the clip alone reproduces;
                // bones it does not reproduce within tolerance are left alone.
                clip.SampleAnimation(root, Mathf.Repeat(tempsCourant, longueur));
                for (int i = 0; i < totalOs; i++)
                    reproductible[i] = Quaternion.Angle(canon[i].localRotation, stockRotation[i]) < ToleranceDeReproduction
                        && (canon[i].localPosition - stockPosition[i]).sqrMagnitude < ToleranceDeReproduction * ToleranceDeReproduction
                        && (canon[i].localScale - stockEchelle[i]).sqrMagnitude < ToleranceDeReproduction * ToleranceDeReproduction;
                // Instants 0 and 1 give the entry value and slope, and instants 2 and 3 give the
                // exit value and slope.
                for (int j = 0; j < nInstants; j++)
                {
                    clip.SampleAnimation(root, instants[j]);
                    for (int i = 0; i < totalOs; i++)
                    {
                        sourceRotation[j, i] = canon[i].localRotation;
                        sourcePosition[j, i] = canon[i].localPosition;
                        sourceEchelle[j, i] = canon[i].localScale;
                    }
                }
            }
            finally
            {
                for (int i = 0; i < totalOs; i++)
                {
                    canon[i].localRotation = stockRotation[i];
                    canon[i].localPosition = stockPosition[i];
                    canon[i].localScale = stockEchelle[i];
                }
            }
            List<int> indice = new List<int>(totalOs);
            for (int i = 0; i < totalOs; i++)
            {
                // The root is skipped and so are bones the clip cannot reproduce; only bones that
                // move between samples are kept.
                if (canon[i] == root.transform || !reproductible[i]) continue;
                bool animee = false;
                // A bone is kept as soon as any sample differs from the window-start sample.
                for (int j = nInstants; j-- > 0;)
                {
                    animee = Quaternion.Angle(sourceRotation[j, i], sourceRotation[0, i]) > 0.001f
                             || (sourcePosition[j, i] - sourcePosition[0, i]).sqrMagnitude > 1e-10f
                             || (sourceEchelle[j, i] - sourceEchelle[0, i]).sqrMagnitude > 1e-10f;
                    if (animee) break;
                }
                if (animee) indice.Add(i);
            }

            int n = indice.Count;
            Transform[] retenus = new Transform[n];
            entreeRotation = new Quaternion[n];
            sortieRotation = new Vector3[n];
            tangenteEntreeRotation = new Vector3[n];
            tangenteSortieRotation = new Vector3[n];
            entreePosition = new Vector3[n];
            sortiePosition = new Vector3[n];
            tangenteEntreePosition = new Vector3[n];
            tangenteSortiePosition = new Vector3[n];
            entreeEchelle = new Vector3[n];
            sortieEchelle = new Vector3[n];
            tangenteEntreeEchelle = new Vector3[n];
            tangenteSortieEchelle = new Vector3[n];
            // Les pentes mesurées sur un pas sont ramenées à l'unité de la
            // fenêtre.
            float facteur = fenetre / Pas;
            // Slopes per step are rescaled to the window's 0..1 span: a 0.25 s window with 1/60 s
            // steps gives a factor of 15.
            for (int k = 0; k < n; k++)
            {
                int i = indice[k];
                retenus[k] = canon[i];
                Quaternion inverseEntree = Quaternion.Inverse(sourceRotation[0, i]);
                entreeRotation[k] = sourceRotation[0, i];
                // Each rotation target and tangent is expressed as an offset from the entry
                // rotation, matching the Exp applied in LateUpdate.
                tangenteEntreeRotation[k] = Log(inverseEntree * sourceRotation[1, i]) * facteur;
                Vector3 sortie = Log(inverseEntree * sourceRotation[2, i]);
                sortieRotation[k] = sortie;
                // The exit tangent is the change in offset between frame zero and the next step.
                tangenteSortieRotation[k] = (Log(inverseEntree * sourceRotation[3, i]) - sortie) * facteur;
                entreePosition[k] = sourcePosition[0, i];
                tangenteEntreePosition[k] = (sourcePosition[1, i] - sourcePosition[0, i]) * facteur;
                sortiePosition[k] = sourcePosition[2, i];
                tangenteSortiePosition[k] = (sourcePosition[3, i] - sourcePosition[2, i]) * facteur;
                entreeEchelle[k] = sourceEchelle[0, i];
                tangenteEntreeEchelle[k] = (sourceEchelle[1, i] - sourceEchelle[0, i]) * facteur;
                sortieEchelle[k] = sourceEchelle[2, i];
                tangenteSortieEchelle[k] = (sourceEchelle[3, i] - sourceEchelle[2, i]) * facteur;
            }
            // The bone list is published last, after all tangent arrays have their new length.
            os = retenus;
        }
    }
}
