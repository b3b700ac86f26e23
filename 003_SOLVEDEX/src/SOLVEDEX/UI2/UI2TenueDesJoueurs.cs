using SOLVEDEX.Net.Skeleton;

namespace SOLVEDEX.UI2
{
    /// <summary>Tenue VISIBLE d'un joueur — source unique, partagée par le
    /// leaderboard et le classement par équipes.</summary>
    public static class UI2TenueDesJoueurs
    {
        /// <summary>Tenue du joueur local, lue sur son profil ; nue sans créature.</summary>
        public static UI2Tenue DuJoueurLocal(string creature)
        {
            if (!string.IsNullOrEmpty(creature))
                return UI2Tenue.De(creature);
            return UI2Tenue.Nue;
        }

        public static UI2Tenue DuSiege(int siege, bool local, string creature)
        {
            UI2Tenue tenue;
            TryDuSiege(siege, local, creature, out tenue);
            return tenue;
        }

        /// <summary>Tenue d'un siège de la partie en ligne. Faux, avec une tenue nue,
        /// quand le siège est hors bornes ou que son loadout n'est pas encore servi.</summary>
        public static bool TryDuSiege(int siege, bool local, string creature, out UI2Tenue tenue)
        {
            // The local player is always read from its own profile, whatever the seat number.
            if (local)
            {
                tenue = DuJoueurLocal(creature);
                return true;
            }
            tenue = UI2Tenue.Nue;
            // Seats are valid from 0 to 5; outside that, or while the loadout is unserved, the
            // outfit stays bare and the result is false.
            if (siege < 0 || siege >= 6) return false;

            MatchmadeSeatLoadoutV26 loadout = OnlineMatchmadeLoadouts.Get(siege);
            if (!loadout.Servi) return false;

            // The seat's served placements are laid over the outfit built from its loadout.
            tenue = OnlineSeatTenue.AvecLesPlacementsDuSiege(OnlineSeatTenue.TenueDe(loadout), siege);
            return true;
        }

        /// <summary>Créature affichée pour un siège, ou la créature de base à défaut.</summary>
        public static string CreatureDuSiege(int siege, string creatureDeBase)
        {
            string creature = creatureDeBase ?? string.Empty;
            if (siege < 0 || siege >= 6) return creature;

            MatchmadeSeatLoadoutV26 loadout = OnlineMatchmadeLoadouts.Get(siege);
            if (!loadout.Servi) return creature;

            string servie = UI2LoadoutsDAutrui.CreatureDe(OnlineSeatTenue.ApparenceDe(loadout), creature);
            return string.IsNullOrEmpty(servie) ? creature : servie;
        }

        /// <summary>Siège d'une ligne de résultat, ou -1 en match par équipes issu de
        /// la partie et pour une ligne hors bornes.</summary>
        public static int SiegeDeLaLigne(UI2Stubs.LigneDeMatch ligne)
        {
            // Team matches coming from the game have no seat mapping, so every row gets -1 and
            // shows a bare outfit.
            if (UI2Stubs.ModeVientDeLaPartie && UI2Stubs.MatchEnEquipes) return -1;
            if (ligne.rowID < 0 || ligne.rowID >= 6) return -1;
            return ligne.rowID;
        }

        public static UI2Tenue DUneLigneDeMatch(UI2Stubs.LigneDeMatch ligne)
        {
            int siege = SiegeDeLaLigne(ligne);
            bool local = siege >= 0 && siege == UI2Stubs.SiegeLocalDeLaPartie;
            return DuSiege(siege, local, ligne.creature);
        }

        public static UI2Tenue DUnMembre(UI2Stubs.MembreDEquipe membre)
        {
            // An unknown seat becomes -1, which DuSiege turns into a bare outfit unless it is
            // local.
            int siege = membre.siegeConnu ? membre.siege : -1;
            bool local = siege >= 0 && siege == UI2Stubs.SiegeLocalDeLaPartie;
            return DuSiege(siege, local, membre.creature);
        }
    }
}
