using System.Globalization;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Names the status codes that the transport's send calls return, for the logs.
    /// </summary>
    public static class PlayableOnlineBackpressurePolicy
    {
        public static string DescribeUtpStatus(int status)
        {
            string name;
            switch (status)
            {
                case -1:
                    name = "connexion-invalide";
                    break;
                case -2:
                    name = "connexion-inconnue";
                    break;
                case -3:
                    name = "connexion-fermee";
                    break;
                case -5:
                    name = "file-envoi-pleine";
                    break;
                default:
                    name = status >= 0 ? "ok" : "faute-de-transport";
                    break;
            }
            return name + "(" + status.ToString(CultureInfo.InvariantCulture) + ")";
        }
    }
}
