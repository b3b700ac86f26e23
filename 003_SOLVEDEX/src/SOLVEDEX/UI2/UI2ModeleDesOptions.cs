/*
 * Adapts the settings-model interface to the persisted options in UI2Reglages: each member passes
 * the row's key to the matching static helper, except the read-aloud text, which takes the whole
 * row from UI2LigneReglage, and the class keeps no state of its own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Modèle de réglage qui délègue chaque ligne aux options persistées de UI2Reglages.
    /// </summary>
    public sealed class UI2ModeleDesOptions : IUI2ModeleDeReglage
    {
        /// <summary>
        /// The only instance, since the constructor is private; callers share it instead of
        /// building their own.
        /// </summary>
        public static readonly UI2ModeleDesOptions Instance = new UI2ModeleDesOptions();

        private UI2ModeleDesOptions()
        {
        }

        public int Valeur(UI2Reglages.Ligne ligne)
        {
            return UI2Reglages.Valeur(ligne.cle);
        }

        public bool Poser(UI2Reglages.Ligne ligne, int valeur)
        {
            return UI2Reglages.Poser(ligne.cle, valeur);
        }

        public IList<string> OptionsDe(UI2Reglages.Ligne ligne)
        {
            return UI2Reglages.OptionsDe(ligne.cle);
        }

        public string LibelleDeLaValeur(UI2Reglages.Ligne ligne, int valeur)
        {
            return UI2Reglages.LibelleDeLaValeur(ligne.cle, valeur);
        }

        public string TexteDeLecture(UI2Reglages.Ligne ligne, int valeur, string langue)
        {
            return UI2LigneReglage.TexteDeLecture(ligne, valeur, langue);
        }
    }
}
