using System;
using System.Text;
using System.IO;

namespace SOLVEDEX.Online
{
    // Fichier de configuration online : l'ABSENCE est un chemin nominal, seul un echec reel
    // de lecture locale est observable.
    public static class SolvedexOnlineConfigFileReader
    {
        public static SolvedexOnlineConfigReadResult Read(string path)
        {
            return Read(path, ReadAllTextUtf8);
        }

        public static SolvedexOnlineConfigReadResult Read(string path, Func<string, string> readAllText)
        {
            if (string.IsNullOrEmpty(path) || readAllText == null)
            {
                return SolvedexOnlineConfigReadResult.Failed("ConfigPathOrReaderMissing");
            }

            // Une source de type URL n'est pas lisible comme fichier : elle est
            // traitee comme absente.
            if (path.IndexOf("://", StringComparison.Ordinal) >= 0)
            {
                return SolvedexOnlineConfigReadResult.Absent();
            }

            try
            {
                return SolvedexOnlineConfigReadResult.Present(readAllText(path));
            }
            catch (FileNotFoundException)
            {
                // Seule l'absence du fichier donne le repli nominal.
                return SolvedexOnlineConfigReadResult.Absent();
            }
            catch (Exception failure)
            {
                return SolvedexOnlineConfigReadResult.Failed(failure.GetType().Name);
            }
        }

        private static string ReadAllTextUtf8(string path)
        {
            return File.ReadAllText(path, Encoding.UTF8);
        }
    }
}
