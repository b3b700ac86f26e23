using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La liste des membres du contexte de la salle, relue au besoin : première lecture, battement,
    /// changement des sièges occupés, compte inconnu ou rattrapage. Les relectures sont bornées par un
    /// plancher anti-flood qui s'allonge après des échecs, et les lectures hâtives par un budget par minute.
    /// </summary>
    public static class UI2RosterDeContexte
    {
        public const string Tag = "UI2_ROSTER_CONTEXTE";

        // Route de lecture de la liste des membres.
        public const string Route = "/contexts/roster";

        // Intervalle minimal entre deux lectures (plancher anti-flood).
        public const float IntervalleMini = 3f;

        private static readonly List<Membre> membres = new List<Membre>();
        private static bool servi;

        public enum RaisonDeRelecture
        {
            Aucune,
            JamaisLu,
            Battement,
            SiegesChanges,
            CompteInconnu,         // des sièges non résolus
            Rattrapage,            // d'autres joueurs sont assis, ou les sièges ont changé
        }

        public struct Membre
        {
            public string solvedexId;
            public string displayName;
            public string handle;
            public bool moi;
            public bool anonymise;
        }

        /// <summary>Vrai si l'identifiant figure parmi les membres lus.</summary>
        public static bool EstMembre(string solvedexId)
        {
            if (string.IsNullOrEmpty(solvedexId)) return false;
            for (var i = 0; i < membres.Count; i++)
                if (string.Equals(membres[i].solvedexId, solvedexId, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>Les membres lus à la dernière lecture.</summary>
        public static IList<Membre> Membres => membres;

        /// <summary>Vrai dès qu'une lecture a réussi, jusqu'à l'oubli.</summary>
        public static bool Servi => servi;

        /// <summary>
        /// La signature des occupations : chaque siège occupé (position, pseudo, créature),
        /// suivie de la signature des sièges du salon.
        /// </summary>
        public static string SignatureDesSieges()
        {
            var sb = new StringBuilder(64);
            // The real number of seats, so that empty placeholder seats are never counted.
            var n = UI2LobbySession.NombreDeSiegesReels; // le nombre réel de sièges
            for (var i = 0; i < n; i++)
            {
                var siege = UI2LobbySession.SiegeAt(i);
                if (!siege.occupe) continue;
                // Each occupied seat adds "i:pseudo/creature|", and "#" separates this from the
                // lobby signature, so any change in either part changes the string.
                sb.Append(i).Append(':').Append(siege.pseudo ?? string.Empty).Append('/')
                    .Append(siege.creature ?? string.Empty).Append('|');
            }
            sb.Append('#').Append(UI2SiegesDuSalon.Signature);
            return sb.ToString();
        }

        /// <summary>La signature des sièges observée à la dernière lecture (vide au premier passage).</summary>
        private static string signatureLue = string.Empty;

        /// <summary>Horodate de la dernière lecture ou du dernier échec.</summary>
        private static double derniereLecture = double.NegativeInfinity;

        /// <summary>Vrai quand le plancher courant est écoulé depuis la dernière lecture.</summary>
        public static bool PretARelire(double maintenant) { return maintenant - derniereLecture >= PlancherCourant; }

        /// <summary>Le plancher réellement en jeu : (1+échecs)×IntervalleMini, borné.</summary>
        public static float PlancherCourant
        {
            // With each failure the floor grows by 3 s (3, 6, 9, 12) and then stays at 15.
            get { return Mathf.Min(PlancherMaxiApresEchecs, IntervalleMini * (1 + echecsDeSuite)); }
        }

        /// <summary>Vrai si une relecture est due (battement ou changement des sièges).</summary>
        public static bool DoitRelire(double maintenant, string signature, bool battement)
        {
            return RaisonDeRelire(maintenant, signature, battement, false, false) != RaisonDeRelecture.Aucune;
        }

        /// <summary>Nombre maximal de relectures rapides pour un compte inconnu.</summary>
        public const int RelecturesRapidesMaxi = 4;

        /// <summary>Délai de rattrapage entre deux lectures, en secondes.</summary>
        public const double PeriodeDeRattrapage = 12d;

        /// <summary>Nombre maximal de lectures hâtives dans la fenêtre.</summary>
        public const int LecturesHativesParMinuteMaxi = 8;

        /// <summary>La fenêtre des lectures hâtives, en secondes.</summary>
        public const double FenetreDesLecturesHatives = 60d;

        /// <summary>Les horodates des dernières lectures hâtives (tampon circulaire).</summary>
        private static readonly double[] lecturesHatives = new double[LecturesHativesParMinuteMaxi];
        private static int curseurDesLecturesHatives;
        private static int lecturesHativesNotees;
        private static int relecturesRapides;

        /// <summary>Les raisons hâtives : sièges changés et compte inconnu.</summary>
        public static bool EstHative(RaisonDeRelecture raison)
        {
            return raison == RaisonDeRelecture.SiegesChanges || raison == RaisonDeRelecture.CompteInconnu;
        }

        /// <summary>Vrai quand le tampon est plein et que sa plus ancienne lecture est encore dans la fenêtre.</summary>
        public static bool BudgetHatifEpuise(double maintenant)
        {
            // Eight early reads within 60 s use up the budget; the slot at the cursor is the
            // oldest, since it is the next one to be overwritten.
            return lecturesHativesNotees >= lecturesHatives.Length
                && maintenant - lecturesHatives[curseurDesLecturesHatives] < FenetreDesLecturesHatives;
        }

        /// <summary>Note une lecture hâtive à l'instant donné.</summary>
        public static void NoterUneLectureHative(double maintenant)
        {
            lecturesHatives[curseurDesLecturesHatives] = maintenant;
            // The cursor wraps round, so a ninth reading replaces the oldest one.
            curseurDesLecturesHatives = (curseurDesLecturesHatives + 1) % lecturesHatives.Length;
            if (lecturesHativesNotees < lecturesHatives.Length) lecturesHativesNotees++;
        }

        /// <summary>Délai avant la relecture rapide de rang donné : 3, 3, 5 puis 8 s.</summary>
        public static double DelaiDeRelectureRapide(int rang)
        {
            return rang switch
            {
                0 => 3d,
                1 => 3d,
                2 => 5d,
                _ => 8d,
            };
        }

        /// <summary>La raison de relire maintenant, ou Aucune.</summary>
        public static RaisonDeRelecture RaisonDeRelire(double maintenant, string signature, bool battement, bool compteInconnu, bool autresAssis)
        {
            // The floor applies to every reason, including the first read and the heartbeat.
            if (!PretARelire(maintenant)) return RaisonDeRelecture.Aucune;
            // The first read and the heartbeat come before the budget check and never use up the
            // early-read budget.
            if (!servi) return RaisonDeRelecture.JamaisLu;
            if (battement) return RaisonDeRelecture.Battement;
            var budgetEpuise = BudgetHatifEpuise(maintenant);
            var changement = !string.Equals(signatureLue, signature ?? string.Empty, StringComparison.Ordinal);
            if (changement && !budgetEpuise) return RaisonDeRelecture.SiegesChanges;
            var ecart = maintenant - derniereLecture;
            // Unknown-count re-reads are limited to 4, with delays of 3, 3, 5 and 8 s measured
            // from the last read.
            if (!changement && !budgetEpuise && compteInconnu && relecturesRapides < RelecturesRapidesMaxi
                && ecart >= DelaiDeRelectureRapide(relecturesRapides))
                return RaisonDeRelecture.CompteInconnu;
            // Catch-up ignores the budget, so a seat change blocked by the budget still gets a
            // read after 12 s.
            if ((autresAssis || changement) && ecart >= PeriodeDeRattrapage)
                return RaisonDeRelecture.Rattrapage;
            return RaisonDeRelecture.Aucune;
        }

        /// <summary>Note une relecture rapide consommée.</summary>
        public static void NoterUneRelectureRapide()
        {
            relecturesRapides++;
        }

        /// <summary>Les relectures rapides consommées depuis le dernier changement des sièges.</summary>
        public static int RelecturesRapides => relecturesRapides;

        /// <summary>Les lectures hâtives encore dans la fenêtre à l'instant donné.</summary>
        public static int LecturesHativesDansLaFenetre(double maintenant)
        {
            var n = 0;
            // This scans only the filled slots; once the buffer has wrapped, it counts all eight.
            for (var i = 0; i < lecturesHativesNotees; i++)
                if (maintenant - lecturesHatives[i] < FenetreDesLecturesHatives) n++;
            return n;
        }

        /// <summary>Le plancher maximal après des échecs de suite, en secondes.</summary>
        public const float PlancherMaxiApresEchecs = 15f;

        /// <summary>Échecs depuis la dernière lecture réussie.</summary>
        private static int echecsDeSuite;

        public static void Poser(List<Membre> lus, double maintenant, string signature)
        {
            membres.Clear();
            if (lus != null) membres.AddRange(lus);
            servi = true;
            derniereLecture = maintenant;
            // Fast re-reads are reset only when the seats have changed, so repeated reads of an
            // unchanged room stay within the limit.
            if (!string.Equals(signatureLue, signature ?? string.Empty, StringComparison.Ordinal))
                relecturesRapides = 0;
            signatureLue = signature ?? string.Empty;
            echecsDeSuite = 0;
            Debug.Log("[BBBUI2] " + Tag + " membres=" + membres.Count + " apparences=" + UI2LoadoutsDAutrui.Comptees);
        }

        /// <summary>Note un échec de lecture : le plancher s'allonge jusqu'à la prochaine réussite.</summary>
        public static void NoterLEchec(double maintenant)
        {
            // A failure also counts as a read for the floor, which stops immediate retries.
            derniereLecture = maintenant;
            echecsDeSuite++;
        }

        /// <summary>Oublie les membres lus et leurs apparences.</summary>
        public static void Oublier()
        {
            // Appearances are forgotten before the list is cleared, because the identifiers come
            // from it.
            for (var i = 0; i < membres.Count; i++) UI2LoadoutsDAutrui.Oublier(membres[i].solvedexId);
            membres.Clear();
            servi = false;
            signatureLue = string.Empty;
            // Forgetting leaves the early-read buffer in place, so the per-minute budget still
            // applies after a reset.
            derniereLecture = double.NegativeInfinity;
            relecturesRapides = 0;
            echecsDeSuite = 0;
        }

        /// <summary>Remet tout l'état à zéro, lectures hâtives comprises.</summary>
        public static void ResetForTests()
        {
            membres.Clear();
            servi = false;
            signatureLue = string.Empty;
            derniereLecture = double.NegativeInfinity;
            relecturesRapides = 0;
            echecsDeSuite = 0;
            Array.Clear(lecturesHatives, 0, lecturesHatives.Length);
            curseurDesLecturesHatives = 0;
            lecturesHativesNotees = 0;
        }
    }
}
