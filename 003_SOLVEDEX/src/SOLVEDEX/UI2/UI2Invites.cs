/*
 * Keeps a static registry of prompts and passes four events to them. A device change reaches every
 * prompt, while screen placement, transition arming and final-state events reach only prompts
 * whose Ecran matches the given screen. The event handlers are attached when a prompt registers
 * and detached once the registry empties. Each dispatch first copies the matching prompts into a
 * snapshot and then calls them one by one. Any exception is logged under EchecTag and the dispatch
 * moves on to the next prompt.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.UI2;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2Invites
    {
        public const string EchecTag = "UI2_INVITES_ECHEC";

        private static readonly List<UI2Invite> inscrits = new List<UI2Invite>();
        /// <summary>
        /// A reusable snapshot for Parcourir, emptied before and after each walk.
        /// </summary>
        private static readonly List<UI2Invite> tampon = new List<UI2Invite>();
        private static bool abonne;

        public static int Inscrits => inscrits.Count;

        public static void Inscrire(UI2Invite invite)
        {
            // Null and already registered prompts are ignored, so one Retirer undoes any number of
            // Inscrire calls for the same prompt.
            if (invite == null || inscrits.Contains(invite))
            {
                return;
            }
            inscrits.Add(invite);
            Abonner();
        }

        public static void Retirer(UI2Invite invite)
        {
            if (invite == null)
            {
                return;
            }
            inscrits.Remove(invite);
            if (inscrits.Count == 0)
            {
                Desabonner();
            }
        }

        private static void Abonner()
        {
            // Removing each handler before adding it keeps it attached once, however often Abonner
            // runs.
            UI2Peripherique.Change -= QuandLePeripheriqueChange;
            UI2Peripherique.Change += QuandLePeripheriqueChange;
            UI2Transitions.EtatFinalPose -= QuandLEtatFinalEstPose;
            UI2Transitions.EtatFinalPose += QuandLEtatFinalEstPose;
            abonne = true;
        }

        private static void Desabonner()
        {
            UI2Peripherique.Change -= QuandLePeripheriqueChange;
            UI2Transitions.EtatFinalPose -= QuandLEtatFinalEstPose;
            abonne = false;
        }

        public static bool Abonne => abonne;

        private static void QuandLePeripheriqueChange()
        {
            // A null screen makes Parcourir serve every registered prompt.
            Parcourir(null, Geste.Demander);
        }

        public static void PoserPourEcran(UI2MenuBase ecran)
        {
            Parcourir(ecran, Geste.Appliquer);
        }

        public static void ArmerLaTransition(UI2MenuBase ecran)
        {
            Parcourir(ecran, Geste.Armer);
        }

        public static void QuandLEtatFinalEstPose(UI2MenuBase ecran)
        {
            Parcourir(ecran, Geste.Finir);
        }

        public static void ResetForTests()
        {
            inscrits.Clear();
            tampon.Clear();
            Desabonner();
        }

        private enum Geste { Demander, Appliquer, Armer, Finir }

        private static void Parcourir(UI2MenuBase ecran, Geste geste)
        {
            tampon.Clear();
            // Walking backward lets RemoveAt drop null entries without skipping the next one. As a
            // result the snapshot, and so the call order, runs from the most recently registered
            // prompt to the oldest.
            for (int index = inscrits.Count - 1; index >= 0; index--)
            {
                UI2Invite invite = inscrits[index];
                if (invite == null)
                {
                    inscrits.RemoveAt(index);
                    continue;
                }
                if (ecran != null && invite.Ecran != ecran)
                {
                    continue;
                }
                tampon.Add(invite);
            }
            // Calls run over the snapshot, so a callback that registers or removes prompts does
            // not change which prompts this walk serves.
            for (int index = 0; index < tampon.Count; index++)
            {
                UI2Invite invite = tampon[index];
                if (invite == null)
                {
                    continue;
                }
                try
                {
                    switch (geste)
                    {
                        case Geste.Demander: invite.Demander(); break;
                        case Geste.Appliquer: invite.Appliquer(); break;
                        case Geste.Armer: invite.ArmerLaTransition(); break;
                        case Geste.Finir: invite.QuandLEtatFinalEstPose(); break;
                    }
                }
                catch (Exception exception)
                {
                    Debug.LogError("[BBBUI2] " + EchecTag + " geste=" + geste + " cle=" + invite.cleAction + " type=" + exception.GetType().Name + " message=" + exception.Message + " consequence=les-autres-invites-sont-quand-meme-servies");
                }
            }
            tampon.Clear();
        }
    }
}
