using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;

namespace SOLVEDEX.UI2
{
    public static partial class UI2CreatureParDefaut
    {
        /// <summary>
        /// La créature par défaut d'un cast : la préférence servie quand le cast la porte, sinon la
        /// première entrée du cast ; vide pour un cast vide. La source dit d'où vient le choix.
        /// </summary>
        public static string Choisir(IList<string> cast, out OnlineCastDefaultSource source)
        {
            if (cast == null || cast.Count == 0)
            {
                source = OnlineCastDefaultSource.NoCatalog;
                return string.Empty;
            }
            int prefere = Position(cast, OnlineCastDefault.Preferred);
            if (prefere >= 0)
            {
                source = OnlineCastDefaultSource.Preferred;
                return cast[prefere];
            }
            source = OnlineCastDefaultSource.FirstInCatalog;
            for (int i = 0; i < cast.Count; i++)
                if (!string.IsNullOrEmpty(cast[i])) return cast[i];
            source = OnlineCastDefaultSource.NoCatalog;
            return string.Empty;
        }
    }
}
