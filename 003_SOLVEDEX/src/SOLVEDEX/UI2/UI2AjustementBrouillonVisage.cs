/*
 * Keeps a single draft of face settings, a ReglagesDuVisageV30 value addressed by element and
 * axis, holding the saved value, the displayed value, and undo and redo stacks capped at
 * ProfondeurMax. Continuous edits go through PoserLaValeur, which records the state from before
 * the first change of a gesture, and TerminerLeGeste turns that into one undo step. Discrete
 * actions (visibility, mirror copy, reset, undo, redo, accept) first close any open gesture, so
 * its step lands in history before theirs. Axis 0 holds a visibility word; elements 0 and 1 are
 * paired, so a change on one can be copied to the other with some axes negated.
 */
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;

namespace SOLVEDEX.UI2
{
    public sealed class UI2AjustementBrouillonVisage
    {
        public const int ProfondeurMax = 64;
        private readonly List<ReglagesDuVisageV30> annulations =
            new List<ReglagesDuVisageV30>();
        private readonly List<ReglagesDuVisageV30> retablissements =
            new List<ReglagesDuVisageV30>();

        private ReglagesDuVisageV30 enregistre;
        private ReglagesDuVisageV30 courant;
        private bool ouvert;
        /// <summary>
        /// State from before the first change of the current gesture; null when no gesture is open.
        /// </summary>
        private ReglagesDuVisageV30? debutDuGeste;

        public bool EstOuvert => ouvert;
        public ReglagesDuVisageV30 Enregistre => enregistre;
        public ReglagesDuVisageV30 Courant => courant;

        /// <summary>
        /// The first call after construction or Vider opens the draft with the server value. Later
        /// calls keep unsaved work and only move the saved reference, and they leave both histories
        /// as they are.
        /// </summary>
        public bool Reconcilier(ReglagesDuVisageV30 servi)
        {
            if (!ouvert)
            {
                ouvert = true;
                enregistre = servi;
                courant = servi;
                return true;
            }

            // Read before enregistre is replaced, so the check uses the old saved value.
            bool aucunTravail = !Modifie;
            enregistre = servi;
            if (aucunTravail && courant != servi)
            {
                courant = servi;
                return true;
            }
            return false;
        }

        public void Vider()
        {
            ouvert = false;
            enregistre = ReglagesDuVisageV30.Defaut;
            courant = ReglagesDuVisageV30.Defaut;
            debutDuGeste = null;
            annulations.Clear();
            retablissements.Clear();
        }

        public int Valeur(int element, int axe)
        {
            return courant.Valeur(element, axe);
        }

        public bool PoserLaValeur(int element, int axe, int valeur, bool miroir)
        {
            // Axis 0 is the visibility word and is set only through PoserLaVisibilite.
            if (axe == 0)
            {
                return false;
            }

            ReglagesDuVisageV30 avant = courant;
            ReglagesDuVisageV30 apres = default(ReglagesDuVisageV30);
            if (!courant.TryAvec(element, axe, Borner(valeur), ref apres))
            {
                return false;
            }

            // With miroir set and a paired element, the pair gets the mirrored value; if that
            // write is refused, the change to the single element still applies.
            int autreOeil = AutreOeil(element);
            ReglagesDuVisageV30 deuxOyeux = default(ReglagesDuVisageV30);
            if (miroir && autreOeil >= 0 && apres.TryAvec(
                autreOeil,
                axe,
                ValeurEnMiroir(axe, apres.Valeur(element, axe)),
                ref deuxOyeux))
            {
                apres = deuxOyeux;
            }

            if (apres == avant)
            {
                return false;
            }
            // Only the first change of a gesture is recorded, so later moves in the same drag keep
            // the original starting state.
            if (!debutDuGeste.HasValue)
            {
                debutDuGeste = avant;
            }
            courant = apres;
            return true;
        }

        public bool TerminerLeGeste()
        {
            if (!debutDuGeste.HasValue)
            {
                return false;
            }
            ReglagesDuVisageV30 avant = debutDuGeste.Value;
            debutDuGeste = null;
            // A gesture that ends where it started leaves no undo step.
            if (avant == courant)
            {
                return false;
            }
            Empiler(annulations, avant);
            retablissements.Clear();
            return true;
        }

        public bool GesteEnCours => debutDuGeste.HasValue;

        // Visibilité : 0 quand le vœu rejoint le défaut, sinon 1 (montré) ou
        // -1 (éteint).
        public bool PoserLaVisibilite(
            int element,
            bool allumeVoulu,
            bool eteintParDefaut)
        {
            // Example: with eteintParDefaut true, wanting it on gives 1, and wanting it off gives
            // 0 because off already matches the default.
            int mot = allumeVoulu == !eteintParDefaut
                ? 0
                : (allumeVoulu
                    ? 1
                    : -1);
            ReglagesDuVisageV30 apres = default(ReglagesDuVisageV30);
            if (!courant.TryAvec(
                    element,
                    0,
                    mot,
                    ref apres)
                || apres == courant)
            {
                return false;
            }
            // Closing the gesture first pushes its starting state, so undo unwinds the drag and
            // this change in the right order.
            TerminerLeGeste();
            Empiler(annulations, courant);
            retablissements.Clear();
            courant = apres;
            return true;
        }

        public bool EstAllume(int element, bool eteintParDefaut)
        {
            int mot = courant.Valeur(element, 0);
            // A zero word falls back to the default visibility.
            return mot != 0 ? mot > 0 : !eteintParDefaut;
        }

        public bool RecopierEnMiroir(int source)
        {
            int autre = AutreOeil(source);
            if (autre < 0)
            {
                return false;
            }
            ReglagesDuVisageV30 apres = courant;
            // Copies axes 1 to 4 from the source, read from the unchanged courant; an axis that
            // the pair refuses keeps its old value.
            for (int axe = 1; axe < 5; axe++)
            {
                ReglagesDuVisageV30 miroire = default(ReglagesDuVisageV30);
                if (apres.TryAvec(
                    autre,
                    axe,
                    ValeurEnMiroir(axe, courant.Valeur(source, axe)),
                    ref miroire))
                {
                    apres = miroire;
                }
            }
            if (apres == courant)
            {
                return false;
            }
            TerminerLeGeste();
            Empiler(annulations, courant);
            retablissements.Clear();
            courant = apres;
            return true;
        }

        public bool Reinitialiser()
        {
            // Any open gesture is closed even when the reset then does nothing.
            TerminerLeGeste();
            if (courant.EstDefaut)
            {
                return false;
            }
            Empiler(annulations, courant);
            retablissements.Clear();
            courant = ReglagesDuVisageV30.Defaut;
            return true;
        }

        /// <summary>
        /// True during a gesture, because Annuler first closes it into a step that it can then
        /// undo.
        /// </summary>
        public bool PeutAnnuler => annulations.Count > 0 || GesteEnCours;
        public bool PeutRetablir => retablissements.Count > 0;

        public bool Annuler()
        {
            // Example: after a drag from A to B, Annuler closes the gesture and pushes A, then
            // moves B onto redo and displays A.
            TerminerLeGeste();
            if (annulations.Count == 0)
            {
                return false;
            }
            Empiler(retablissements, courant);
            courant = annulations[annulations.Count - 1];
            annulations.RemoveAt(annulations.Count - 1);
            return true;
        }

        public bool Retablir()
        {
            TerminerLeGeste();
            if (retablissements.Count == 0)
            {
                return false;
            }
            Empiler(annulations, courant);
            courant = retablissements[retablissements.Count - 1];
            retablissements.RemoveAt(retablissements.Count - 1);
            return true;
        }

        /// <summary>
        /// A closed draft never counts as modified.
        /// </summary>
        public bool Modifie => ouvert && courant != enregistre;

        public bool AuDefaut => courant.EstDefaut;

        public void Accepter()
        {
            TerminerLeGeste();
            enregistre = courant;
        }

        public static int AutreOeil(int element)
        {
            if (element == 0) return 1;
            if (element == 1) return 0;
            return -1;
        }

        /// <summary>
        /// Axes 1 and 4 change sign on the paired element and other axes are copied as is, e.g. 30
        /// on axis 1 becomes -30.
        /// </summary>
        public static int ValeurEnMiroir(int axe, int valeur)
        {
            return axe == 1 || axe == 4
                ? -valeur
                : valeur;
        }

        private static int Borner(int v)
        {
            return v < -100
                ? -100
                : (v > 100
                    ? 100
                    : v);
        }

        private static void Empiler(List<ReglagesDuVisageV30> pile, ReglagesDuVisageV30 etat)
        {
            pile.Add(etat);
            // Past ProfondeurMax, the oldest state at index 0 is dropped.
            if (pile.Count > ProfondeurMax)
            {
                pile.RemoveAt(0);
            }
        }
    }
}
