using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static partial class UI2Strings
    {
        /// <summary>La ressource de la table embarquée, sous UI2/.</summary>
        public const string RessourceDesLibelles = "UI2/UI2Libelles";

        /// <summary>
        /// Table embarquée des libellés : terme → { anglais, français }, lue de la ressource
        /// texte UI2/UI2Libelles, une ligne par terme : terme, anglais, français, séparés par
        /// une tabulation. Un français absent reste vide et retombe sur l'anglais.
        /// </summary>
        static Dictionary<string, string[]> ImporterLibelles()
        {
            var table = new Dictionary<string, string[]>(StringComparer.Ordinal);
            var ressource = Resources.Load<TextAsset>(RessourceDesLibelles);
            if (ressource == null)
            {
                return table;
            }
            foreach (var ligne in ressource.text.Split('\n'))
            {
                var champs = ligne.TrimEnd('\r').Split('\t');
                if (champs.Length < 2 || !IsUi2Term(champs[0]))
                {
                    continue;
                }
                table[champs[0]] = new[] { champs[1], champs.Length > 2 ? champs[2] : string.Empty };
            }
            return table;
        }
    }
}
