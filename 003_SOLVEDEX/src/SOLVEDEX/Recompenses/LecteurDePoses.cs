using System;
using System.Collections.Generic;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    /// <summary>Joue une pose sur le corps d’un joueur : par le moteur d’un CharacterCreature, sinon par un
    /// déclencheur de l’Animator, sinon par une couche de poses sur le rig.</summary>
    public static class LecteurDePoses
    {
        /// <summary>Tag des échecs signalés par DireLEchec.</summary>
        public const string EchecTag = "[Recompenses] POSE_ECHEC";

        /// <summary>
        /// Keys are entry plus exception type, so each pair is logged once per session; the set
        /// only grows.
        /// </summary>
        static readonly HashSet<string> echecsDits = new HashSet<string>(StringComparer.Ordinal);

        public const float VitesseQuiInterrompt = 2.2f;

        public enum Voie { Aucune, Moteur, VerbeAnimator, Rig }

        /// <summary>Joue la pose sur le corps du joueur et rend la voie empruntée.</summary>
        public static LecteurDePoses.Voie Jouer(Player joueur, PosesDEmote poses)
        {
            // Never plays on the server, or without a player or poses.
            if (joueur == null || poses == null || VfxCosmetiques.SurLeServeur)
                return LecteurDePoses.Voie.Aucune;
            try
            {
                Character corps = joueur.character;
                if (corps == null || EmotesEnPartie.DoitSeTaire(joueur) || !poses.EstLisible)
                    return LecteurDePoses.Voie.Aucune;
                LecteurDePoses.Voie voie = JouerSurLeCorps(corps, poses,
                    verbe => joueur.TriggerOnlinePresentationVerb(verbe));
                // The face is set only when some path actually played the pose.
                if (voie != LecteurDePoses.Voie.Aucune && poses.visageActif)
                    corps.SetFacialExpression(poses.visage, poses.dureeDuVisage);
                return voie;
            }
            catch (Exception e) { DireLEchec("jouer", e); return LecteurDePoses.Voie.Aucune; }
        }

        public static LecteurDePoses.Voie JouerSurLeCorps(Character corps, PosesDEmote poses,
            Action<string> jouerLeVerbe)
        {
            if (corps == null || poses == null) return LecteurDePoses.Voie.Aucune;
            // A creature body uses only its motor and never falls back to the Animator or the rig.
            if (corps is CharacterCreature cree)
            {
                if (cree.motor == null || !cree.motor.JouerLEmote(poses))
                    return LecteurDePoses.Voie.Aucune;
                return LecteurDePoses.Voie.Moteur;
            }
            Animator anim = corps.anim;
            if (anim == null || anim.runtimeAnimatorController == null) return LecteurDePoses.Voie.Aucune;
            // Un verbe que l’Animator sait déclencher passe avant la couche sur le rig, qui est alors interrompue.
            if (!string.IsNullOrEmpty(poses.verbeAnimator) && jouerLeVerbe != null
                && ADeclencheur(anim, poses.verbeAnimator))
            {
                // Sur only looks for an existing rig layer; Brancher below may attach one.
                CoucheDePosesSurRig deEmprunt = CoucheDePosesSurRig.Sur(corps);
                if (deEmprunt != null) deEmprunt.Interrompre();
                jouerLeVerbe(poses.verbeAnimator);
                return LecteurDePoses.Voie.VerbeAnimator;
            }
            CoucheDePosesSurRig couche = CoucheDePosesSurRig.Brancher(corps);
            if (couche == null || !couche.Jouer(poses)) return LecteurDePoses.Voie.Aucune;
            return LecteurDePoses.Voie.Rig;
        }

        /// <summary>Un déclencheur Animator existe-t-il sous ce nom ?</summary>
        public static bool ADeclencheur(Animator anim, string nom)
            => AParametre(anim, nom, AnimatorControllerParameterType.Trigger);

        public static bool AParametre(Animator anim, string nom, AnimatorControllerParameterType? type = default)
        {
            if (anim == null || anim.runtimeAnimatorController == null || string.IsNullOrEmpty(nom))
                return false;
            foreach (AnimatorControllerParameter p in anim.parameters)
                if (p.name == nom && (!type.HasValue || p.type == type.Value)) return true;
            return false;
        }

        /// <summary>Un geste joué par le jeu interrompt la pose en cours ; StopAppear et Idle n’interrompent rien.</summary>
        public static void GesteDeJeu(Actor acteur, string verbe)
        {
            if (acteur == null || acteur.character == null) return;
            // StopAppear and Idle are ignored so that routine game verbs leave the current pose
            // playing.
            if (verbe == "StopAppear" || verbe == "Idle" || VfxCosmetiques.SurLeServeur) return;
            try
            {
                if (acteur.character is CharacterCreature cree)
                {
                    if (cree.motor != null) cree.motor.InterrompreLEmote();
                }
                else
                {
                    CoucheDePosesSurRig couche = CoucheDePosesSurRig.Sur(acteur.character);
                    if (couche != null) couche.Interrompre();
                }
            }
            catch (Exception e) { DireLEchec("geste", e); }
        }

        public static void Interrompre(Player joueur)
        {
            // Any verb other than StopAppear and Idle triggers the interruption; the text itself
            // is not used.
            if (joueur != null) GesteDeJeu(joueur, "Interrompre");
        }

        /// <summary>Une pose tient-elle en ce moment sur ce corps ?</summary>
        public static bool JoueSur(Character corps)
        {
            if (corps is CharacterCreature cree)
                return cree.motor != null && cree.motor.EmoteEnCours;
            CoucheDePosesSurRig couche = CoucheDePosesSurRig.Sur(corps);
            return couche != null && couche.EnCours;
        }

        /// <summary>Signale un échec une seule fois par entrée et par type d’exception.</summary>
        internal static void DireLEchec(string entree, Exception e)
        {
            // The key concatenates without a separator, so distinct pairs could collide and be
            // logged only once.
            if (echecsDits.Add(entree + e.GetType().Name))
                Debug.LogWarning(EchecTag + " entree=" + entree + " type=" + e.GetType().Name
                    + " message=" + e.Message + " consequence=partie-intacte");
        }
    }
}
