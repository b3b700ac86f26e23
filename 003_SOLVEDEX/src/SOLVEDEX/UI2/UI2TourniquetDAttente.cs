using UnityEngine;

namespace SOLVEDEX.UI2
{
    // L'unique cercle des chargements, sur chaque écran.
    // Seul l'angle est piloté ici: le reste vit dans le prefab.
    // L'angle suit le temps de l'écran, ou celui du banc quand il pilote.
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class UI2TourniquetDAttente : MonoBehaviour, UI2Mouvement.ISource
    {
        // Le cercle ne tourne pas quand le mouvement est désactivé.
        public static bool Tourne =>
            UI2Motion.RegimeClair != UI2Motion.Regime.Desactive;

        public string Nom => "TourniquetDAttente";
        public UI2Mouvement.Famille Famille => UI2Mouvement.Famille.Attente;
        public bool Vivante => isActiveAndEnabled && Tourne;

        // Angle de l'attente à un instant donné, un tour par seconde,
        // pour qui calcule sans Transform.
        public static float AngleA(float temps)
        {
            // With a period of one second, 2.25 s gives position 0.25, which is an angle of -90
            // degrees, so the spinner turns clockwise.
            float position = Mathf.Repeat(temps / 1f, 1f);
            return -360f * position;
        }

        private void OnEnable() => UI2Mouvement.Inscrire(this);
        private void OnDisable() => UI2Mouvement.Retirer(this);

        // Sans banc, le cercle suit son propre temps; avec le banc,
        // c'est Avancer qui le pose.
        private void Update()
        {
            // In edit mode, and while the bench drives time, the angle is left to Avancer, so two
            // clocks never fight.
            if (!Application.isPlaying || UI2Mouvement.PiloteParLeBanc) return;
            Poser(Time.unscaledTime);
        }

        /// <summary>
        /// The step is ignored; the angle comes from the absolute bench time, so the result is
        /// deterministic.
        /// </summary>
        public void Avancer(float pas) => Poser(UI2Mouvement.TempsDuBanc);
        public void Suspendre(bool suspendue) { }

        private void Poser(float temps)
        {
            // With reduced motion, the last angle stays frozen.
            if (!Tourne) return;
            transform.localEulerAngles = new Vector3(0f, 0f, AngleA(temps));
        }
    }
}
