using System;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    public static partial class UI2Strings
    {
        /// <summary>
        /// Table embarquée des libellés : terme → { anglais, français }. La table livrée n'est pas
        /// dans les sources ; elle part vide, et chaque terme retombe sur le libellé de repli de
        /// son appelant.
        /// </summary>
        static Dictionary<string, string[]> ImporterLibelles()
        {
            return new Dictionary<string, string[]>(StringComparer.Ordinal);
        }
    }
}
