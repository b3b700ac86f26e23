using UnityEngine;

namespace CaldeVik.TouchControls
{
    /// <summary>Les faits de <see cref="SignauxTactiles"/> lus depuis le joueur local.</summary>
    public sealed class SignauxDuJoueurTactile
    {
        /// <summary>
        /// Seconds between lookups of the local player while it is still unknown.
        /// </summary>
        public const float IntervalleDeRecherche = 0.5f;

        private Player _joueur;
        private float _prochaineRecherche;

        /// <summary>Remplit `s` de ce que le jeu sait <b>maintenant</b>. Le joueur local
        /// est recherché au plus une fois par intervalle tant qu'il est inconnu.</summary>
        public void Lire(ref SignauxTactiles s, float maintenant)
        {
            // Lookups are throttled. A miss at t=2.0 means the next attempt comes at 2.5 at the
            // earliest. Once a player is found, no more lookups happen until Oublier.
            if (_joueur == null && maintenant >= _prochaineRecherche)
            {
                _prochaineRecherche = maintenant + IntervalleDeRecherche;
                _joueur = Chercher();
            }

            var j = _joueur;
            if (j == null)
            {
                // Only JoueurConnu is written here. The other fields keep whatever the caller's
                // struct already held.
                s.JoueurConnu = false;
                return;
            }

            s.JoueurConnu = true;

            s.Charge = j.aimPower;
            s.Vise = j.IsAiming;
            s.Disques = j.HasDiscs;
            s.Rappel = j.retrieveCharge;

            s.DashPret = j.canDash;

            // Normalised to 0..1. A timer of 0.25 gives 0.5, a timer of 0.5 or more gives 1, and a
            // negative timer gives 0.
            s.MeleeRestante = Mathf.Clamp01(j.lungeCooldownTimer / 0.5f);

            s.ChargeDebut = j.OnlineAimStartTime;
            s.ChargeDuree = j.aimDuration;
        }

        /// <summary>Oublie le joueur : la référence peut ne plus être valable.</summary>
        public void Oublier()
        {
            _joueur = null;
            // Resetting to zero makes the next Lire search at once instead of waiting out the
            // interval.
            _prochaineRecherche = 0f;
        }

        /// <summary>Le joueur humain piloté par le joystick Rewired du tactile.</summary>
        private static Player Chercher()
        {
            if (!Singleton<GameManager>.InstanceExists) return null;
            var joueurs = Singleton<GameManager>.Instance.players;
            if (joueurs == null) return null;

            for (int i = 0; i < joueurs.Count; i++)
            {
                var j = joueurs[i];
                if (j == null || j.playerType != PlayerType.Human) continue;
                var c = j.GetComponent<RewiredController>();
                // Returns the first human player whose RewiredController id matches
                // TargetPlayerId. Whether the controller is enabled is not checked here.
                if (c != null && c.rewiredID == TouchControlsBootstrap.TargetPlayerId) return j;
            }

            return null;
        }
    }
}
