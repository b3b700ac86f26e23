/*
 * Coordinates section transitions between an outgoing screen and the incoming one, using shared
 * static lists. `PrendreLeSortant` registers a leaving screen with its content group.
 * `AttendreLeSortant` marks the other leaving screens as having an incoming partner and queues the
 * newcomer. `EntreeFinie` and `FinirLeSortant` release screens as their animations end. An
 * outgoing screen counts as exchanged once a partner has arrived and its content has faded below
 * the threshold, and `EtatDe` reports each screen's role from that. `ToutOublier` resets all three
 * lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2PassageDeSection
    {
        /// <summary>
        /// Alpha below which an outgoing screen that already has an incoming partner counts as
        /// visually gone.
        /// </summary>
        public const float SeuilDuSortant = 0.1f;

        private sealed class Sortant
        {
            public UI2MenuBase ecran;
            public CanvasGroup contenu;
            /// <summary>
            /// Only ever set to true; `PrendreLeSortant` ORs into it, so a second registration
            /// cannot clear an arrival already recorded.
            /// </summary>
            public bool entrantVenu;
        }

        private static readonly List<Sortant> sortants = new List<Sortant>(2);
        private static readonly List<UI2MenuBase> entrants = new List<UI2MenuBase>(2);
        /// <summary>
        /// Incoming screens whose entry animation finished while an outgoing screen was still
        /// drawn; they are pruned once the last outgoing screen is done.
        /// </summary>
        private static readonly List<UI2MenuBase> entreesFinies = new List<UI2MenuBase>(2);

        public static bool PorteLePassage(UI2MenuBase ecran)
        {
            return ecran != null
                && (ecran is UI2EcrinScreen
                    || UI2TableDesSections.DeLEcran(ecran.ScreenName) != null);
        }

        public static bool SousLeChrome(UI2MenuBase ecran)
        {
            if (ecran == null)
            {
                return false;
            }
            // Falls back to a child named "Wrapper" when the screen has no `Wrapper` reference
            // set.
            var body = ecran.Wrapper != null
                ? ecran.Wrapper
                : ecran.transform.Find("Wrapper") as RectTransform;
            return UI2RelaisDeChrome.ChromeDe(body) != null;
        }

        public static bool DureeDuPassage(UI2MenuBase ecran, bool sortie, out float duree)
        {
            duree = 0f;
            // Screens outside the transition, or not under a chrome, report false with a zero
            // duration.
            if (!PorteLePassage(ecran) || !SousLeChrome(ecran))
            {
                return false;
            }
            // True when an Ecrin screen enters or a non-Ecrin screen leaves. For example, an Ecrin
            // screen leaving gives true != true, which is false, and the duration then comes from
            // the plan's exit time.
            var sectionEntrante = (ecran is UI2EcrinScreen) != sortie;
            var plan = UI2Motion.PassageAuRegime(UI2Motion.RegimeClair, sectionEntrante);
            duree = sortie ? plan.sortie : plan.entree;
            return true;
        }

        /// <summary>
        /// Counts queued incoming screens still blocked by some drawn outgoing screen other than
        /// themselves.
        /// </summary>
        public static int EntrantsEnAttente
        {
            get
            {
                var n = 0;
                for (var i = 0; i < entrants.Count; i++)
                {
                    if (entrants[i] != null && UnSortantDessine(entrants[i]))
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        public static int Sortants => sortants.Count;

        public static bool Relie(UI2MenuBase sortant, UI2MenuBase entrant)
        {
            return PorteLePassage(sortant) || PorteLePassage(entrant);
        }

        public static void PrendreLeSortant(
            UI2MenuBase ecran, CanvasGroup contenu, bool entrantVenu)
        {
            if (ecran == null)
            {
                return;
            }
            // A screen that starts leaving stops counting as incoming, including any
            // finished-entry mark it had.
            entrants.Remove(ecran);
            entreesFinies.Remove(ecran);
            var s = Trouver(ecran);
            if (s == null)
            {
                s = new Sortant { ecran = ecran };
                sortants.Add(s);
            }
            s.contenu = contenu;
            s.entrantVenu |= entrantVenu;
        }

        public static void FinirLeSortant(UI2MenuBase ecran)
        {
            // Also purges entries whose screen has been destroyed.
            for (var i = sortants.Count - 1; i >= 0; i--)
            {
                if (sortants[i].ecran == null || sortants[i].ecran == ecran)
                {
                    sortants.RemoveAt(i);
                }
            }
            // Incoming screens are kept as long as any outgoing screen remains.
            if (sortants.Count > 0)
            {
                return;
            }
            for (var i = entrants.Count - 1; i >= 0; i--)
            {
                var e = entrants[i];
                // After the last outgoing screen is gone, this drops incoming screens that
                // finished entering, closed or were destroyed; open screens still entering stay
                // queued.
                if (e == null || entreesFinies.Contains(e) || !e.IsOpen)
                {
                    entrants.RemoveAt(i);
                }
            }
            entreesFinies.Clear();
        }

        public static void AttendreLeSortant(UI2MenuBase entrant)
        {
            if (entrant == null)
            {
                return;
            }
            var attendu = false;
            for (var i = 0; i < sortants.Count; i++)
            {
                // Every other outgoing screen learns that a partner came; the entrant is queued
                // only if at least one such screen exists.
                if (sortants[i].ecran != null && sortants[i].ecran != entrant)
                {
                    sortants[i].entrantVenu = true;
                    attendu = true;
                }
            }
            // Starting a new entry clears any earlier finished mark for this screen.
            entreesFinies.Remove(entrant);
            if (attendu && !entrants.Contains(entrant))
            {
                entrants.Add(entrant);
            }
        }

        public static void EntreeFinie(UI2MenuBase ecran)
        {
            if (ecran == null || !entrants.Contains(ecran))
            {
                return;
            }
            // While still blocked, the finished entry is remembered so `FinirLeSortant` can drop
            // the screen later; otherwise it is released now.
            if (UnSortantDessine(ecran))
            {
                if (!entreesFinies.Contains(ecran))
                {
                    entreesFinies.Add(ecran);
                }
            }
            else
            {
                entrants.Remove(ecran);
                entreesFinies.Remove(ecran);
            }
        }

        public static Etat EtatDe(UI2MenuBase ecran)
        {
            // With both lists empty, every screen is idle and no search is needed.
            if (ecran == null || (sortants.Count == 0 && entrants.Count == 0))
            {
                return Etat.Aucun;
            }
            var s = Trouver(ecran);
            if (s != null)
            {
                return Echange(s) ? Etat.SortantEchange : Etat.SortantDessine;
            }
            if (entrants.Contains(ecran))
            {
                return UnSortantDessine(ecran)
                    ? Etat.EntrantEnAttente : Etat.EntrantLibere;
            }
            return Etat.Aucun;
        }

        public static void ToutOublier()
        {
            sortants.Clear();
            entrants.Clear();
            entreesFinies.Clear();
        }

        private static Sortant Trouver(UI2MenuBase ecran)
        {
            for (var i = 0; i < sortants.Count; i++)
            {
                if (sortants[i].ecran == ecran)
                {
                    return sortants[i];
                }
            }
            return null;
        }

        private static bool Echange(Sortant s)
        {
            return s.entrantVenu
                && (s.contenu == null || s.contenu.alpha < SeuilDuSortant);
        }

        private static bool UnSortantDessine(UI2MenuBase sauf)
        {
            for (var i = 0; i < sortants.Count; i++)
            {
                var s = sortants[i];
                // Any outgoing screen other than `sauf` that has not yet been exchanged still
                // blocks it.
                if (s.ecran != null && s.ecran != sauf && !Echange(s))
                {
                    return true;
                }
            }
            return false;
        }

        public enum Etat
        {
            Aucun,
            SortantDessine,
            SortantEchange,
            EntrantEnAttente,
            EntrantLibere
        }
    }
}
