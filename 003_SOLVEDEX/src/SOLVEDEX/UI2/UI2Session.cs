using System;
using System.IO;
using System.Collections.Generic;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // L'état de session que les écrans de UI2 partagent : le mode de jeu
    // sélectionné, sa famille (classée ou occasionnelle), le suivi d'une
    // escouade avec le choix explicite d'avant, et la mémoire du mode par
    // compte dans un fichier JSON.
    public static class UI2Session
    {
        public const string ModeChangedTag = "UI2_SESSION_MODE";

        private static string modeSelectionne;
        private static bool familleClassee;
        private static bool suitLEscouade;
        private static string choixExplicite;
        private static bool choixExpliciteClasse;

        public static string ModeSelectionne
        {
            get
            {
                if (modeSelectionne == null)
                {
                    // Null means not yet read. Once read, a missing default is stored as an empty
                    // string so the stub is not queried again.
                    modeSelectionne = UI2Stubs.ModeSelectionne ?? string.Empty;
                }
                return modeSelectionne;
            }
        }

        public static bool AUneFile
        {
            get { return !string.IsNullOrEmpty(ModeSelectionne); }
        }

        // Pose la session sur un geste joueur (file occasionnelle).
        public static bool ChoisirMode(string cleDeMode)
        {
            return Choisir(cleDeMode, false);
        }

        // Famille classée : seules les files acceptées par
        // `UI2ModesScreen.EstFileCasual` sont retenues.
        public static bool ChoisirModeClasse(string cleDeMode)
        {
            string f = string.IsNullOrEmpty(cleDeMode) ? "ffa" : cleDeMode;
            // A ranked request with no key falls back to "ffa", while the casual path keeps an
            // empty key, which clears the queue.
            if (!UI2ModesScreen.EstFileCasual(f)) return false;
            return Choisir(f, true);
        }

        private static bool Choisir(string cleDeMode, bool classee)
        {
            // Une recherche en cours possède le mode d'intention : un
            // clic ne doit pas le réécrire.
            if (UI2Matchmaking.IntentionActive) return false;
            string f = cleDeMode ?? string.Empty;
            // Comparison ignores case, so "FFA" and "ffa" count as the same choice.
            bool memeChoix = string.Equals(ModeSelectionne, f, StringComparison.OrdinalIgnoreCase);
            // Same mode and same family means nothing changes. The click still counts as a player
            // gesture: if a squad was being followed, following stops and the mode is saved for
            // the account.
            if (memeChoix && familleClassee == classee)
            {
                // Un geste joueur reste un geste quand il ne change plus
                // rien : le même choix fait sortir de l'escouade.
                if (suitLEscouade)
                {
                    suitLEscouade = false;
                    choixExplicite = null;
                    MemoriserLeMode(f);
                }
                return false;
            }
            modeSelectionne = f;
            familleClassee = classee;
            suitLEscouade = false;
            Debug.Log("[BBBUI2] " + ModeChangedTag + " file=" + (f.Length == 0 ? "(aucune)" : f)
                      + " famille=" + (classee ? "classee" : "occasionnelle") + " source=geste-joueur");
            // When only the family changed, the mode is not saved again. The file stores the mode
            // key and not the family, so its entry would be identical.
            if (!memeChoix)
            {
                MemoriserLeMode(f);
            }
            return true;
        }

        // Pose le mode annoncé par l'escouade, en capturant à l'entrée le
        // choix explicite d'avant. Retourne vrai si le mode ou la famille
        // a changé.
        public static bool SuivreLEscouade(string cleDeMode, bool classee)
        {
            if (UI2Matchmaking.IntentionActive || string.IsNullOrEmpty(cleDeMode))
            { return false; }
            // The earlier choice is captured only on the first squad call. Later squad changes
            // keep the choice made before the squad, not the previous squad mode.
            if (!suitLEscouade)
            {
                choixExplicite = ModeSelectionne;
                choixExpliciteClasse = familleClassee;
            }
            // The state below is set even when nothing changed, so a first call with the current
            // mode still turns following on.
            bool changement = !string.Equals(ModeSelectionne, cleDeMode, StringComparison.OrdinalIgnoreCase)
                              || familleClassee != classee;
            modeSelectionne = cleDeMode;
            familleClassee = classee;
            suitLEscouade = true;
            if (changement)
            {
                Debug.Log("[BBBUI2] " + ModeChangedTag + " file=" + cleDeMode
                          + " famille=" + (classee ? "classee" : "occasionnelle")
                          + " source=escouade choix=" + (string.IsNullOrEmpty(choixExplicite) ? "(aucun)" : choixExplicite));
            }
            return changement;
        }

        // Rend le choix d'avant l'escouade et ferme le suivi. Retourne vrai
        // si les écrans doivent être re-rendus.
        public static bool RevenirAuChoixExplicite()
        {
            if (!suitLEscouade || UI2Matchmaking.IntentionActive) return false;
            // A missing earlier choice comes back as no queue, not as the default read from
            // UI2Stubs.
            string reprise = choixExplicite ?? string.Empty;
            bool a_rendre = !string.Equals(ModeSelectionne, reprise, StringComparison.OrdinalIgnoreCase)
                            || familleClassee != choixExpliciteClasse;
            modeSelectionne = reprise;
            familleClassee = choixExpliciteClasse;
            suitLEscouade = false;
            choixExplicite = null;
            if (a_rendre)
            {
                Debug.Log("[BBBUI2] " + ModeChangedTag + " file=" + (reprise.Length == 0 ? "(aucune)" : reprise)
                          + " famille=" + (familleClassee ? "classee" : "occasionnelle") + " source=retour-au-choix");
            }
            return a_rendre;
        }

        // ---- Le mode d'un compte, restauré ----

        public const string NomDuFichierDuMode = "mode-de-jeu.json";
        public const string ModeRepriseTag = "UI2_SESSION_MODE_REPRIS";

        // Posé par les bancs de test qui simulent plusieurs comptes : le
        // fichier du mode est alors lu et écrit sous cette racine.
        public static string RacinePourLesBancs;
        // Le compte dont le mode est mémorisé ; absent jusqu'à la première
        // reprise.
        private static string compteDuMode;

        public static bool FamilleClassee
        {
            get { return familleClassee; }
        }

        public static bool SuitLEscouade
        {
            get { return suitLEscouade; }
        }
        // Le choix pris avant l'escouade ; hors escouade la session EST le
        // choix du joueur.
        public static string ModeDuChoixExplicite
        {
            // While following a squad with no earlier choice, this returns an empty string instead
            // of null.
            get { return suitLEscouade ? choixExplicite ?? string.Empty : ModeSelectionne; }
        }
        public static bool FamilleDuChoixExplicite
        {
            get { return suitLEscouade ? choixExpliciteClasse : familleClassee; }
        }

        #region « « mode-de-jeu.json » » — « lire le mode de JEU d'UN compte dans le bac de l'utilisateur courant »
        private static string CheminDuMode()
        {
            string racine = RacinePourLesBancs;
            if (string.IsNullOrEmpty(racine))
            {
                // Hors exécution seul le banc fait foi.
                if (!Application.isPlaying) { return null; }
                // If the data root throws, the mode is kept only in session memory and no file is
                // used.
                try { racine = SolvedexRacineDeDonnees.Racine; }
                catch (Exception) { return null; } // sans racine de données, pas de fichier
            }
            return string.IsNullOrEmpty(racine) ? null : Path.Combine(racine, NomDuFichierDuMode);
        }
        #endregion

        private static Dictionary<string, string> LireLesModes()
        {
            Dictionary<string, string> modes =
                new Dictionary<string, string>(StringComparer.Ordinal);
            string chemin = CheminDuMode();
            if (chemin == null || !File.Exists(chemin)) { return modes; }
            try
            {
                FichierDuModeWire f = JsonUtility.FromJson<FichierDuModeWire>(File.ReadAllText(chemin));
                // A null result or a missing array from JsonUtility gives an empty memory.
                for (int i = 0; f != null && f.comptes != null && i < f.comptes.Length; i++)
                {
                    CompteDuModeWire e = f.comptes[i];
                    if (e == null || string.IsNullOrEmpty(e.compte) || string.IsNullOrEmpty(e.mode)) { continue; }
                    // Incomplete entries are skipped, and a duplicate account keeps its last
                    // entry.
                    modes[e.compte] = e.mode;
                }
            }
            catch (Exception ex)
            {
                // Une mémoire mal formée est traitée comme vide : la prochaine
                // écriture la remplace en entier.
                Debug.LogWarning("[BBBUI2] " + ModeRepriseTag + " lecture=illisible erreur=" + ex.GetType().Name);
                // An exception can come after some entries were added, so the dictionary is
                // emptied to avoid keeping a partial read.
                modes.Clear();
            }
            return modes;
        }

        private static void EcrireLesModes(Dictionary<string, string> modes)
        {
            string chemin = CheminDuMode();
            if (chemin == null) { return; }
            try
            {
                // The array is sized to modes.Count before iterating, so each pair fills exactly
                // one slot.
                FichierDuModeWire f = new FichierDuModeWire { comptes = new CompteDuModeWire[modes.Count] };
                int i = 0;
                foreach (KeyValuePair<string, string> paire in modes)
                {
                    f.comptes[i++] = new CompteDuModeWire { compte = paire.Key, mode = paire.Value };
                }
                string dossier = Path.GetDirectoryName(chemin);
                if (!string.IsNullOrEmpty(dossier) && !Directory.Exists(dossier)) { Directory.CreateDirectory(dossier); }
                // Écriture par fichier temporaire : un crash au milieu ne doit
                // pas laisser un fichier tronqué.
                string temporaire = chemin + ".tmp";
                File.WriteAllText(temporaire, JsonUtility.ToJson(f));
                // The existing file is deleted before the move because File.Move fails when the
                // destination exists. Between the two calls there is no file, and a read in that
                // window returns an empty memory.
                if (File.Exists(chemin)) { File.Delete(chemin); }
                File.Move(temporaire, chemin);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[BBBUI2] " + ModeRepriseTag + " ecriture=echec erreur=" + ex.GetType().Name + " consequence=memoire-de-session-seulement");
            }
        }

        [Serializable] private sealed class FichierDuModeWire { public CompteDuModeWire[] comptes; }
        [Serializable] private sealed class CompteDuModeWire { public string compte; public string mode; }

        public static void ResetForTests()
        {
            // RacinePourLesBancs is not reset here. A test that sets it must clear it itself.
            modeSelectionne = null;
            compteDuMode = null;
            familleClassee = false;
            suitLEscouade = false;
            choixExplicite = null;
            choixExpliciteClasse = false;
        }

        // Pose le compte courant et reprend le mode mémorisé pour lui, s'il
        // est reprenable.
        public static void ReprendreLeModeDuCompte(string compte)
        {
            // Account names are compared here ignoring case, but the stored dictionary uses
            // ordinal keys.
            if (string.IsNullOrEmpty(compte) || string.Equals(compte, compteDuMode, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            bool unCompteEtaitPose = compteDuMode != null;
            compteDuMode = compte;
            // The account is recorded before this check. Later saves while a search runs already
            // go to the new account, even though its mode is not restored yet.
            if (UI2Matchmaking.IntentionActive) { return; } // une recherche possède le mode (parité `Choisir`)
            familleClassee = false;
            suitLEscouade = false;
            choixExplicite = null;
            string memorise;
            LireLesModes().TryGetValue(compte, out memorise);
            if (!ModeReprenable(memorise))
            {
                // Rien à reprendre : si un autre compte était posé, son mode
                // est oublié et le mode par défaut sera relu.
                if (unCompteEtaitPose) { modeSelectionne = null; }
                return;
            }
            // Already selected, so no log is written. The family and squad fields were still reset
            // above.
            if (string.Equals(ModeSelectionne, memorise, StringComparison.OrdinalIgnoreCase)) { return; }
            modeSelectionne = memorise;
            Debug.Log("[BBBUI2] " + ModeRepriseTag + " file=" + memorise + " source=memoire-du-compte");
        }

        // Un mode n'est reprenable que s'il figure dans la liste des modes
        // et que sa capacité est disponible.
        public static bool ModeReprenable(string cleDeMode)
        {
            // A mode that was saved but is no longer listed or available is ignored when
            // restoring. Its entry stays in the file.
            return !string.IsNullOrEmpty(cleDeMode)
                   && Array.IndexOf(UI2ModesScreen.Modes, cleDeMode) >= 0
                   && UI2Capabilities.IsAvailable(UI2ModesScreen.CapaciteDeLaFile(cleDeMode));
        }

        // La mémoire d'un compte, lue directement dans le fichier. Chaîne
        // vide quand rien n'est mémorisé.
        public static string ModeMemorisePour(string compte)
        {
            string memorise;
            // Reads the file on every call. Any missing, empty or unreadable value gives an empty
            // string.
            return !string.IsNullOrEmpty(compte) && LireLesModes().TryGetValue(compte, out memorise) ? memorise : string.Empty;
        }

        private static void MemoriserLeMode(string cleDeMode)
        {
            // Nothing is saved before an account is set, or for a key missing from
            // UI2ModesScreen.Modes. This means an empty mode never overwrites a saved one.
            if (string.IsNullOrEmpty(compteDuMode)
                || Array.IndexOf(UI2ModesScreen.Modes, cleDeMode) < 0)
            {
                return;
            }
            Dictionary<string, string> modes = LireLesModes();
            modes[compteDuMode] = cleDeMode;
            EcrireLesModes(modes);
        }
    }
}
