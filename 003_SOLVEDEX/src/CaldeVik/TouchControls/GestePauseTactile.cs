using UnityEngine;

namespace CaldeVik.TouchControls
{
    /// <summary>
    /// Les deux gestes du bouton « pause » tactile, départagés par la DUREE de l'appui.
    ///
    ///   • Appui court → relâcher → <see cref="Pause" />.
    ///   • Maintien assez long → <see cref="Scores" /> APPARAÎT dès que le seuil passe,
    ///     reste visible tant qu'il tient, et disparaît au relâchement.
    ///
    /// Le seuil est de 350 ms.
    /// </summary>
    public sealed class GestePauseTactile
    {
        public const float SeuilScoresSecondes = 0.35f;

        bool _tenuAvant;
        float _debut;
        bool _maintien;

        /// <summary>Vrai le temps d'<b>une image</b> : un appui court vient d'être relâché.</summary>
        public bool Pause { get; private set; }

        /// <summary>Vrai tant que le doigt tient et que le maintien a été atteint.</summary>
        public bool Scores { get; private set; }

        /// <param name="scoresPossibles">
        /// Faux quand aucune feuille de scores n'est affichable :
        /// on retombe alors sur un simple appui.
        /// </param>
        public void Avancer(bool tenu, float maintenant, bool scoresPossibles)
        {
            // Pause is a one-frame pulse, so it is cleared first on every call and only set again
            // on the release frame.
            Pause = false;

            // A new press restarts the timer and forgets any earlier hold, even when Annuler cut
            // the last press short.
            if (tenu && !_tenuAvant)
            {
                _debut = maintenant;
                _maintien = false;
            }

            // Once the hold threshold passes, the press stays a hold until release. If scores are
            // not possible, the press never becomes a hold and its release counts as a pause.
            if (tenu && !_maintien && scoresPossibles && maintenant - _debut >= SeuilScoresSecondes)
            {
                _maintien = true;
            }

            // Releasing after a hold only hides the scores and never pauses. Example: pressed at
            // 1.00 and released at 1.20 gives a pause; released at 1.40 it does not.
            if (!tenu && _tenuAvant && !_maintien)
            {
                Pause = true;
            }

            if (!tenu)
            {
                _maintien = false;
            }

            Scores = tenu && _maintien;
            _tenuAvant = tenu;
        }

        public void Annuler()
        {
            _tenuAvant = false;
            _maintien = false;
            Pause = false;
            Scores = false;
        }
    }
}
