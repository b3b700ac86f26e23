using System;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La pile de navigation de l'Atelier (P3.UI2.1.0) : peure collant à la
    /// direction — liste d'entrées, fond d'écran INCLUS, origine nommée
    /// (contrat §1.2, §1.4). La fermeture de l'Atelier vide la pile (§1.4).
    /// Aucun accès Unity ni rendu ici : collection pure.
    /// </summary>
    public sealed class UI2AtelierPile
    {
        public enum Sorte
        {
            Arrivee,
            Formulaire,
            Recu,
            Conflit,
            Dossier,
            Cadeau
        }

        public sealed class Entree
        {
            public Sorte sorte;
            public string dossierId = string.Empty;
            public string brouillonId = string.Empty;   // Formulaire (contrat §7.4)
            public UI2CreationContrat.Rubrique rubrique; // Formulaire (contrat §7.4)
            public string nomDuDossier = string.Empty;  // Dossier, Cadeau
            public string focus = string.Empty;         // pellicule d'origine (§5.5)
            public Entree Copie()
            {
                // MemberwiseClone gives a shallow copy, so the copy and the original share the
                // same string instances.
                return (Entree)MemberwiseClone();
            }
        }

        private readonly List<Entree> entrees = new List<Entree>(8);

        public UI2AtelierPresentation.Origine Origine { get; private set; }

        public int Profondeur { get { return entrees.Count; } }

        public Entree Sommet { get { return entrees.Count > 0 ? entrees[entrees.Count - 1] : null; } }

        public Entree Dessous { get { return entrees.Count > 1 ? entrees[entrees.Count - 2] : null; } }

        public Entree A(int rang)
        {
            if (rang < 0 || rang >= entrees.Count) return null;
            return entrees[rang];
        }

        /// <summary>
        /// Opening always clears the previous stack and records the origin, even when premiere is
        /// null and the list stays empty.
        /// </summary>
        public void Ouvrir(UI2AtelierPresentation.Origine origine, Entree premiere)
        {
            entrees.Clear();
            Origine = origine;
            if (premiere != null) entrees.Add(premiere);
        }

        public void Vider()
        {
            entrees.Clear();
        }

        public void Empiler(Entree entree)
        {
            if (entree != null) entrees.Add(entree);
        }

        /// <summary>
        /// Dépile l'entrée du dessus. Avec <paramref name="sauterLeFormulaire"/>
        /// (confirmation §7.5) un Reçu revient aussi par-dessus le Formulaire
        /// déjà dépilé : retour symbolique à ce qui est juste avant le
        /// formulaire. Retourne false si l'Atelier doit fermer (pile épuisée).
        /// </summary>
        public bool Depiler(bool sauterLeFormulaire = false)
        {
            // The last remaining entry is never popped here; false means going back would close
            // the Atelier, which matches RetourFermeLAtelier.
            if (entrees.Count <= 1) return false;
            Entree depilee = entrees[entrees.Count - 1];
            entrees.RemoveAt(entrees.Count - 1);
            // With the skip flag, a Receipt sitting directly on a Form also removes that Form, so
            // [Arrival, Form, Receipt] pops down to [Arrival].
            if (sauterLeFormulaire && depilee.sorte == Sorte.Recu &&
                entrees.Count > 0 && entrees[entrees.Count - 1].sorte == Sorte.Formulaire)
            {
                // Skipping the Form from under a Receipt can empty the list: if the Form was the
                // last entry left, it is removed as well and false tells the caller the Atelier
                // closes.
                if (entrees.Count <= 1)
                {
                    entrees.RemoveAt(entrees.Count - 1);
                    return false;
                }
                entrees.RemoveAt(entrees.Count - 1);
            }
            return true;
        }

        public void RemplacerLeSommet(Entree entree)
        {
            if (entree == null) return;
            // On an empty list the replacement is added, so a non-null entry always ends up as the
            // top.
            if (entrees.Count == 0)
            {
                entrees.Add(entree);
                return;
            }
            entrees[entrees.Count - 1] = entree;
        }

        /// <summary>
        /// Submit réussi (§5.3) : les entrées surfaces du commerce (Reçu,
        /// Conflit, Formulaire) quittent la pile ; le Dossier nu devient
        /// sommet — jamais deux cartes de Carnet côte à côte.
        /// </summary>
        public void RemplacerLaDemandeParLeDossier(string dossierId, string nomDuDossier)
        {
            // Only the Receipt, Form and Conflict entries at the top are removed; the first entry
            // of any other kind stops the loop, so entries below it stay.
            while (entrees.Count > 0)
            {
                Sorte s = entrees[entrees.Count - 1].sorte;
                if (s != Sorte.Recu && s != Sorte.Formulaire && s != Sorte.Conflit) break;
                entrees.RemoveAt(entrees.Count - 1);
            }
            var entree = new Entree();
            entree.sorte = Sorte.Dossier;
            // Null arguments are stored as empty strings, keeping the non-null default of Entree.
            entree.dossierId = dossierId ?? string.Empty;
            entree.nomDuDossier = nomDuDossier ?? string.Empty;
            entrees.Add(entree);
        }

        /// <summary>Retire le Dossier (ou un Cadeau déjà migré) — Supprimer (§8.2).</summary>
        public bool RetirerLeDossier(string dossierId)
        {
            // The search runs from the top, so with duplicate ids only the most recent Dossier or
            // Cadeau entry is removed.
            for (int i = entrees.Count - 1; i >= 0; i--)
            {
                if (entrees[i].sorte == Sorte.Dossier || entrees[i].sorte == Sorte.Cadeau)
                {
                    if (string.Equals(entrees[i].dossierId, dossierId, StringComparison.Ordinal))
                    {
                        entrees.RemoveAt(i);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Le retour après le sommet fermerait l'Atelier (§1.4).</summary>
        public bool RetourFermeLAtelier { get { return entrees.Count <= 1; } }

        /// <summary>
        /// Terme de la pastille SELON l'entrée d'arrivée (contrat §7.3,
        /// §7.5) : verbe au Reçu et en symétrie, libellé nommé au Dossier.
        /// Quand elle annonce le Dossier, sa valeur porte le nom (le
        /// fonctionnement français du gabarit, décision n°2) ; le chaînon
        /// perdu meurt en silence (§1.4).
        /// </summary>
        public string TermeDuRetour(out string valeur, bool sauterLeFormulaire = false)
        {
            valeur = string.Empty;
            // Index Count - 2 is the entry that going back would reveal; with one entry or none it
            // is negative and the label comes from the origin.
            int idx = entrees.Count - 2; // le sommet est l'Atelier ouvert
            // This applies the same Form skip as Depiler, so the label names the entry that
            // Depiler(true) would actually return to.
            if (sauterLeFormulaire && Sommet != null && Sommet.sorte == Sorte.Recu &&
                idx >= 0 && entrees[idx].sorte == Sorte.Formulaire)
            {
                idx--;
            }
            if (idx < 0) return UI2AtelierPresentation.TermeDOrigine(Origine);
            Entree cible = entrees[idx];
            switch (cible.sorte)
            {
                case Sorte.Arrivee:
                    return "ui2_at_retour_atelier";
                case Sorte.Formulaire:
                    return "ui2_at_retour_ma_demande";
                case Sorte.Recu:
                case Sorte.Conflit:
                    return "ui2_at_retour_ma_demande";
                // Dossier and Cadeau entries land here; the folder name goes out through valeur,
                // and an empty name falls back to the Atelier label.
                default:
                    valeur = cible.nomDuDossier ?? string.Empty;
                    return valeur.Length > 0 ? "ui2_at_retour_mon_dossier" : "ui2_at_retour_atelier";
            }
        }

        /// <summary>Rang d'une entrée Dossier par id (-1 absente).</summary>
        public int RangDuDossier(string dossierId)
        {
            for (int i = entrees.Count - 1; i >= 0; i--)
            {
                if (entrees[i].sorte == Sorte.Dossier &&
                    string.Equals(entrees[i].dossierId, dossierId, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        /// <summary>Pile repliée au rang (depuis la frise) : ce qui suit meurt.</summary>
        public void RevenirAuRang(int rang)
        {
            // This keeps entries 0 through rang; a rang at or above the top leaves the list
            // unchanged, and a negative rang empties it.
            while (entrees.Count > rang + 1 && entrees.Count > 0)
            {
                entrees.RemoveAt(entrees.Count - 1);
            }
        }
    }
}
