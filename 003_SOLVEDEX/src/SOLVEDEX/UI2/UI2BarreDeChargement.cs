using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Barre de chargement : l'attente que tout soit en place avant l'écran, en un parcours
    /// continu au lieu d'un écran noir muet.
    ///
    /// La barre suit le modèle rendu par <see cref="UI2ProgressionDeChargement"/> et avance
    /// jusqu'à le rattraper, sans jamais reculer. La durée observée de la phase suivie est
    /// écrite dans le journal et retenue pour le chargement suivant.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2BarreDeChargement : MonoBehaviour
    {
        public const string TermeDuLibelle = "ui2_chargement_libelle";
        public const string RepliDuLibelle = "LOADING…";

        /// <summary>
        /// La jauge, posée par <see cref="UI2BarreLueur"/>.
        /// </summary>
        public UnityEngine.UI.Image remplissage;
        public TextMeshProUGUI libelle;

        /// <summary>
        /// Les frames dont le pas dépasse <c>Time.maximumDeltaTime</c> se mesurent à cette
        /// valeur : un long gel ne doit pas faire bondir la jauge.
        /// </summary>
        public static float PasMaximalParFrame
        {
            // Clamped to zero or more, so the bound can never be negative.
            get { return Mathf.Max(0f, Time.maximumDeltaTime); }
        }

        public static float PasBorne(float deltaSecondes)
        {
            // NaN and pauses count as no time, so the gauge never moves backwards.
            if (float.IsNaN(deltaSecondes) || deltaSecondes <= 0f) return 0f;
            return Mathf.Min(deltaSecondes, PasMaximalParFrame);
        }

        /// <summary>Le modèle de l'instance, créé au premier besoin.</summary>
        public UI2ProgressionDeChargement Modele
        {
            get
            {
                // Created here too for a bar used before Awake, for example in the editor.
                if (modele == null) modele = CreerLeModele();
                return modele;
            }
        }

        /// <summary>La longueur affichée, qui avance jusqu'à rattraper le modèle.</summary>
        public float Affichee
        {
            get { return affichee; }
        }

        /// <summary>Le modèle est arrivé et la jauge avec lui.</summary>
        public bool EstArrivee
        {
            get { return Modele.EstTerminee && affichee >= 1f; }
        }

        private static UI2ProgressionDeChargement CreerLeModele()
        {
            // En jeu, le modèle du démarrage ; hors jeu, un modèle neuf sur la calibration enregistrée.
            if (Application.isPlaying) return UI2ProgressionDeChargement.DuBoot;
            return new UI2ProgressionDeChargement(UI2CalibrationDeChargement.Lire(UI2CalibrationDeChargement.CheminCourant));
        }

        private UI2ProgressionDeChargement modele;
        private float affichee;

        /// <summary>
        /// Le tag du journal sous lequel la mesure de la phase suivie est écrite.
        /// </summary>
        public const string FramesTag = "UI2_CHARGEMENT_FRAMES";

        private MesureDePhase phaseMesuree;
        private bool calibrationEcrite;

        /// <summary>Le nom de la phase suivie dans le tag de chargement.</summary>
        public const string NomDeLaPhaseMesuree = "hydratation";

        private void Awake()
        {
            modele = CreerLeModele();
            phaseMesuree = new MesureDePhase(NomDeLaPhaseMesuree);
            Appliquer();
        }

        private void Update()
        {
            float delta = Time.unscaledDeltaTime;

            Modele.EcoulerLeTemps(delta);
            Avancer(delta);

            Mesurer(delta);
        }

        private void Start() { UI2Strings.Apply(gameObject); }

        /// <summary>
        /// Pas non décroissant : la jauge ne recule jamais.
        /// </summary>
        public void Avancer(float deltaSecondes)
        {
            // The target is never below the displayed value, so the gauge cannot go back even if
            // the model's value drops.
            float but = Mathf.Max(affichee, Modele.Valeur);
            const float vitesse = 0.8f; // fraction par seconde
            // 0.8 per second means that after a long freeze one frame moves the gauge by at most
            // 0.8 × maximumDeltaTime.
            affichee = Mathf.MoveTowards(affichee, but, vitesse * PasBorne(deltaSecondes));
            Appliquer();
        }

        private void Appliquer()
        {
            UI2BarreLueur.PoserSur(remplissage, affichee);
        }

        /// <summary>
        /// Mesure la phase suivie frame par frame ; à la fin du modèle, la clôt, l'écrit dans
        /// le journal et retient la calibration.
        /// </summary>
        private void Mesurer(float delta)
        {
            if (phaseMesuree == null) return;
            phaseMesuree.Frame(delta);
            // The phase is closed only once, on the first frame the model is done.
            if (!Modele.EstTerminee || phaseMesuree.EstClose) return;
            phaseMesuree.Clore();
            Debug.Log("[BBBUI2] " + FramesTag + " " + phaseMesuree.Ligne()
                + " tau=" + Modele.Tau.ToString("F2")
                + " duree=" + Modele.SecondesDeLaPhaseEstimee.ToString("F2"));
            RetenirLaCalibration();
        }

        /// <summary>
        /// La mesure part au fichier de calibration pour la barre du chargement suivant,
        /// une seule fois.
        /// </summary>
        private void RetenirLaCalibration()
        {
            if (calibrationEcrite) return;
            // Set before the write, so a failed write is not tried again on the next frame.
            calibrationEcrite = true;
            float phase = Modele.SecondesDeLaPhaseEstimee;
            if (UI2CalibrationDeChargement.Ecrire(UI2CalibrationDeChargement.CheminCourant, phase))
            {
                Debug.Log("[BBBUI2] UI2_CHARGEMENT_CALIBRATION"
                    + " secondes=" + phase.ToString("F2")
                    + " editeur=" + Application.isEditor);
            }
        }

        /// <summary>
        /// La mesure d'une phase : sa durée réelle, ses frames et le plus long pas de frame.
        /// </summary>
        private sealed class MesureDePhase
        {
            private readonly string nom;
            private readonly float depuisRealtime;
            private readonly int depuisFrame;
            private float deltaMax;
            private bool close;
            private float secondesCloses;
            private int framesCloses;

            internal MesureDePhase(string nom)
            {
                this.nom = nom;
                depuisRealtime = Time.realtimeSinceStartup;
                depuisFrame = Time.frameCount;
            }

            internal bool EstClose
            {
                get { return close; }
            }

            internal void Frame(float delta)
            {
                // The largest step stops being tracked after closing, so the logged line stays
                // fixed.
                if (!close && delta > deltaMax) deltaMax = delta;
            }

            internal void Clore()
            {
                if (close) return;
                close = true;
                secondesCloses = Time.realtimeSinceStartup - depuisRealtime;
                framesCloses = Time.frameCount - depuisFrame;
            }

            internal string Ligne()
            {
                // Before closing, the line reports the time spent so far.
                float secondes = close ? secondesCloses : Time.realtimeSinceStartup - depuisRealtime;
                int frames = close ? framesCloses : Time.frameCount - depuisFrame;
                return "phase=" + nom
                    + " secondes=" + secondes.ToString("F2")
                    + " frames=" + frames.ToString()
                    + " frameMax=" + deltaMax.ToString("F2");
            }
        }
    }
}
