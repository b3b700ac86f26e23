/*
 * Holds the player's match setup around a warmup. Capturer copies the settings, level list, match
 * index, pending roster, keyboard map states and time scale. AppliquerLaConfiguration then
 * installs a one-human, two-bot deathmatch on the warmup map, and Restaurer writes everything back
 * once. Capture gates Restaurer, so an instance that was never captured, or was already restored,
 * leaves the game untouched. ArmerLeClavier is static, does not depend on any snapshot, and only
 * switches the keyboard maps on.
 */
using System.Collections.Generic;
using Rewired;
using UnityEngine;

namespace SOLVEDEX.Echauffement
{
    // Ce qu'a reglé le joueur avant de lancer, posé de côté puis rendu par
    // Restaurer. Nu tant qu'il n'y a pas de Capture.
    public sealed class EchauffementInstantane
    {
        /// <summary>
        /// Set only by Capturer and cleared as the last step of Restaurer; if Restaurer throws
        /// midway it stays true, so a later call tries again.
        /// </summary>
        public bool Capture { get; private set; }

        public MatchSettings MatchSettings;
        public bool ShowcaseMode;
        public bool TrailerMode;
        public bool DebugMode;
        public int TeamCount;
        public SettingsManager.MatchType MatchType;
        public int MatchScoreGoal;
        public int NumBots;
        public int NumPlayers;
        public bool TieBreaker;
        public SettingsManager.BotDifficulty BotDifficulty;
        /// <summary>
        /// Keeps the list object itself; AppliquerLaConfiguration installs a new list rather than
        /// editing this one.
        /// </summary>
        public List<LevelAsset> LevelAssets;
        public int MatchIndex;
        public List<NetRoster.Seat> RosterEnAttente;
        /// <summary>
        /// Only maps of the two keyboard categories are kept, each with its enabled flag as it was
        /// at capture.
        /// </summary>
        readonly List<EtatDeCarte> cartesDuClavier = new List<EtatDeCarte>();
        Rewired.Player joueurRewired;
        bool clavierAttribue;
        public float TimeScale;
        /// <summary>
        /// Set by AppliquerLaConfiguration so that Restaurer can strip the warmup map from the list
        /// it merges back.
        /// </summary>
        LevelAsset carteDeLEchauffement;

        public static EchauffementInstantane Capturer(
            SettingsManager reglages, LevelManager niveaux, Rewired.Player joueurRewired)
        {
            var e = new EchauffementInstantane();
            e.MatchSettings = reglages.MatchSettings;
            e.ShowcaseMode = reglages.showcaseMode;
            e.TrailerMode = reglages.trailerMode;
            e.DebugMode = reglages.debugMode;
            e.TeamCount = reglages.teamCount;
            e.MatchType = reglages.matchType;
            e.MatchScoreGoal = reglages.matchScoreGoal;
            e.NumBots = reglages.numBots;
            e.NumPlayers = reglages.numPlayers;
            e.TieBreaker = reglages.tieBreaker;
            e.BotDifficulty = reglages.botDifficulty;
            e.LevelAssets = niveaux.levelAssets;
            e.MatchIndex = niveaux.matchIndex;
            e.RosterEnAttente = NetRoster.Pending;
            e.joueurRewired = joueurRewired;
            // Without a Rewired player no keyboard state is captured, and Restaurer skips the
            // keyboard step.
            if (joueurRewired != null)
            {
                e.clavierAttribue = joueurRewired.controllers.hasKeyboard;
                // Les deux cartes du clavier, avec leur état d'activation.
                foreach (ControllerMap c in joueurRewired.controllers.maps.GetAllMaps())
                {
                    if (c.categoryId == SettingsManager.Rewired_MapID_Keyboard_One
                        || c.categoryId == SettingsManager.Rewired_MapID_Keyboard_Two)
                    {
                        e.cartesDuClavier.Add(new EtatDeCarte { Carte = c, Active = c.enabled });
                    }
                }
            }
            // The time scale is captured here and put back as the last restored value.
            e.TimeScale = Time.timeScale;
            e.Capture = true;
            return e;
        }

        sealed class EtatDeCarte
        {
            public ControllerMap Carte;
            public bool Active;
        }

        public void AppliquerLaConfiguration(
            SettingsManager reglages, LevelManager niveaux, LevelAsset carte, int scoreVise)
        {
            carteDeLEchauffement = carte;
            // A new MatchSettings is installed before the warmup values are written, so the
            // captured object is not the one edited below.
            reglages.MatchSettings = new MatchSettings();
            reglages.showcaseMode = false;
            reglages.trailerMode = false;
            reglages.teamCount = 0;
            reglages.matchType = SettingsManager.MatchType.DeathMatch;
            reglages.SelectVictoryCondition(0);
            reglages.numPlayers = 1;
            reglages.numBots = 2;
            reglages.tieBreaker = false;
            reglages.matchScoreGoal = scoreVise;
            MatchSettings m = reglages.MatchSettings;
            m.includeTutorial = false;
            m.autoBalance = false;
            m.canRetrieveDiscs = true;
            m.canThrowDiscs = true;
            m.homingEnabled = false;
            m.suddenDeathTime = float.MaxValue;
            m.availablePowerups = (PowerupType)SOLVEDEX.Net.Skeleton
                .OnlinePowerupReplicationPolicy.ResolveOnlineDropMask(false, m.teamRevives);
            // A fresh single-map list replaces the reference, and the captured list is left as it
            // was.
            niveaux.levelAssets = new List<LevelAsset> { carte };
        }

        /// <summary>
        /// Turns on both keyboard map categories and marks the keyboard as assigned; a null player
        /// is ignored. Restaurer puts back only the maps recorded at capture.
        /// </summary>
        public static void ArmerLeClavier(Rewired.Player joueurRewired)
        {
            if (joueurRewired == null) return;
            joueurRewired.controllers.maps.SetMapsEnabled(
                true, SettingsManager.Rewired_MapID_Keyboard_One);
            joueurRewired.controllers.maps.SetMapsEnabled(
                true, SettingsManager.Rewired_MapID_Keyboard_Two);
            joueurRewired.controllers.hasKeyboard = true;
        }

        public void Restaurer(SettingsManager reglages, LevelManager niveaux)
        {
            // With no capture there is nothing to put back, so a second call does nothing.
            if (!Capture) return;
            // Each missing manager is skipped on its own, and the remaining state is still
            // restored.
            if (reglages != null)
            {
                reglages.MatchSettings = MatchSettings;
                reglages.showcaseMode = ShowcaseMode;
                reglages.trailerMode = TrailerMode;
                reglages.debugMode = DebugMode;
                reglages.teamCount = TeamCount;
                reglages.matchType = MatchType;
                reglages.matchScoreGoal = MatchScoreGoal;
                reglages.numBots = NumBots;
                reglages.numPlayers = NumPlayers;
                reglages.tieBreaker = TieBreaker;
                reglages.botDifficulty = BotDifficulty;
            }
            if (niveaux != null)
            {
                List<LevelAsset> aRendre = niveaux.levelAssets;
                // Merges only when both lists exist and the current one is a different object, as
                // after AppliquerLaConfiguration. For example, a current list of [warmup map, X]
                // becomes the copy [X], which FusionnerLesNiveaux merges into the captured list.
                if (LevelAssets != null && aRendre != null && !ReferenceEquals(aRendre, LevelAssets))
                {
                    // La liste en place est fusionnee dans celle d'avant, sans
                    // la carte de l'echauffement.
                    var file = new List<LevelAsset>(aRendre);
                    file.Remove(carteDeLEchauffement);
                    LevelManager.FusionnerLesNiveaux(LevelAssets, file);
                }
                niveaux.levelAssets = LevelAssets;
                niveaux.matchIndex = MatchIndex;
            }
            NetRoster.Pending = RosterEnAttente;
            if (joueurRewired != null)
            {
                // Entries whose map has become null are skipped.
                for (int i = 0; i < cartesDuClavier.Count; i++)
                {
                    if (cartesDuClavier[i].Carte != null)
                    {
                        cartesDuClavier[i].Carte.enabled = cartesDuClavier[i].Active;
                    }
                }
                joueurRewired.controllers.hasKeyboard = clavierAttribue;
            }
            Time.timeScale = TimeScale;
            Capture = false;
        }
    }
}
