/*
 * Classifies emote keys into a form and a pose, reads the setting that filters other players'
 * emotes, decides whether an emote from a seat is shown, and plays a pose on a player's body. The
 * show decision uses several inputs in turn: whether the emote is local, whether the seat is
 * muted, the filter, and then the team test in EstAllie. A pose goes through LecteurDePoses when
 * the given PosesDEmote is readable; otherwise it uses a named pose turned into an online
 * presentation verb. Failures are absorbed: a settings error gives Tous, a team error means not
 * allied, a body error means silent.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    public static class EmotesEnPartie
    {
        /// <summary>Vrai le temps qu’on tient la roue.</summary>
        public static bool RoueArmee { get; set; }

        /// <summary>Vrai quand la roue tient la visée.</summary>
        public static bool RoueTientLaVisee { get; set; }

        /// <summary>
        /// The image and animation prefixes are read by FormeParLaCle; the text prefix is never
        /// tested there because text is the fallback for every other key.
        /// </summary>
        public const string PrefixeTexte = "emote_text_";
        public const string PrefixeImage = "emote_image_";
        public const string PrefixeAnimation = "emote_anim_";
        public const string PoseSalut = "wave";
        public const string PoseHeros = "hero";

        public const string EchecTag = "[Recompenses] EMOTE_ECHEC";

        /// <summary>La forme se lit dans la clé.</summary>
        public static FormeDEmote FormeParLaCle(string cle)
        {
            // A null or empty key gets the same result as any unrecognised key.
            if (string.IsNullOrEmpty(cle)) return FormeDEmote.Texte;
            if (cle.StartsWith(PrefixeImage, StringComparison.Ordinal)) return FormeDEmote.Image;
            // Both checks are ordinal and case-sensitive. One exact key counts as an animation
            // without the prefix, so "emote_anim_x" gives Animation and "emote_image_x" gives
            // Image.
            if (cle.StartsWith(PrefixeAnimation, StringComparison.Ordinal) || cle == "emote_hello_wave")
                return FormeDEmote.Animation;
            return FormeDEmote.Texte;
        }

        public const string VerbeSalut = "Wave";
        public const string VerbeHeros = "Hero";

        /// <summary>
        /// The test is a case-sensitive substring anywhere in the key, so "emote_anim_superhero"
        /// gives the hero pose. Null, empty or any other key gives the wave pose.
        /// </summary>
        public static string PoseParLaCle(string cle)
            => !string.IsNullOrEmpty(cle) && cle.IndexOf(PoseHeros, StringComparison.Ordinal) >= 0
                ? PoseHeros : PoseSalut;

        /// <summary>Le réglage OthersEmotes : les emotes des autres joueurs.</summary>
        public static FiltreDesEmotes Filtre
        {
            get
            {
                // A missing settings manager, null options or any exception all fall through to
                // Tous, so emotes are shown by default.
                try
                {
                    if (Singleton<SettingsManager>.InstanceExists && Singleton<SettingsManager>.Instance.GameOptions != null)
                        return FiltreDeLaValeur(Singleton<SettingsManager>.Instance.GameOptions.othersEmotesFilter);
                }
                catch (Exception) { }
                return FiltreDesEmotes.Tous;
            }
        }

        /// <summary>0 = All, 1 = From my team, 2 = None.</summary>
        public static FiltreDesEmotes FiltreDeLaValeur(int valeur)
        {
            // Out-of-range values such as -1 or 3 also give Tous.
            switch (valeur)
            {
                case 2: return FiltreDesEmotes.Aucun;
                case 1: return FiltreDesEmotes.Allies;
                default: return FiltreDesEmotes.Tous;
            }
        }

        /// <summary>Sa propre emote se montre toujours.</summary>
        public static bool DoitMontrer(bool estLocale, bool coupe, FiltreDesEmotes filtre, bool estAllie)
        {
            // Order matters: the local emote is checked before the mute, and the mute is checked
            // before the filter.
            if (estLocale) return true;
            if (coupe) return false;
            return filtre switch
            {
                FiltreDesEmotes.Aucun => false,
                FiltreDesEmotes.Allies => estAllie,
                _ => true,
            };
        }

        public static bool EstAllie(int siegeA, int siegeB)
        {
            // Equality is tested before the range check, so seat -1 against -1 counts as allied.
            // Any other negative seat, or any seat from 6 up, is not allied.
            if (siegeA == siegeB) return true;
            if (siegeA < 0 || siegeB < 0 || siegeA >= SourcesDEquipementVisible.SiegesMax
                || siegeB >= SourcesDEquipementVisible.SiegesMax) return false;
            try
            {
                // When frozen teams are published, assignment 0 means no team, so two seats both
                // at 0 are not allies. Otherwise both live players must exist and share a team
                // greater than 0.
                if (OnlineFrozenTeams.IsPublished)
                {
                    int a = OnlineFrozenTeams.GetTeamAssignment(siegeA), b = OnlineFrozenTeams.GetTeamAssignment(siegeB);
                    return a != 0 && a == b;
                }
                Player a2 = JoueurDuSiege(siegeA), b2 = JoueurDuSiege(siegeB);
                return a2 != null && b2 != null && a2.team > 0 && a2.team == b2.team;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Le joueur dont le playerID est le siège. Null hors partie.</summary>
        public static Player JoueurDuSiege(int siege)
        {
            // A linear scan that returns the first player whose playerID equals the seat.
            if (siege < 0 || !Singleton<GameManager>.InstanceExists) return null;
            List<Player> joueurs = Singleton<GameManager>.Instance.players;
            if (joueurs == null) return null;
            for (int i = 0; i < joueurs.Count; i++)
            {
                Player joueur = joueurs[i];
                if (joueur != null && joueur.playerID == siege) return joueur;
            }
            return null;
        }

        /// <summary>Le corps est absent, invisible, mort, caché ou déguisé : il ne parle plus.</summary>
        public static bool DoitSeTaire(Player joueur)
        {
            if (joueur == null || joueur.character == null) return true;
            try
            {
                // aUnCorps is set to true because a missing character already returned true above.
                // Shadows and a decoy in play are added to the state's own verdict.
                EtatDuPorteur porteur = default;
                porteur.aUnCorps = true;
                porteur.visible = joueur.character.IsVisible && joueur.character.gameObject.activeInHierarchy;
                porteur.mort = joueur.actorState == Actor.ActorState.Dead;
                porteur.cache = joueur.IsHidden;
                porteur.deguise = joueur.IsDisguised;
                return porteur.DoitSeTaire || joueur.IsInTheShadows || joueur.ALeurreEnJeu;
            }
            catch (Exception) { return true; }
        }

        public static bool JouerLaPose(Player joueur, string pose) => JouerLaPose(joueur, null, pose);

        public static bool JouerLaPose(Player joueur, PosesDEmote poses, string pose)
        {
            // Nothing plays on the server. A readable PosesDEmote skips the named-pose path
            // completely, and any route other than Aucune counts as success.
            if (joueur == null || VfxCosmetiques.SurLeServeur) return false;
            if (poses != null && poses.EstLisible) return LecteurDePoses.Jouer(joueur, poses) != LecteurDePoses.Voie.Aucune;
            string verbe = VerbeDeLaPose(pose);
            // Only "wave" and "hero" map to a verb, so any other pose name returns false without
            // touching the body.
            if (verbe == null) return false;
            try
            {
                if (joueur.character == null || DoitSeTaire(joueur)) return false;
                joueur.TriggerOnlinePresentationVerb(verbe);
                // The hero verb holds the happy expression longer: 2f against 1.3f.
                joueur.character.SetFacialExpression(FacialExpression.happy, verbe == VerbeHeros ? 2f : 1.3f);
                return true;
            }
            catch (Exception e)
            {
                // Logs on every failure, unlike LecteurDePoses.DireLEchec, which logs each entry
                // and type pair only once.
                Debug.LogWarning(EchecTag + " entree=pose type=" + e.GetType().Name + " message=" + e.Message
                    + " consequence=etiquette-seule");
                return false;
            }
        }

        /// <summary>
        /// Returns null for any name other than the two poses; JouerLaPose takes null to mean there
        /// is nothing to play.
        /// </summary>
        public static string VerbeDeLaPose(string pose) => pose switch
        {
            PoseSalut => VerbeSalut,
            PoseHeros => VerbeHeros,
            _ => null
        };
    }
}
