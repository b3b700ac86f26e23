using System.Diagnostics;
using System.Globalization;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Chronologie d'un démarrage en ligne côté client, de la demande (hôte, rejoindre, matchmade)
    /// jusqu'au début de manche : chaque étape est journalisée avec le temps écoulé depuis le début
    /// et depuis l'étape précédente. Une étape hors chronologie ouverte n'est pas journalisée.
    /// </summary>
    public static class OnlineStartupTimeline
    {
        private static readonly Stopwatch clock = new Stopwatch();
        private static string route;
        private static long lastMarkMilliseconds;
        private static int steps;

        public static bool IsActive => route != null;

        public static void Begin(string startRoute)
        {
            route = string.IsNullOrEmpty(startRoute) ? "inconnue" : startRoute;
            clock.Restart();
            lastMarkMilliseconds = 0;
            steps = 0;
            UnityEngine.Debug.Log("[SOLVEDEXNet] ONLINE_STARTUP_TIMELINE_BEGIN route=" + route);
        }

        public static void Mark(string step, string detail)
        {
            if (route == null)
                return;
            long now = clock.ElapsedMilliseconds;
            steps++;
            UnityEngine.Debug.Log("[SOLVEDEXNet] ONLINE_STARTUP_TIMELINE route=" + route
                + " step=" + step
                + " detail=" + (string.IsNullOrEmpty(detail) ? "-" : detail)
                + " index=" + steps.ToString(CultureInfo.InvariantCulture)
                + " elapsedMs=" + now.ToString(CultureInfo.InvariantCulture)
                + " sinceLastMs=" + (now - lastMarkMilliseconds).ToString(CultureInfo.InvariantCulture));
            lastMarkMilliseconds = now;
        }

        public static void Cancel(string reason)
        {
            if (route == null)
                return;
            UnityEngine.Debug.Log("[SOLVEDEXNet] ONLINE_STARTUP_TIMELINE_CANCELLED route=" + route
                + " reason=" + (string.IsNullOrEmpty(reason) ? "-" : reason)
                + " steps=" + steps.ToString(CultureInfo.InvariantCulture)
                + " elapsedMs=" + clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
            route = null;
            clock.Reset();
        }
    }
}
