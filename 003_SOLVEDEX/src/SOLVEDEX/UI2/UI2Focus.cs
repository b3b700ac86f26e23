/*
 * Keeps a stack of open screens, each with the EventSystem selection and focus region it last had,
 * so focus can be placed when a screen opens and given back when it resumes or the screen above it
 * leaves. Entering a screen first records the current selection on the previous top, then pushes a
 * frame and selects an entry from its first usable opening region. A restore target is chosen from
 * the remembered selection, then the remembered region and its fallbacks, then the opening
 * regions, all filtered by a priority floor of 100. After each restore, one
 * Canvas.willRenderCanvases callback rechecks the target on the next render. Public steps catch
 * exceptions and log them, leaving focus where it is.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>Restitue et memorise le focus des ecrans ouverts.</summary>
    public static class UI2Focus
    {
        /// <summary>
        /// Written into every error line produced by Journaliser.
        /// </summary>
        public const string EchecTag = "UI2_FOCUS_ECHEC";

        // Les restitutions imbriquees se comptent.
        private static int restitutions;
        /// <summary>
        /// Counts every frame on the stack, including frames whose screen was destroyed and not yet
        /// swept by QuitterLEcran.
        /// </summary>
        public static int Profondeur => pile.Count;
        /// <summary>
        /// True while RendreLeFocus or Reverifier is inside Poser; because it is a counter, two
        /// nested begins need two ends before it turns false.
        /// </summary>
        public static bool EnRestitution => restitutions > 0;

        public static void DebutDeRestitution() => restitutions++;

        public static void FinDeRestitution()
        {
            // The guard keeps the counter from going negative when an end has no matching begin.
            if (restitutions > 0) restitutions--;
        }

        /// <summary>
        /// Ordered bottom to top, so the last frame is the foreground screen; a screen appears at
        /// most once because EntrerDansLEcran returns when IndexDe finds it.
        /// </summary>
        private static readonly List<Cadre> pile = new List<Cadre>();

        private sealed class Cadre
        {
            public UI2MenuBase ecran;
            /// <summary>
            /// Set only by Memoriser, and only to a widget under this screen at the time it was
            /// recorded.
            /// </summary>
            public GameObject selection;
            /// <summary>
            /// Either the opening region or the region enclosing the last recorded selection.
            /// </summary>
            public UI2RegionDeFocus region;

            // Cible posee par la derniere restitution, reverifiee au rendu suivant.
            public GameObject restituee;

            public Cadre() { }
        }

        /// <summary>Regions descendantes, la plus prioritaire d'abord.</summary>
        public static List<UI2RegionDeFocus> RegionsDe(UI2MenuBase ecran)
        {
            var regions = new List<UI2RegionDeFocus>();
            if (ecran == null) return regions;
            // With includeInactive false, objects that are not active are skipped, but regions
            // whose component is disabled are still returned, hence the later enabled checks.
            var trouvees = ecran.GetComponentsInChildren<UI2RegionDeFocus>(false);
            regions.AddRange(trouvees);
            // Insertion sort by descending priorite; it is stable, so equal priorities keep
            // hierarchy order, e.g. [10a, 100, 10b] becomes [100, 10a, 10b].
            for (var i = 1; i < regions.Count; i++)
            {
                var region = regions[i];
                var j = i - 1;
                while (j >= 0 && regions[j].priorite < region.priorite)
                {
                    regions[j + 1] = regions[j];
                    j--;
                }
                regions[j + 1] = region;
            }
            return regions;
        }

        /// <summary>Region que l'ouverture donne a l'ecran.</summary>
        public static UI2RegionDeFocus RegionDOuverture(UI2MenuBase ecran)
        {
            var regions = RegionsDe(ecran);
            for (var i = 0; i < regions.Count; i++)
            {
                if (!regions[i].OffreLeFocusDOuverture) continue;
                // The first region in priority order that offers opening focus and currently
                // resolves to a target wins.
                if (regions[i].Resoudre() != null) return regions[i];
            }
            return null;
        }

        public static UI2RegionDeFocus RegionDe(GameObject objet)
            => objet == null ? null : objet.GetComponentInParent<UI2RegionDeFocus>();

        /// <summary>Entree d'un ecran. Le focus de l'ecran d'en dessous est pris d'abord.</summary>
        public static void EntrerDansLEcran(UI2MenuBase ecran)
        {
            if (ecran == null) return;
            try
            {
                // Recording must happen before the push, otherwise the top would already be the
                // new screen and the selection below would be lost.
                MemoriserLeSommet();
                // Re-entering a stacked screen keeps its frame and position and changes no focus.
                if (IndexDe(ecran) >= 0) return;
                var cadre = new Cadre { ecran = ecran };
                pile.Add(cadre);
                var region = RegionDOuverture(ecran);
                // Without an opening region the frame stays pushed with no region, and focus is
                // left alone.
                if (region == null) return;
                cadre.region = region;
                // This first placement is not counted as a restore and arms no recheck.
                Poser(region.Resoudre(), ecran);
            }
            catch (System.Exception exception) { Journaliser("entree", ecran, exception); }
        }

        /// <summary>L'ecran passe en dessous : on garde son point.</summary>
        public static void Suspendre(UI2MenuBase ecran)
        {
            if (ecran == null) return;
            try
            {
                var index = IndexDe(ecran);
                if (index < 0) return;
                // Memoriser ignores a selection outside this screen, so the previously recorded
                // point is kept.
                Memoriser(pile[index]);
            }
            catch (System.Exception exception) { Journaliser("suspension", ecran, exception); }
        }

        // Avant qu'un menu du Legacy s'ouvre en surimpression, l'ecran du sommet garde son point.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void AccrocherAuxSurimpressionsDuLegacy()
        {
            // Plain assignment replaces any handler already set on the delegate.
            UIManager.AvantUnMenuEnSurimpression = MemoriserSousUneSurimpression;
        }

        private static void MemoriserSousUneSurimpression(UIMenuBase sommet)
        {
            // A legacy top that is not a UI2MenuBase becomes null, and Suspendre returns at once.
            Suspendre(sommet as UI2MenuBase);
        }

        /// <summary>L'ecran revient au premier plan.</summary>
        public static void Reprendre(UI2MenuBase ecran)
        {
            if (ecran == null) return;
            try
            {
                var index = IndexDe(ecran);
                if (index < 0) return;
                RendreLeFocus(pile[index]);
            }
            catch (System.Exception exception) { Journaliser("reprise", ecran, exception); }
        }

        /// <summary>Sortie d'un ecran. Celui d'en dessous retrouve son point.</summary>
        public static void QuitterLEcran(UI2MenuBase ecran)
        {
            if (ecran == null) return;
            try
            {
                var index = IndexDe(ecran);
                if (index < 0) return;
                // With stack [A, B, C], quitting C gives focus back to B; quitting B only removes
                // it and leaves focus untouched.
                var etaitLeSommet = index == pile.Count - 1;
                pile.RemoveAt(index);
                // Les ecrans detruits sont retires de la pile.
                for (var i = pile.Count - 1; i >= 0; i--)
                    if (pile[i].ecran == null) pile.RemoveAt(i);
                if (!etaitLeSommet || pile.Count == 0) return;
                RendreLeFocus(pile[pile.Count - 1]);
            }
            catch (System.Exception exception) { Journaliser("sortie", ecran, exception); }
        }

        public static void ReinitialiserPourTests()
        {
            pile.Clear();
            // Unsubscribing prevents a pending recheck from running against the cleared stack.
            Canvas.willRenderCanvases -= Reverifier;
            reverificationArmee = false;
        }

        public static GameObject CibleDeRestauration(UI2MenuBase ecran)
        {
            var index = IndexDe(ecran);
            // Returns what a restore would pick right now, without setting it; null for a screen
            // not on the stack.
            return index < 0 ? null : Resoudre(pile[index]);
        }

        private static int IndexDe(UI2MenuBase ecran)
        {
            for (var i = 0; i < pile.Count; i++)
                if (pile[i].ecran == ecran) return i;
            return -1;
        }

        private static void MemoriserLeSommet()
        {
            if (pile.Count == 0) return;
            Memoriser(pile[pile.Count - 1]);
        }

        /// <summary>Seul un widget de l'ecran peut etre retenu comme point.</summary>
        private static void Memoriser(Cadre sommet)
        {
            // A selection outside the screen, such as one in an overlay, is not recorded.
            var courant = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (courant == null || !EstDansLEcran(courant, sommet.ecran)) return;
            sommet.selection = courant;
            var region = RegionDe(courant);
            // When the selected widget sits in no region, the previously remembered region is
            // kept.
            if (region != null) sommet.region = region;
        }

        private static void RendreLeFocus(Cadre cadre)
        {
            if (cadre != null && cadre.ecran != null)
            {
                // A hidden or inactive screen is not given focus; its frame keeps its data for a
                // later restore.
                if (cadre.ecran.EstCache || !cadre.ecran.gameObject.activeInHierarchy)
                    return;
            }

            var cible = Resoudre(cadre);
            if (cible == null) return;
            DebutDeRestitution();
            try { Poser(cible, cadre.ecran); }
            finally { FinDeRestitution(); }
            // Recorded after placement, so Reverifier can tell whether the selection has since
            // moved.
            cadre.restituee = cible;
            ArmerLaReverification();
        }

        // La cible restituee se verifie au rendu suivant ; un seul rappel est
        // arme a la fois et il se desarme.
        private static bool reverificationArmee;

        private static void ArmerLaReverification()
        {
            // Several restores before one render subscribe the handler only once.
            if (reverificationArmee) return;
            reverificationArmee = true;
            Canvas.willRenderCanvases += Reverifier;
        }

        private static void Reverifier()
        {
            // Unsubscribing first makes each arming run at most once.
            Canvas.willRenderCanvases -= Reverifier;
            reverificationArmee = false;
            var courant = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            for (var i = 0; i < pile.Count; i++)
            {
                var cadre = pile[i];
                var restituee = cadre.restituee;
                // Clearing the target means each restore is rechecked only on the next render.
                cadre.restituee = null;
                if (restituee == null) continue;
                // When nothing is selected, the check still runs, because a lost selection is
                // treated like an unchanged one.
                if (courant != null && restituee != courant) continue; // Le focus a deja bouge : on le laisse.
                if (cadre.ecran == null || cadre.ecran.EstCache || !cadre.ecran.gameObject.activeInHierarchy) continue;
                try
                {
                    // The target still counts if it is usable and still passes the floor as the
                    // screen looks now.
                    if (EstRestituable(restituee, cadre.ecran, PlancherDuRepli(RegionsDe(cadre.ecran)))) continue;
                    // Ecran vide de toute cible : rien a tenter, le focus reste ou il est.
                    var cible = Resoudre(cadre);
                    if (cible == null || cible == restituee) continue;
                    DebutDeRestitution();
                    try { Poser(cible, cadre.ecran); }
                    finally { FinDeRestitution(); }
                    // Later frames are compared against the selection just placed, not the one
                    // read before the loop.
                    courant = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                }
                catch (System.Exception exception) { Journaliser("reverification", cadre.ecran, exception); }
            }
        }

        /// <summary>
        /// Ordre du point : la case memorisee, puis la region (son repli), puis les
        /// regions qui s'offrent a l'ouverture.
        /// </summary>
        private static GameObject Resoudre(Cadre cadre)
        {
            if (cadre == null || cadre.ecran == null) return null;
            var regions = RegionsDe(cadre.ecran);
            var plancher = PlancherDuRepli(regions);
            // The order of preference is the exact remembered widget, then the remembered region's
            // chain, then any opening region inside the floor.
            if (EstRestituable(cadre.selection, cadre.ecran, plancher)) return cadre.selection;
            var entree = EntreeUtilisable(cadre.region, cadre.ecran, plancher);
            if (entree != null) return entree;
            for (var i = 0; i < regions.Count; i++)
            {
                if (!regions[i].OffreLeFocusDOuverture || !SousLePlancher(regions[i], plancher)) continue;
                entree = EntreeUtilisable(regions[i], cadre.ecran, plancher);
                if (entree != null) return entree;
            }
            return null;
        }

        // Une region active de priorite 100 ou plus fixe le plancher.
        private static int PlancherDuRepli(List<UI2RegionDeFocus> regions)
        {
            // The result is only ever 100 or int.MinValue; a priority of 250 still gives 100, and
            // only enabled regions count.
            for (var i = 0; i < regions.Count; i++)
                if (regions[i].enabled && regions[i].priorite >= 100)
                    return 100;
            return int.MinValue; // Aucun plancher.
        }

        /// <summary>Utilisable, et sous le plancher s'il y en a un.</summary>
        private static bool EstRestituable(GameObject objet, UI2MenuBase ecran, int plancher)
        {
            if (!EstUtilisable(objet, ecran)) return false;
            if (plancher == int.MinValue) return true;
            // With a floor, an object inside no region gets a null region and is rejected.
            return SousLePlancher(RegionDe(objet), plancher);
        }

        private static bool SousLePlancher(UI2RegionDeFocus region, int plancher)
        {
            if (plancher == int.MinValue) return true; // Sans plancher, tout est accepte.
            const int profondeurMaximaleDeLaChaineDEcrans = 32;
            // The climb goes through at most 32 regions. Example: a widget in a priority-10 region
            // nested under an enabled priority-120 region passes at the second step, but fails if
            // that ancestor is disabled.
            for (var profondeur = 0; region != null && profondeur < profondeurMaximaleDeLaChaineDEcrans; profondeur++)
            {
                if (region.priorite >= plancher)
                {
                    // La region de depart compte meme desactivee ; une ancetre, seulement active.
                    if (profondeur == 0 || region.enabled) return true;
                }
                var parent = region.transform.parent;
                // Starting from the parent skips the current region's own object, so
                // GetComponentInParent finds the next enclosing region.
                region = parent != null ? parent.GetComponentInParent<UI2RegionDeFocus>() : null;
            }
            return false;
        }

        /// <summary>Premiere entree utilisable d'une region, puis de ses replis successifs.</summary>
        private static GameObject EntreeUtilisable(UI2RegionDeFocus region, UI2MenuBase ecran, int plancher)
        {
            var dejaVues = new HashSet<UI2RegionDeFocus>();
            // Follows repli for at most 8 steps, stopping on a region outside the floor or one
            // already seen, so a cycle ends. A disabled region is skipped, but its repli is still
            // followed.
            for (var garde = 0; garde < 8 && region != null && SousLePlancher(region, plancher) && dejaVues.Add(region); garde++, region = region.repli)
            {
                if (!region.enabled || !region.gameObject.activeInHierarchy) continue;
                // premiereSelection is preferred; otherwise the first restorable Selectable in
                // hierarchy order among active children is used.
                if (region.premiereSelection != null
                    && EstRestituable(region.premiereSelection.gameObject, ecran, plancher))
                    return region.premiereSelection.gameObject;
                var boutons = region.GetComponentsInChildren<Selectable>(false);
                for (var i = 0; i < boutons.Length; i++)
                    if (EstRestituable(boutons[i].gameObject, ecran, plancher)) return boutons[i].gameObject;
            }
            return null;
        }

        /// <summary>Actif, dans l'ecran et interactif.</summary>
        private static bool EstUtilisable(GameObject objet, UI2MenuBase ecran)
        {
            if (objet == null || !objet.activeInHierarchy) return false;
            if (!EstDansLEcran(objet, ecran)) return false;
            var entree = objet.GetComponent<Selectable>();
            // An active object under the screen with no Selectable is accepted as is.
            if (entree == null) return true;
            if (!entree.enabled || !entree.IsInteractable()) return false;
            var region = RegionDe(objet);
            // A Selectable inside a disabled region is refused even when it is interactable.
            return region == null || region.enabled;
        }

        private static bool EstDansLEcran(GameObject objet, UI2MenuBase ecran)
        {
            // IsChildOf is also true for the screen's own transform.
            return objet != null && ecran != null && objet.transform.IsChildOf(ecran.transform);
        }

        private static void Poser(Selectable entree, UI2MenuBase ecran)
        {
            // A null Selectable maps to a null target, which Poser ignores.
            Poser(entree != null ? entree.gameObject : null, ecran);
        }

        /// <summary>Pose le focus par l'UIManager s'il existe, sinon par l'EventSystem.</summary>
        private static void Poser(GameObject cible, UI2MenuBase ecran)
        {
            if (cible == null) return;
            // When a UIManager instance exists, selection goes through it rather than directly
            // through the EventSystem.
            if (Singleton<UIManager>.InstanceExists)
            {
                Singleton<UIManager>.Instance.SetSelectedGameObject(cible);
                return;
            }
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(cible);
        }

        private static void Journaliser(string geste, UI2MenuBase ecran, System.Exception exception)
        {
            // Screens that are already gone are logged with "?" in place of their name.
            Debug.LogError("[BBBUI2] " + UI2Focus.EchecTag
                           + " ecran=" + (ecran != null ? ecran.ScreenName : "?")
                           + " geste=" + geste
                           + " type=" + exception.GetType().Name
                           + " message=" + exception.Message
                           + " consequence=le-focus-reste-ou-il-est");
        }
    }
}
