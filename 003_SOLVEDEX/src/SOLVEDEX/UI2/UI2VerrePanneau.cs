using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Décide si le verre dépoli des panneaux est permis, selon la plateforme, la partie en cours, la qualité,
    /// les déplacements réduits et un budget d'image mesuré sur mobile, et transmet cet état aux shaders.
    /// </summary>
    public static class UI2VerrePanneau
    {
        /// <summary>Drapeau global du panneau, lu par les shaders.</summary>
        public const string ActifGlobale = "_UI2VerrePanneauActif";

        /// <summary>Suffixe du réglage de la lentille qui coupe le panneau.</summary>
        public const string SuffixeDeReglage = "PANNEAU";

        private static string[] nomsDeQualite;

        /// <summary>Dernier état transmis aux shaders.</summary>
        public static bool DernierEtatPose { get; private set; }

        /// <summary>Budget d'image mesuré pour le panneau sur mobile.</summary>
        public static BudgetDImage Budget { get; private set; } = new BudgetDImage();

        /// <summary>
        /// Mesure la durée des images du menu après un échauffement. Si la médiane dépasse 25 ms sur deux
        /// fenêtres de suite, le panneau est replié pour le reste de la session ; sinon il est tenu.
        /// </summary>
        public sealed class BudgetDImage
        {
            /// <summary>
            /// Tenu and Replie are final for this instance, and Observer returns them unchanged.
            /// </summary>
            public enum Etat { Echauffement, Mesure, Tenu, Replie }
            /// <summary>Une image plus longue que ce temps n'est pas mesurée.</summary>
            public const float ImageIgnoreeAuDela = 0.25f;

            /// <summary>Fenêtre de 90 images mesurées, en millisecondes.</summary>
            readonly float[] fenetre = new float[Mathf.Max(1, 90)];
            int echauffees;
            int stables;
            float tempsDeMenu;
            int mesurees;
            bool aConfirmer;

            public Etat EtatCourant { get; private set; } = Etat.Echauffement;

            /// <summary>Médiane, en millisecondes, de la dernière fenêtre mesurée.</summary>
            public float MedianeMs { get; private set; }
            public bool Replie => EtatCourant == Etat.Replie;

            public Etat Observer(float dtSecondes)
            {
                if (EtatCourant == Etat.Tenu || EtatCourant == Etat.Replie) return EtatCourant;
                // Zero, negative, NaN and frames over 0.25 s are skipped entirely. They count
                // neither for warm-up, nor for menu time, nor for the window.
                if (!(dtSecondes > 0f) || dtSecondes > ImageIgnoreeAuDela) return EtatCourant;
                tempsDeMenu += dtSecondes;
                // The first 60 accepted frames are only warm-up.
                if (echauffees < 60) { echauffees++; return EtatCourant; }
                if (EtatCourant == Etat.Echauffement)
                {
                    // After warm-up, measuring waits for 30 consecutive frames of 50 ms or less,
                    // or for 1.5 s of accepted menu time. Any slower frame resets the streak to 0.
                    bool nonResolue = dtSecondes * 1000f <= 50f;
                    stables = nonResolue ? stables + 1 : 0;
                    if (stables < 30 && tempsDeMenu < 1.5f)
                        return EtatCourant;
                }
                EtatCourant = Etat.Mesure;
                // mesurees indexes the next free slot. It is reset to 0 only for the confirming
                // window.
                fenetre[mesurees++] = dtSecondes * 1000f;
                if (mesurees < fenetre.Length) return EtatCourant;
                System.Array.Sort(fenetre);
                int n = fenetre.Length;
                // With n = 90, the median is the average of sorted entries 44 and 45.
                MedianeMs = (n & 1) == 1 ? fenetre[n / 2] : 0.5f * (fenetre[n / 2 - 1] + fenetre[n / 2]);
                bool aReplier = MedianeMs > 25f;
                // A first over-budget window only arms confirmation and starts a second window. A
                // first window within budget goes straight to Tenu. Once confirmation is armed,
                // the next window decides either way.
                if (aReplier && !aConfirmer) { aConfirmer = true; mesurees = 0; return EtatCourant; }
                EtatCourant = aReplier ? Etat.Replie : Etat.Tenu;
                return EtatCourant;
            }
        }

        /// <summary>
        /// True on UI2's explicit low-quality names. When the project uses none of those names, only quality
        /// index 0 of at least three levels counts as low.
        /// </summary>
        public static bool EstUnNiveauBas(string[] noms, int niveau)
        {
            // A null array or an out-of-range level never counts as low.
            if (noms == null || niveau < 0 || niveau >= noms.Length) return false;
            bool sourceDeDroit = false;
            for (int i = 0; i < noms.Length; i++)
                if (PorteUnNomBas(noms[i])) { sourceDeDroit = true; break; }
            // If any level carries an explicit low name, only those names count. The index
            // fallback is then ignored.
            if (sourceDeDroit) return PorteUnNomBas(noms[niveau]);
            // Fallback: with 3 or more levels only index 0 is low. With 1 or 2 levels, nothing is
            // low.
            return noms.Length >= 3 && niveau == 0;
        }

        static bool PorteUnNomBas(string nom)
        {
            if (string.IsNullOrEmpty(nom)) return false;
            string[] bas = UI2Clair.NomsDeQualiteBasse;
            for (int i = 0; i < bas.Length; i++)
                if (string.Equals(nom.Trim(), bas[i], System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Le verrou du pano hors partie et sans repli de budget.
        /// </summary>
        public static bool Permis(bool plateformeMobile, bool niveauDeQualiteBas, bool mouvementReduit)
            => Permis(plateformeMobile, enPartie: false, repliDeBudget: false, niveauDeQualiteBas, mouvementReduit);

        /// <summary>
        /// Refusé sur mobile pendant une partie ou après un repli de budget, et quand les déplacements sont réduits.
        /// </summary>
        public static bool Permis(bool plateformeMobile, bool enPartie, bool repliDeBudget, bool niveauDeQualiteBas, bool mouvementReduit)
        {
            // The in-game and budget fold-back refusals apply on mobile only. Reduced motion
            // refuses everywhere.
            if (plateformeMobile && (enPartie || repliDeBudget)) return false;
            return !mouvementReduit;
        }

        /// <summary>Variante qui lit le niveau bas dans les noms de qualité du projet.</summary>
        public static bool Permis(bool plateformeMobile, string[] nomsDeQualite, int niveauDeQualite, bool mouvementReduit)
            => Permis(plateformeMobile, EstUnNiveauBas(nomsDeQualite, niveauDeQualite), mouvementReduit);

        /// <summary>Une plateforme mobile du RUNTIME. Les tests fabriquent l'entrée avec les booléens ci-dessus.</summary>
        public static bool PlateformeMobile() => UnityEngine.Device.Application.isMobilePlatform;

        /// <summary>Noms des niveaux de qualité, en cache tant que leur nombre ne change pas.</summary>
        static string[] NomsDeQualite()
        {
            // The cache is refreshed only when the level count changes.
            if (nomsDeQualite == null || nomsDeQualite.Length != QualitySettings.count)
                nomsDeQualite = QualitySettings.names;
            return nomsDeQualite;
        }

        /// <summary>Vrai sur mobile ou sur un niveau de qualité bas.</summary>
        public static bool QualiteBasseMaintenant()
        {
            return Application.isMobilePlatform
                || EstUnNiveauBas(NomsDeQualite(), QualitySettings.GetQualityLevel());
        }

        public static bool PermisMaintenant()
        {
            // The lens setting defaults to 1, so the panel stays allowed unless the setting is set
            // below 0.5.
            if (UI2Verre.Reglage(SuffixeDeReglage, 1f) < 0.5f) return false;
            bool mobile = PlateformeMobile();
            // In-game is checked only on mobile. It means the menu decor's door is not open now.
            bool enPartie = mobile && !UI2DecorDeMenu.PorteOuverteMaintenant();
            bool repli = mobile && Budget.Replie;
            bool permis = Permis(mobile, enPartie, repli,
                EstUnNiveauBas(NomsDeQualite(), QualitySettings.GetQualityLevel()), UI2Motion.DeplacementsReduits);
            // The budget sees only frames where the panel is permitted on mobile. In-game or
            // reduced-motion frames never feed the measurement. On the frame of the fold-back, the
            // panel is refused at once.
            if (permis && mobile && Budget.Observer(Time.unscaledDeltaTime) == UI2VerrePanneau.BudgetDImage.Etat.Replie)
            {
                Debug.Log("[BBBUI2] UI2_VERRE_PANNEAU_REPLI mediane_ms=" + Budget.MedianeMs.ToString("F1")
                    + " budget_ms=" + 25f.ToString("F1")
                    + " images=" + 90
                    + " consequence=remplissage-translucide-jusqu-a-la-fin-de-la-session");
                return false;
            }
            return permis;
        }

        public static void Accorder(bool actif)
        {
            DernierEtatPose = actif;
            // Shaders read 1 for allowed and 0 for refused.
            Shader.SetGlobalFloat(ActifGlobale, actif ? 1f : 0f);
        }
    }
}
