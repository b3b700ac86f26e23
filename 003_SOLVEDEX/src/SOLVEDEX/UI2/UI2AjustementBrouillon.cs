/*
 * Holds a local draft of cosmetic placement edits, one entry per adjustable slot. Each entry keeps
 * the object it belongs to, the last saved placement, the displayed one, and undo and redo stacks
 * capped at HistoriqueMax. Ouvrir or Reconcilier fill an entry from server values. PoserLaValeur
 * moves the displayed value during a drag without history, and TerminerLeGeste then records the
 * state from before the drag as one undoable step. Annuler and Retablir swap states between the
 * stacks, Modifications lists slots whose displayed placement differs from the saved one, and
 * Accepter marks everything saved; static helpers snap slider values, pull them to zero and flip
 * signs for mirrored axes.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Brouillon local de l'ajustement fin des placements cosmétiques. Par
    /// emplacement : le placement enregistré, celui affiché, les annulations,
    /// l'objet. Seuls les emplacements MODIFIÉS sont rendus par Modifications.
    /// </summary>
    public sealed class UI2AjustementBrouillon
    {
        // Le pas du curseur, en unités du modèle.
        public const int CranPas = 5;
        // L'aimant du centre, en unités du modèle.
        public const int AimantDuDefaut = 3;
        // Profondeur des piles d'annulation et de rétablissement.
        public const int HistoriqueMax = 50;

        /// <summary>
        /// Refuses slots that CosmeticPlacementSlots.EstReglable rejects. Otherwise it reuses or
        /// creates the entry and resets it, so saved and displayed both equal the server value and
        /// both histories are empty.
        /// </summary>
        public bool Ouvrir(string slot, string objet, CosmeticPlacement servi)
        {
            if (!CosmeticPlacementSlots.EstReglable(slot))
            {
                return false;
            }
            Emplacement etat;
            if (!emplacements.TryGetValue(slot, out etat))
            {
                etat = new Emplacement();
                emplacements.Add(slot, etat);
            }
            etat.objet = objet ?? string.Empty;
            etat.enregistre = servi;
            etat.courant = servi;
            etat.annulations.Clear();
            etat.retablissements.Clear();
            return true;
        }

        // Reçoit ce que le serveur rend sans écraser le travail en cours :
        // l'ENREGISTRÉ devient servi ; l'affiché ne suit que si rien n'était
        // modifié. Un objet différent ouvre un brouillon frais.
        // → true : l'affichage change, il faut REPEINDRE.
        public bool Reconcilier(string slot, string objet, CosmeticPlacement servi)
        {
            Emplacement etat;
            // A missing entry, or an object that differs ignoring case, starts a fresh entry
            // through Ouvrir, whose result is returned.
            if (!emplacements.TryGetValue(slot, out etat)
                || !string.Equals(etat.objet, objet ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return Ouvrir(slot, objet, servi);
            }
            // True when there is unsaved work; it is read before enregistre is replaced, so the
            // check uses the old saved value.
            bool avantLeTravail = etat.courant != etat.enregistre;
            etat.enregistre = servi;
            // With unsaved work, courant is kept and only the saved reference moves, so Modifie
            // now compares against the new server value.
            if (!avantLeTravail && etat.courant != servi)
            {
                // Rien n'était posé : l'affichage serveur s'impose.
                etat.courant = servi;
                etat.annulations.Clear();
                etat.retablissements.Clear();
                return true;
            }
            return false;
        }

        // Retire l'emplacement du brouillon.
        public void Oublier(string slot)
        {
            // A null slot becomes the empty key, so Remove is never given null.
            emplacements.Remove(slot ?? string.Empty);
        }

        public void Vider()
        {
            emplacements.Clear();
        }

        public bool EstOuvert(string slot)
        {
            return !string.IsNullOrEmpty(slot) && emplacements.ContainsKey(slot);
        }

        public string ObjetDe(string slot)
        {
            Emplacement etat;
            // A null or unknown slot reads as an empty object here and as CosmeticPlacement.Defaut
            // in the next two getters.
            return (slot != null && emplacements.TryGetValue(slot, out etat)) ? etat.objet : string.Empty;
        }

        public CosmeticPlacement Enregistre(string slot)
        {
            Emplacement etat;
            return (slot != null && emplacements.TryGetValue(slot, out etat)) ? etat.enregistre : CosmeticPlacement.Defaut;
        }

        public CosmeticPlacement Courant(string slot)
        {
            Emplacement etat;
            return (slot != null && emplacements.TryGetValue(slot, out etat)) ? etat.courant : CosmeticPlacement.Defaut;
        }

        public int Valeur(string slot, int axe)
        {
            // A slot that was never opened reads the default placement's value for that axis.
            return Courant(slot)[axe];
        }

        // Pose UNE valeur d'axe. Pas de transition : le réglage en cours de
        // trajet n'encombre pas l'annulation. → true si l'affichage change.
        public bool PoserLaValeur(string slot, int axe, int valeur)
        {
            Emplacement etat;
            // Axes run from 0 to 6, and values are clamped to -100..100, so 140 becomes 100.
            if (slot == null || !emplacements.TryGetValue(slot, out etat) || axe < 0 || axe >= 7)
            {
                return false;
            }
            int borne = Borner(valeur, -100, 100);
            if (etat.courant[axe] == borne)
            {
                return false;
            }
            CosmeticPlacement forme = default(CosmeticPlacement);
            string raison = null;
            // If TryAvec refuses the value, the draft is unchanged and false is returned.
            if (!etat.courant.TryAvec(axe, borne, ref forme, ref raison))
            {
                return false;
            }
            etat.courant = forme;
            return true;
        }

        // Clôt un déplacement continu : la valeur AVANT le geste vaut une
        // transition (annulable). → true s'il y a eu une transition.
        public bool TerminerLeGeste(string slot, int axe, int avant)
        {
            Emplacement etat;
            if (slot == null || !emplacements.TryGetValue(slot, out etat) || axe < 0 || axe >= 7)
            {
                return false;
            }
            // avant is the axis value from before the drag; by now PoserLaValeur has already moved
            // courant away from it.
            int borne = Borner(avant, -100, 100);
            if (etat.courant[axe] == borne)
            {
                return false;
            }
            CosmeticPlacement forme = default(CosmeticPlacement);
            string raison = null;
            if (!etat.courant.TryAvec(axe, borne, ref forme, ref raison))
            {
                return false;
            }
            // Pushes the current placement with this axis put back to avant, so Annuler restores
            // the look from before the drag; as after any new edit, redo is cleared.
            Empiler(etat.annulations, forme);
            etat.retablissements.Clear();
            return true;
        }

        // Retour au défaut : une transition annulable.
        public bool Reinitialiser(string slot)
        {
            Emplacement etat;
            // An unknown slot, or one already at the default, records no step.
            if (slot == null || !emplacements.TryGetValue(slot, out etat) || etat.courant.EstDefaut)
            {
                return false;
            }
            Empiler(etat.annulations, etat.courant);
            etat.retablissements.Clear();
            etat.courant = CosmeticPlacement.Defaut;
            return true;
        }

        public bool PeutAnnuler(string slot)
        {
            Emplacement etat;
            return slot != null && emplacements.TryGetValue(slot, out etat) && etat.annulations.Count > 0;
        }

        public bool PeutRetablir(string slot)
        {
            Emplacement etat;
            return slot != null && emplacements.TryGetValue(slot, out etat) && etat.retablissements.Count > 0;
        }

        public bool Annuler(string slot)
        {
            Emplacement etat;
            if (slot == null || !emplacements.TryGetValue(slot, out etat) || etat.annulations.Count == 0)
            {
                return false;
            }
            // Pops the latest undo state, pushes the displayed one onto redo, then displays the
            // popped state; Retablir does the same the other way round.
            CosmeticPlacement precedent = etat.annulations[etat.annulations.Count - 1];
            etat.annulations.RemoveAt(etat.annulations.Count - 1);
            Empiler(etat.retablissements, etat.courant);
            etat.courant = precedent;
            return true;
        }

        public bool Retablir(string slot)
        {
            Emplacement etat;
            if (slot == null || !emplacements.TryGetValue(slot, out etat) || etat.retablissements.Count == 0)
            {
                return false;
            }
            CosmeticPlacement suivant = etat.retablissements[etat.retablissements.Count - 1];
            etat.retablissements.RemoveAt(etat.retablissements.Count - 1);
            Empiler(etat.annulations, etat.courant);
            etat.courant = suivant;
            return true;
        }

        public bool Modifie(string slot)
        {
            Emplacement etat;
            return slot != null && emplacements.TryGetValue(slot, out etat) && etat.courant != etat.enregistre;
        }

        /// <summary>
        /// True if any open entry differs from its saved placement.
        /// </summary>
        public bool Modifie()
        {
            foreach (KeyValuePair<string, Emplacement> trouve in emplacements)
            {
                if (trouve.Value.courant != trouve.Value.enregistre)
                {
                    return true;
                }
            }
            return false;
        }

        public bool AuDefaut(string slot)
        {
            return Courant(slot).EstDefaut;
        }

        // Les emplacements réglables et modifiés, dans l'ordre canonique des
        // emplacements.
        public Dictionary<string, CosmeticPlacement> Modifications()
        {
            // Walks CosmeticPlacementSlots.Reglables rather than the dictionary, so the result
            // follows the canonical slot order.
            Dictionary<string, CosmeticPlacement> modifications = new Dictionary<string, CosmeticPlacement>(StringComparer.Ordinal);
            for (int i = 0; i < CosmeticPlacementSlots.Reglables.Length; i++)
            {
                string slot = CosmeticPlacementSlots.Reglables[i];
                if (Modifie(slot))
                {
                    modifications.Add(slot, Courant(slot));
                }
            }
            return modifications;
        }

        // L'enregistré rattrape l'affiché pour tous les emplacements.
        public void Accepter()
        {
            // Histories are kept, so undoing after a save makes the slot modified again.
            foreach (KeyValuePair<string, Emplacement> trouve in emplacements)
            {
                trouve.Value.enregistre = trouve.Value.courant;
            }
        }

        // Flèche (-1/+1) → valeur suivante du curseur : on s'aligne sur le
        // cran, puis on avance de CranPas × multiple, borné.
        public static int Cran(int valeur, int sens, int multiple, int minimum, int maximum)
        {
            // A zero direction only clamps.
            if (sens == 0)
            {
                return Borner(valeur, minimum, maximum);
            }
            // A multiple below 1 counts as 1.
            int pas = CranPas * Math.Max(1, multiple);
            // Example with CranPas 5: 7 up snaps to 5 then gives 10; 10 up gives 15; 7 down snaps
            // to 10 then gives 5; -7 up snaps to -10 then gives -5.
            int base_ = sens > 0 ? Plancher(valeur) : Plafond(valeur);
            return Borner(sens > 0 ? base_ + pas : base_ - pas, minimum, maximum);
        }

        // L'aimant du centre : proche du défaut, le point y retombe.
        public static int Aimanter(int valeur)
        {
            // Values within 3 of zero become 0, e.g. -3 gives 0 while 4 stays 4.
            return Math.Abs(valeur) <= AimantDuDefaut ? 0 : valeur;
        }

        // -1 pour les axes dont le sens à l'écran est inversé par rapport à la
        // valeur stockée (chapeaux et lunettes, axes 0, 4 et 5), sinon 1.
        public static int SigneDEcran(string slot, int axe)
        {
            bool porte = string.Equals(slot, "hats", StringComparison.Ordinal)
                || string.Equals(slot, "glasses", StringComparison.Ordinal);
            bool miroir = axe == 0 || axe == 4 || axe == 5;
            return (porte && miroir) ? -1 : 1;
        }

        // La valeur telle qu'on la lit et qu'on la tient à l'écran.
        public static int VersLEcran(string slot, int axe, int valeurStockee)
        {
            return SigneDEcran(slot, axe) * valeurStockee;
        }

        public static int DepuisLEcran(string slot, int axe, int valeurAffichee)
        {
            // The sign is 1 or -1, so the same multiplication converts both ways, e.g. hats on
            // axis 0 shows stored 20 as -20 and reads -20 back as 20.
            return SigneDEcran(slot, axe) * valeurAffichee;
        }

        public static void PlageDEcran(string slot, int axe, int minimum, int maximum, out int minimumAffiche, out int maximumAffiche)
        {
            // A mirrored axis swaps and negates the bounds, e.g. stored -100..40 shows as
            // -40..100.
            if (SigneDEcran(slot, axe) < 0)
            {
                minimumAffiche = -maximum;
                maximumAffiche = -minimum;
            }
            else
            {
                minimumAffiche = minimum;
                maximumAffiche = maximum;
            }
        }

        private static int Plancher(int valeur)
        {
            // C# integer division truncates toward zero, so a negative value with a remainder
            // steps down once more, e.g. -7 gives -1, then -2, so -10.
            int aPlancher = valeur / CranPas;
            if (valeur % CranPas != 0 && valeur < 0)
            {
                aPlancher--;
            }
            return aPlancher * CranPas;
        }

        private static int Plafond(int valeur)
        {
            // A positive value with a remainder rounds up, e.g. 7 gives 1, then 2, so 10, while -7
            // stays at -1, so -5.
            int aPlafond = valeur / CranPas;
            if (valeur % CranPas != 0 && valeur > 0)
            {
                aPlafond++;
            }
            return aPlafond * CranPas;
        }

        private static int Borner(int valeur, int minimum, int maximum)
        {
            // When maximum is below minimum, the range is empty and minimum is returned.
            return maximum < minimum ? minimum : (valeur < minimum ? minimum : (valeur > maximum ? maximum : valeur));
        }

        private static void Empiler(List<CosmeticPlacement> pile, CosmeticPlacement etat)
        {
            pile.Add(etat);
            // Past HistoriqueMax, the oldest state at index 0 is dropped.
            if (pile.Count > HistoriqueMax)
            {
                pile.RemoveAt(0);
            }
        }

        /// <summary>
        /// Keys are ordinal and case-sensitive, whereas Reconcilier compares object names ignoring
        /// case.
        /// </summary>
        private readonly Dictionary<string, Emplacement> emplacements = new Dictionary<string, Emplacement>(StringComparer.Ordinal);

        /// <summary>
        /// One per opened slot; comparing enregistre and courant with != decides whether the slot
        /// counts as modified.
        /// </summary>
        private sealed class Emplacement
        {
            public string objet = string.Empty;
            public CosmeticPlacement enregistre;
            public CosmeticPlacement courant;
            public readonly List<CosmeticPlacement> annulations = new List<CosmeticPlacement>();
            public readonly List<CosmeticPlacement> retablissements = new List<CosmeticPlacement>();
        }
    }
}
