/*
 * Gates a single refresh request and decides when it may be retried after failures. Prendre and
 * Rendre bracket one attempt in flight. After a failure the caller classifies it with Classer and
 * passes it to NoterUnePanne, which counts consecutive failures and sets the earliest retry time,
 * a replay floor and an automatic relaunch time; a success or a definitive refusal clears all of
 * them. Failures that may have reached the server wait out a window measured from the send time,
 * and other failures use jittered exponential backoff from Delai. The grace read by
 * LireLaGraceAnnoncee and stored through NoterLaGraceDuServeur decides whether the replay floor
 * applies.
 */
using System;

namespace SOLVEDEX.UI2
{
    public sealed class UI2PorteDuRafraichissement
    {
        public const double LatenceMaxiDuServeurSecondes = 30.0;

        public const double AcheminementMaxiSecondes = 10.0;

        /// <summary>
        /// With these values processing may end 40 s after sending; the last retry limit is 60 s
        /// and the required grace is 100 s.
        /// </summary>
        public const double FinPossibleDuTraitementSecondes = LatenceMaxiDuServeurSecondes
            + AcheminementMaxiSecondes;

        public const double FenetreDeRejeuSecondes = 20.0;

        public const double DerniereRetentativeSecondes = FinPossibleDuTraitementSecondes + 20.0;

        public const double GraceRequiseSecondes = FinPossibleDuTraitementSecondes + DerniereRetentativeSecondes;

        public const string CleDeLaGrace = "refresh_replay_grace_seconds";

        /// <summary>
        /// Initial value. PlancherDeRejeuActif treats it like a positive grace, so the floor
        /// applies until a grace is noted, and only an explicit 0 turns it off.
        /// </summary>
        public const int GraceNonLue = -1;

        /// <summary>
        /// Negative infinity means "not set": every comparison against a real clock treats it as
        /// already passed.
        /// </summary>
        private double permisA = double.NegativeInfinity;

        private double plancherDeRejeuA = double.NegativeInfinity;

        private double relanceA = double.NegativeInfinity;

        private double finDeLaFenetreDuServeurA = double.NegativeInfinity;

        private int graceDuServeurSecondes = GraceNonLue;

        public int GraceDuServeurSecondes
        {
            get { return graceDuServeurSecondes; }
        }

        public bool PlancherDeRejeuActif
        {
            get { return graceDuServeurSecondes != 0; }
        }

        public void NoterLaGraceDuServeur(int secondes)
        {
            // Negatives clamp to 0, so once a grace has been noted the unread state cannot come
            // back.
            graceDuServeurSecondes = Math.Max(0, secondes);
        }

        public double RelanceA
        {
            get { return relanceA; }
        }

        public double FinDeLaFenetreDuServeurA
        {
            get { return finDeLaFenetreDuServeurA; }
        }

        public bool RelanceDue(double maintenant)
        {
            // A relaunch fires only between attempts, after at least one failure, and once a
            // scheduled time has been reached.
            return !enVol
                && pannesConsecutives > 0
                && !double.IsNegativeInfinity(relanceA)
                && maintenant >= relanceA;
        }

        public void AnnulerLaRelance()
        {
            relanceA = double.NegativeInfinity;
        }

        public const int DelaiDuRefreshSecondes = 40;

        public const double AttenteMaxiDeLaPorteSecondes = 50.0;

        public const double PlancherReponseRecueSecondes = 1.0;

        public const double ReculInitialSecondes = 2.0;

        public const double ReculMaxiSecondes = 60.0;

        public const double PlancherSansConnexionSecondes = 0.5;

        public const double ReculInitialSansConnexionSecondes = 1.0;

        public const double ReculMaxiSansConnexionSecondes = 8.0;

        public const double PlafondRetryAfterSecondes = 300.0;

        private bool enVol;

        private bool dernierVerdict;

        private int pannesConsecutives;

        public bool EnVol
        {
            get { return enVol; }
        }

        public bool DernierVerdict
        {
            get { return dernierVerdict; }
        }

        public bool ARafraichir
        {
            get { return pannesConsecutives > 0; }
        }

        public int PannesConsecutives
        {
            get { return pannesConsecutives; }
        }

        public double PermisA
        {
            get { return permisA; }
        }

        public double PlancherDeRejeuA
        {
            get { return plancherDeRejeuA; }
        }

        public bool Prendre()
        {
            if (enVol)
            {
                return false;
            }

            enVol = true;
            dernierVerdict = false;
            // Clearing the relaunch means none fires again until a later failure schedules one.
            relanceA = double.NegativeInfinity;
            return true;
        }

        /// <summary>
        /// Only records the verdict and frees the gate; the backoff state changes only through the
        /// Noter methods.
        /// </summary>
        public void Rendre(bool verdict)
        {
            dernierVerdict = verdict;
            enVol = false;
        }

        public bool EnRecul(double maintenant)
        {
            return maintenant < permisA;
        }
        public bool EnAttenteDuServeur(double maintenant)
        {
            return maintenant < plancherDeRejeuA;
        }

        public void NoterUnSucces()
        {
            OublierLeRecul();
        }

        public void NoterUnRefusDefinitif()
        {
            OublierLeRecul();
        }

        public double NoterUnePanne(
            double maintenant,
            int retryAfterSecondes,
            double alea01,
            NatureDeLaPanne nature,
            double envoiA)
        {
            // The cap keeps the counter from overflowing into negative values.
            if (pannesConsecutives < int.MaxValue)
            {
                pannesConsecutives++;
            }

            if (nature == NatureDeLaPanne.IncertaineApresEnvoi && PlancherDeRejeuActif)
            {
                // A NaN, infinite or future send time falls back to now, so the window never
                // starts after the current moment.
                var depart = double.IsNaN(envoiA) || double.IsInfinity(envoiA) || envoiA > maintenant
                    ? maintenant
                    : envoiA;

                permisA = FenetreIncertaine(depart, maintenant, retryAfterSecondes, alea01);
                // Math.Max keeps the latest floor when several uncertain failures follow one
                // another.
                plancherDeRejeuA = Math.Max(plancherDeRejeuA, depart + FinPossibleDuTraitementSecondes);
                relanceA = permisA;
                // Example: sent at 100 with the grace still unread, the window ends at 200; with a
                // noted grace of 90 it ends at 190.
                finDeLaFenetreDuServeurA = depart + (graceDuServeurSecondes > 0
                    ? graceDuServeurSecondes
                    : GraceRequiseSecondes);
                return permisA - maintenant;
            }

            // An uncertain failure with the floor off is backed off as if a response had been
            // received.
            var natureARetenir = nature == NatureDeLaPanne.IncertaineApresEnvoi
                ? NatureDeLaPanne.ReponseRecue
                : nature;
            var delai = Delai(pannesConsecutives, retryAfterSecondes, alea01, natureARetenir);
            // The retry never comes before a replay floor left by an earlier uncertain failure.
            permisA = Math.Max(maintenant + delai, plancherDeRejeuA);
            // Set only for connection failures that land inside a server window opened by an
            // earlier uncertain failure. Without such a window finDeLaFenetreDuServeurA is
            // negative infinity, the comparison fails and no relaunch is scheduled.
            relanceA = nature == NatureDeLaPanne.ConnexionJamaisEtablie
                && PlancherDeRejeuActif
                && permisA < finDeLaFenetreDuServeurA
                    ? permisA
                    : double.NegativeInfinity;
            return permisA - maintenant;
        }

        /// <summary>
        /// Example: sent at 100, now 105, jitter 0.5 gives 100 + 40 + 10 = 150. A Retry-After of
        /// 120 is limited to the server limit of 160, so the result is 160. Without Retry-After the
        /// result lies between 140 and 160.
        /// </summary>
        public static double FenetreIncertaine(
            double envoiA,
            double maintenant,
            int retryAfterSecondes,
            double alea01)
        {
            var hasard = double.IsNaN(alea01) ? 0.0 : Math.Max(0.0, Math.Min(1.0, alea01));
            var premierePermission = envoiA + FinPossibleDuTraitementSecondes;
            var limiteDuServeur = envoiA + DerniereRetentativeSecondes;
            var permis = premierePermission + FenetreDeRejeuSecondes * hasard;

            var consigne = Math.Max(
                0.0,
                Math.Min((double)retryAfterSecondes, PlafondRetryAfterSecondes));
            if (consigne > 0.0)
            {
                permis = Math.Max(permis, Math.Min(maintenant + consigne, limiteDuServeur));
            }

            // The result is never earlier than now.
            return Math.Max(permis, maintenant);
        }

        /// <summary>
        /// Clears the counter, floor, relaunch and server window but keeps the noted grace and the
        /// in-flight flag.
        /// </summary>
        public void OublierLeRecul()
        {
            pannesConsecutives = 0;
            permisA = double.NegativeInfinity;
            plancherDeRejeuA = double.NegativeInfinity;
            relanceA = double.NegativeInfinity;
            finDeLaFenetreDuServeurA = double.NegativeInfinity;
        }

        /// <summary>
        /// Example for ReponseRecue with 3 failures: 2 steps give 2 × 4 = 8 (cap 60), and jitter
        /// 0.25 gives 1 + 2 = 3. A Retry-After of 5 raises that to 5. For ConnexionJamaisEtablie
        /// with 5 failures the cap of 8 applies, so jitter 1 gives 0.5 + 8 = 8.5.
        /// </summary>
        public static double Delai(
            int pannes,
            int retryAfterSecondes,
            double alea01,
            NatureDeLaPanne nature)
        {
            double plancher;
            double depart;
            double plafond;
            if (nature == NatureDeLaPanne.ConnexionJamaisEtablie)
            {
                plancher = PlancherSansConnexionSecondes;
                depart = ReculInitialSansConnexionSecondes;
                plafond = ReculMaxiSansConnexionSecondes;
            }
            else
            {
                plancher = PlancherReponseRecueSecondes;
                depart = ReculInitialSecondes;
                plafond = ReculMaxiSecondes;
            }

            // A zero or negative failure count acts like the first failure. The exponent stops at
            // 16, which keeps Pow bounded before the cap applies.
            var marches = Math.Max(1, pannes) - 1;
            var plafonne = Math.Min(depart * Math.Pow(2.0, Math.Min(marches, 16)), plafond);
            // NaN jitter counts as 0, and other values are clamped into [0, 1].
            var hasard = double.IsNaN(alea01) ? 0.0 : Math.Max(0.0, Math.Min(1.0, alea01));
            var plage = plancher + plafonne * hasard;
            // Retry-After is clamped to 0 through 300 and acts only as a minimum.
            var consigne = Math.Max(
                0.0,
                Math.Min((double)retryAfterSecondes, PlafondRetryAfterSecondes));
            return Math.Max(plage, consigne);
        }

        public enum NatureDeLaPanne
        {
            ReponseRecue = 0,

            ConnexionJamaisEtablie = 1,

            IncertaineApresEnvoi = 2,
        }

        /// <summary>
        /// Transport errors and non-positive statuses are split by error text: a known pre-send
        /// message means the connection never formed, and anything else may have reached the
        /// server. 502 and 504 also count as uncertain. Every other status, other 5xx included,
        /// counts as a received response.
        /// </summary>
        public static NatureDeLaPanne Classer(long statut, bool erreurDeTransport, string erreur)
        {
            if (erreurDeTransport || statut <= 0)
            {
                return ConnexionJamaisEtablie(erreur)
                    ? NatureDeLaPanne.ConnexionJamaisEtablie
                    : NatureDeLaPanne.IncertaineApresEnvoi;
            }

            if (statut == 502 || statut == 504)
            {
                return NatureDeLaPanne.IncertaineApresEnvoi;
            }

            return NatureDeLaPanne.ReponseRecue;
        }

        private static readonly string[] ErreursAvantEnvoi = new[]
        {
            "Cannot resolve destination host",
            "Cannot resolve proxy",
            "Cannot connect to destination host",
            "Unable to complete SSL connection",
            "Destination host does not support SSL",
            "Destination host has an erroneous SSL certificate",
            "SSL CA certificate error",
            "No Internet Connection",
            "Malformed URL",
            "Unsupported Protocol",
        };

        /// <summary>
        /// Case-insensitive substring match, so the messages may sit inside longer error text. Null
        /// or empty text returns false, which Classer turns into uncertain.
        /// </summary>
        public static bool ConnexionJamaisEtablie(string erreur)
        {
            if (string.IsNullOrEmpty(erreur))
            {
                return false;
            }

            for (var i = 0; i < ErreursAvantEnvoi.Length; i++)
            {
                if (erreur.IndexOf(ErreursAvantEnvoi[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans the raw body for the quoted key: {"refresh_replay_grace_seconds": 90} yields 90. A
        /// missing key or colon, a sign, a quoted value, a fraction or more than nine digits yields
        /// 0, and noting 0 as the grace turns the replay floor off.
        /// </summary>
        public static int LireLaGraceAnnoncee(string corps)
        {
            if (string.IsNullOrEmpty(corps))
            {
                return 0;
            }

            var cle = corps.IndexOf("\"" + CleDeLaGrace + "\"", StringComparison.Ordinal);
            if (cle < 0)
            {
                return 0;
            }

            // Skips past the key and its two quotes.
            var i = cle + CleDeLaGrace.Length + 2;
            for (; i < corps.Length && char.IsWhiteSpace(corps[i]); i++)
            {
            }

            if (i >= corps.Length || corps[i] != ':')
            {
                return 0;
            }

            i++;
            for (; i < corps.Length && char.IsWhiteSpace(corps[i]); i++)
            {
            }

            long valeur = 0;
            var chiffres = 0;
            // At most nine digits keeps the value within int range.
            while (i < corps.Length && corps[i] >= '0' && corps[i] <= '9' && chiffres < 9)
            {
                valeur = valeur * 10 + (corps[i] - '0');
                chiffres++;
                i++;
            }

            var fin = i >= corps.Length
                || corps[i] == ',' || corps[i] == '}' || char.IsWhiteSpace(corps[i]);
            return chiffres > 0 && fin ? (int)valeur : 0;
        }
    }
}
