using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // D23 — Les comptes assis au salon, siège par siège, avec le cast que le salon leur donne.
    //
    // Ce cache porte l'identité de chaque siège. Un compte membre du roster montre la créature
    // et la tenue de ses loadouts ; un compte inconnu montre le cast du salon.
    public static class UI2SiegesDuSalon
    {
        public const string Tag = "UI2_SIEGES_DU_SALON";

        /// <summary>
        /// Six seats; any index outside 0..5 is ignored on write and reads as empty.
        /// </summary>
        private static readonly string[] comptes = new string[6];
        private static readonly string[] casts = new string[6];
        private static int siegeLocal = -1;
        private static string signature = string.Empty;
        private static bool signaturePerimee;

        // D30 #8 — Noter le siège.
        public static void Noter(int siege, string compte, string cast, bool moi)
        {
            if (siege < 0 || siege >= comptes.Length) return;
            // Null and empty are treated alike, so a null never counts as a change.
            string a = compte ?? string.Empty, b = cast ?? string.Empty;
            if (!string.Equals(comptes[siege] ?? string.Empty, a, StringComparison.Ordinal)
             || !string.Equals(casts[siege] ?? string.Empty, b, StringComparison.Ordinal))
            {
                comptes[siege] = a;
                casts[siege] = b;
                signaturePerimee = true;
            }
            if (moi)
            {
                // Only one local seat exists; marking another as local moves it, and a non-local
                // write to the current local seat clears it.
                if (siegeLocal != siege) { siegeLocal = siege; signaturePerimee = true; }
            }
            else if (siegeLocal == siege) { siegeLocal = -1; signaturePerimee = true; }
        }

        // D30 #8 — Oublier tous les sièges.
        public static void Oublier()
        {
            // The log fires only when something had been recorded, so repeated calls stay quiet.
            bool sieges = signature.Length > 0 || signaturePerimee;
            Array.Clear(comptes, 0, comptes.Length);
            Array.Clear(casts, 0, casts.Length);
            siegeLocal = -1;
            signature = string.Empty;
            paquetsDuSejour.Clear();
            plafondDeSejourDit = false;
            signaturePerimee = false;
            if (sieges) Debug.Log("[BBBUI2] " + Tag + " etat=oublies");
        }

        // Le compte assis à l'endroit de `siege`, ou une chaîne vide s'il n'a pas encore été compté.
        public static string CompteDuSiege(int siege)
        {
            return siege >= 0 && siege < comptes.Length ? (comptes[siege] ?? string.Empty) : string.Empty;
        }

        // La signature du ROSTER seul : un rôle qui se pose ne reconstruit pas la troupe.
        public static string Signature
        {
            get
            {
                if (!signaturePerimee) return signature;
                signaturePerimee = false;
                var conducteur = new StringBuilder(96);
                for (int i = 0; i < comptes.Length; i++)
                {
                    string compte = comptes[i] ?? string.Empty, cast = casts[i] ?? string.Empty;
                    if (compte.Length != 0 || cast.Length != 0) conducteur.Append(i).Append(':').Append(compte).Append('/').Append(cast).Append('|');
                }
                signature = conducteur.ToString();
                return signature;
            }
        }

        public static bool DAutresSontAssis
        {
            get
            {
                // The local seat is excluded, so sitting alone gives false.
                for (int i = 0; i < comptes.Length; i++) if (i != siegeLocal && !string.IsNullOrEmpty(comptes[i])) return true;
                return false;
            }
        }

        // Vrai si un autre compte assis n'est pas encore membre du roster de l'écran.
        public static bool UnCompteDuFilEstInconnuDuRoster()
        {
            for (int i = 0; i < comptes.Length; i++)
                if (i != siegeLocal && !string.IsNullOrEmpty(comptes[i]) && !UI2RosterDeContexte.EstMembre(comptes[i])) return true;
            return false;
        }

        // La créature d'un compte du roster, sinon le cast du salon. Un personnage généré que
        // le plafond du séjour n'admet pas retombe sur le cast du salon.
        public static string CreatureDAutrui(string compte, string castDuSalon)
        {
            string cherchee = castDuSalon ?? string.Empty;
            if (string.IsNullOrEmpty(compte) || !UI2RosterDeContexte.EstMembre(compte)) return cherchee;
            string personnalise = UI2LoadoutsDAutrui.CreatureDuSiege(compte, cherchee);
            // A generated character refused by the stay cap falls back to the lounge cast instead.
            return UI2PersonnagesRuntime.EstUnPersonnageGenere(personnalise) && !AdmettreLePaquet(personnalise)
                ? cherchee
                : personnalise;
        }

        private static readonly HashSet<string> paquetsDuSejour = new HashSet<string>(StringComparer.Ordinal);
        private static bool plafondDeSejourDit;
        /// <summary>
        /// Counts distinct packages admitted this stay, cleared only by Oublier or ResetForTests.
        /// </summary>
        public const int PaquetsDeSejourMaxi = 12;

        public static int PaquetsDuSejour { get { return paquetsDuSejour.Count; } }

        // Un paquet de personnage n'est admis que dans la limite des paquets du séjour ; un
        // paquet déjà admis ou déjà prêt passe toujours. Au-delà, le compte garde la créature de base.
        public static bool AdmettreLePaquet(string characterId)
        {
            if (string.IsNullOrEmpty(characterId)) return false;
            // Already admitted or ready packages pass even once the cap is reached.
            if (paquetsDuSejour.Contains(characterId) || UI2PaquetsDePersonnage.EtatDe(characterId) == UI2PaquetsDePersonnage.Etat.Pret) return true;
            if (paquetsDuSejour.Count >= PaquetsDeSejourMaxi)
            {
                // UI2DE-131 : le plafond n'est pas un contrôle local silencieux — il se dit
                // une fois au journal.
                if (!plafondDeSejourDit)
                {
                    // The flag keeps the cap log to a single line per stay.
                    plafondDeSejourDit = true;
                    Debug.Log("[BBBUI2] " + Tag + " plafond_de_sejour=atteint paquets=" + paquetsDuSejour.Count + " consequence=creature-de-base-jusqu-au-lancement");
                }
                return false;
            }
            paquetsDuSejour.Add(characterId);
            return true;
        }

        // La tenue de loadout d'un compte du roster, sinon la tenue nue.
        public static UI2Tenue TenueDAutrui(string compte)
        {
            return !string.IsNullOrEmpty(compte) && UI2RosterDeContexte.EstMembre(compte) ? UI2Loadout.TenueDe(UI2LoadoutsDAutrui.De(compte)) : UI2Tenue.Nue;
        }

        // Remise à zéro entre deux tests, sans passer par le journal d'Oublier.
        public static void ResetForTests()
        {
            Array.Clear(comptes, 0, comptes.Length);
            Array.Clear(casts, 0, casts.Length);
            siegeLocal = -1;
            signature = string.Empty;
            paquetsDuSejour.Clear();
            plafondDeSejourDit = false;
            signaturePerimee = false;
        }
    }
}
