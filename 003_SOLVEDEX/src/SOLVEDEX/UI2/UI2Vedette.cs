using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>La vedette : une carte d'offre qui ne montre pas sa désignation.</summary>
    public sealed class UI2Vedette : UI2CarteDOffre
    {
        /// <summary>
        /// Always false, so this card type never shows its label.
        /// </summary>
        protected override bool MontreSaDesignation
        {
            get { return false; }
        }
    }
}
