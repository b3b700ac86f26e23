using UnityEngine;

namespace CaldeVik.TouchControls
{
    /// <summary>Le pont Unity vers <see cref="HaptiqueNatif"/>.</summary>
    public sealed class RetourHaptique
    {
        /// <summary>Intervalle minimal entre deux impulsions, en secondes.</summary>
        public const float IntervalleMinimal = 0.06f;

        /// <summary>Impulsion retenue quand plusieurs événements surviennent la même
        /// frame : la nette l’emporte.</summary>
        public static Impulsion ImpulsionDe(EvenementsTactiles evenements)
        {
            // An empty flag set yields no pulse at all.
            if (evenements == EvenementsTactiles.Aucun) return Impulsion.Aucune;
            // If ChargePleine is present, combined with any other flag, the sharp pulse is chosen.
            // Every other non-empty combination gives the light pulse.
            return (evenements & EvenementsTactiles.ChargePleine) != 0 ? Impulsion.Nette : Impulsion.Legere;
        }

        /// <summary>Si une impulsion peut partir — réglage, plateforme, intervalle passé.</summary>
        public static bool DoitVibrer(EvenementsTactiles evenements, PlateformeHaptique plateforme,
                                      bool reglage, float maintenant, float derniere)
            => HaptiqueNatif.DoitJouer(ImpulsionDe(evenements), plateforme, reglage, maintenant, derniere);

        /// <summary>Joue les événements reçus ce tour. `evenements` est le
        /// drapeau accumulé de la frame — l’impulsion se choisit depuis lui.</summary>
        public void Jouer(EvenementsTactiles evenements, float maintenant)
        {
            // A frame with no events requests nothing.
            if (evenements == EvenementsTactiles.Aucun) return;
            HaptiqueNatif.Demander(ImpulsionDe(evenements));
        }
    }
}
