using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les apparences servies des autres joueurs, par compte : créature, tenue et personnage
    /// généré lus du roster du contexte ou d'un profil public. Une demande de profil à la fois
    /// par compte ; une réponse d'une session passée est oubliée.
    /// </summary>
    public static class UI2LoadoutsDAutrui
    {
        public const string Tag = "UI2_LOADOUTS_AUTRUI";

        private sealed class Fiche
        {
            public string nom = string.Empty;
            public UI2Loadout.Apparence apparence = new UI2Loadout.Apparence();
        }

        private static readonly Dictionary<string, Fiche> parCompte = new Dictionary<string, Fiche>(StringComparer.Ordinal);
        private static readonly HashSet<string> profilsEnVol = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> personnagesEnVol = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Une apparence a changé, est arrivée ou a été oubliée.</summary>
        public static event Action Change;

        /// <summary>Le nombre de comptes dont l'apparence est connue.</summary>
        public static int Comptees => parCompte.Count;

        /// <summary>Note l'apparence servie d'un compte (roster du contexte ou profil public).</summary>
        public static void Noter(string compte, string nom, UI2Loadout.Apparence apparence)
        {
            if (string.IsNullOrEmpty(compte) || apparence == null) return;
            parCompte[compte] = new Fiche { nom = nom ?? string.Empty, apparence = apparence };
            Prevenir();
        }

        /// <summary>L'apparence d'un compte ; une apparence non servie s'il est inconnu.</summary>
        public static UI2Loadout.Apparence De(string compte)
        {
            Fiche fiche = FicheDe(compte, null);
            return fiche != null ? fiche.apparence : new UI2Loadout.Apparence();
        }

        /// <summary>La tenue d'un compte, ou à défaut d'un joueur retrouvé par son nom ; nue sinon.</summary>
        public static UI2Tenue Tenue(string compte, string nom = null)
        {
            Fiche fiche = FicheDe(compte, nom);
            return fiche != null ? UI2Loadout.TenueDe(fiche.apparence) : UI2Tenue.Nue;
        }

        /// <summary>La créature de base du compte, jamais un personnage généré ; vide si inconnue.</summary>
        public static string CreatureDeBaseDuCompte(string compte)
        {
            Fiche fiche = FicheDe(compte, null);
            if (fiche == null || !fiche.apparence.servi) return string.Empty;
            return fiche.apparence.creatureId ?? string.Empty;
        }

        /// <summary>
        /// La créature à montrer pour un joueur : son personnage généré valide, sinon sa créature
        /// servie, sinon celle qu'il a dite.
        /// </summary>
        public static string Creature(string compte, string nom, string dite)
        {
            Fiche fiche = FicheDe(compte, nom);
            return CreatureDe(fiche != null ? fiche.apparence : null, (dite ?? string.Empty).Trim());
        }

        /// <summary>La créature d'une apparence servie ; le repli sinon.</summary>
        public static string CreatureDe(UI2Loadout.Apparence apparence, string repli)
        {
            if (apparence == null || !apparence.servi) return repli ?? string.Empty;
            if (apparence.personnage.Valide) return apparence.personnage.characterId;
            if (!string.IsNullOrEmpty(apparence.creatureId)) return apparence.creatureId;
            return repli ?? string.Empty;
        }

        /// <summary>La créature d'un compte assis, sinon la créature cherchée (le cast du salon).</summary>
        public static string CreatureDuSiege(string compte, string cherchee)
        {
            return CreatureDe(FicheDe(compte, null)?.apparence, cherchee);
        }

        /// <summary>Le personnage généré d'un joueur ; vide s'il n'en porte pas.</summary>
        public static UI2Loadout.PersonnageGenere Personnage(string compte, string nom)
        {
            Fiche fiche = FicheDe(compte, nom);
            return fiche != null && fiche.apparence.servi ? fiche.apparence.personnage : default(UI2Loadout.PersonnageGenere);
        }

        /// <summary>Le personnage généré connu sous cet identifiant, quel que soit son porteur.</summary>
        public static UI2Loadout.PersonnageGenere PersonnageParIdentifiant(string characterId)
        {
            if (string.IsNullOrEmpty(characterId)) return default(UI2Loadout.PersonnageGenere);
            foreach (Fiche fiche in parCompte.Values)
            {
                UI2Loadout.PersonnageGenere personnage = fiche.apparence.personnage;
                if (fiche.apparence.servi && personnage.Valide
                    && string.Equals(personnage.characterId, characterId, StringComparison.Ordinal))
                    return personnage;
            }
            return default(UI2Loadout.PersonnageGenere);
        }

        /// <summary>
        /// Ouvre la demande du profil d'un compte. Faux quand rien n'est à envoyer : compte vide,
        /// demande déjà en vol ou apparence déjà connue.
        /// </summary>
        public static bool DemanderLeProfil(string compte)
        {
            if (string.IsNullOrEmpty(compte) || profilsEnVol.Contains(compte) || parCompte.ContainsKey(compte)) return false;
            profilsEnVol.Add(compte);
            return true;
        }

        /// <summary>Ferme la demande du profil ; une réponse d'une autre session est oubliée.</summary>
        public static void TerminerLeProfil(string compte, bool reussi, int generation)
        {
            if (string.IsNullOrEmpty(compte)) return;
            profilsEnVol.Remove(compte);
            Clore(compte, reussi, generation);
        }

        /// <summary>
        /// Ouvre la demande du profil pour montrer un personnage généré. Faux si le personnage est
        /// déjà connu ou si la demande est déjà en vol.
        /// </summary>
        public static bool DemanderLeProfilPourLePersonnage(string compte, string characterId)
        {
            if (string.IsNullOrEmpty(compte) || string.IsNullOrEmpty(characterId)) return false;
            if (PersonnageParIdentifiant(characterId).Valide) return false;
            string cle = compte + "|" + characterId;
            if (personnagesEnVol.Contains(cle)) return false;
            personnagesEnVol.Add(cle);
            return true;
        }

        public static void TerminerLeProfilDePersonnage(string compte, string characterId, bool reussi, int generation)
        {
            if (string.IsNullOrEmpty(compte)) return;
            personnagesEnVol.Remove(compte + "|" + (characterId ?? string.Empty));
            Clore(compte, reussi, generation);
        }

        /// <summary>Oublie l'apparence d'un compte.</summary>
        public static void Oublier(string compte)
        {
            if (string.IsNullOrEmpty(compte)) return;
            if (parCompte.Remove(compte)) Prevenir();
        }

        /// <summary>Oublie toutes les apparences et les demandes en vol : le compte du joueur a changé.</summary>
        public static void OublierLeCompte()
        {
            bool avait = parCompte.Count > 0;
            parCompte.Clear();
            profilsEnVol.Clear();
            personnagesEnVol.Clear();
            if (avait) Prevenir();
        }

        private static void Clore(string compte, bool reussi, int generation)
        {
            if (generation != UI2Stubs.GenerationDeSession)
            {
                // La réponse appartient à une session passée : rien d'elle n'est gardé.
                Debug.Log("[BBBUI2] " + Tag + " compte=" + compte + " consequence=reponse-d-une-autre-session-oubliee");
                Oublier(compte);
                return;
            }
            if (reussi) Prevenir();
        }

        private static Fiche FicheDe(string compte, string nom)
        {
            Fiche fiche;
            if (!string.IsNullOrEmpty(compte) && parCompte.TryGetValue(compte, out fiche)) return fiche;
            if (string.IsNullOrEmpty(nom)) return null;
            foreach (Fiche candidate in parCompte.Values)
                if (string.Equals(candidate.nom, nom, StringComparison.Ordinal)) return candidate;
            return null;
        }

        private static void Prevenir()
        {
            Action change = Change;
            if (change == null) return;
            try { change(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
