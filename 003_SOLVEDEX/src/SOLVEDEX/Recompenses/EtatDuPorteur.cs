namespace SOLVEDEX.Recompenses
{
    /// <summary>
    /// L'état du porteur d'un effet cosmétique.
    /// </summary>
    public struct EtatDuPorteur {
        public bool aUnCorps,
                    cache,
                    deguise,
                    visible,
                    mort;

        /// <summary>
        /// Faut-il taire ses effets : sans corps, caché, déguisé, invisible ou
        /// mort.
        /// </summary>
        public bool DoitSeTaire {
            get
            {
                // Any one of these states silences the effects; visible and aUnCorps both default
                // to false, so a default state is silenced.
                return !aUnCorps || cache || deguise || !visible || mort;
            }
        }
    }
}
