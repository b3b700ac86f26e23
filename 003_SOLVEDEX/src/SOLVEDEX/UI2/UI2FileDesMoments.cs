using System;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    /// La file des moments à montrer.
    public static class UI2FileDesMoments
    {
        /// <summary>
        /// This is shared by every caller for the whole process; ResetForTests is the only thing
        /// that clears the shown keys.
        /// </summary>
        private static readonly List<UI2Moment> file = new List<UI2Moment>();
        // Clés déjà montrées : un moment montré n'est jamais remis en file.
        private static readonly HashSet<string> montres = new HashSet<string>(StringComparer.Ordinal);

        public static int Compte => file.Count;
        public static bool Regarder(out UI2Moment moment)
        {
            if (file.Count == 0) { moment = default; return false; }
            moment = file[0];
            return true;
        }

        public static UI2Moment A(int index) => file[index];

        /// Range par Ordre : ce qui vient de la partie d'abord, puis le reste, les succès à la fin. À ordre égal,
        /// l'ordre d'arrivée. Rien de déjà montré ou déjà en file.
        public static bool Ajouter(UI2Moment moment)
        {
            string cle = moment.Cle;
            // Duplicates are detected by key, so two moments that differ only in fields outside
            // the key count as the same moment.
            if (montres.Contains(cle)) return false;
            for (int i = 0; i < file.Count; i++)
                if (string.Equals(file[i].Cle, cle, StringComparison.Ordinal)) return false;
            int position = file.Count;
            for (int i = 0; i < file.Count; i++)
            {
                // Inserting before the first strictly greater Ordre keeps arrival order within
                // equal ranks, for example [0,1,1,2] plus a 1 gives [0,1,1,1,2].
                if (file[i].Ordre > moment.Ordre) { position = i; break; }
            }
            file.Insert(position, moment);
            return true;
        }

        /// Sort la tête de la file et la compte comme montrée.
        public static bool Prendre(out UI2Moment moment)
        {
            if (!Regarder(out moment)) return false;
            file.RemoveAt(0);
            montres.Add(moment.Cle);
            return true;
        }

        /// Les plus rares au début de la file, `pleins` au plus, du plus rare au moins rare ; les autres suivent
        /// dans l'ordre d'origine. Déterministe.
        public static void MettreLesPlusRaresEnPlein(int pleins)
        {
            // With fewer than two moments nothing is reordered.
            if (file.Count < 2 || pleins <= 0) return;
            bool[] plein = new bool[file.Count];
            var r = new List<UI2Moment>(file.Count);
            for (int k = 0; k < pleins && k < file.Count; k++)
            {
                int meilleur = -1;
                for (int i = 0; i < file.Count; i++)
                    if (!plein[i] && (meilleur < 0 || file[i].rarete > file[meilleur].rarete)) meilleur = i;
                plein[meilleur] = true;
                // Full slots go in the order they are picked, rarest first.
                r.Add(file[meilleur]);
            }
            for (int i = 0; i < file.Count; i++) if (!plein[i]) r.Add(file[i]);
            file.Clear();
            file.AddRange(r);
        }

        /// Vide la file ; ce qui y était compte comme montré.
        public static void Fermer()
        {
            // Closing marks the dropped moments as shown, so they are never added again.
            for (int i = 0; i < file.Count; i++) montres.Add(file[i].Cle);
            file.Clear();
        }

        public static bool PeutSOuvrir(bool rechercheEnCours, bool enPartie)
        {
            return file.Count > 0 && !rechercheEnCours && !enPartie;
        }
        /// <summary>
        /// The queue can open only when it is non-empty, no matchmaking is active or pending, and
        /// no game is in progress.
        /// </summary>
        public static bool PeutSOuvrir() => PeutSOuvrir(UI2Matchmaking.IntentionActive || UI2Matchmaking.Courant != UI2Matchmaking.Etat.Inactif, UI2Toasts.EnPartie);

        /// Empile ce qu'un reçu servi promet ; retourne le nombre ajouté. Rien s'il ne l'est pas.
        public static int AjouterDuRecu(UI2Recus.Recu recu, IList<UI2JalonDeNiveau> jalons, Func<string, UI2Moment> momentDeLObjet)
        {
            int n = 0;
            // An unserved receipt adds nothing, not even level milestones.
            if (!recu.servi) return 0;
            if (jalons != null)
            {
                for (int i = 0; i < jalons.Count; i++)
                {
                    UI2JalonDeNiveau jalon = jalons[i];
                    if (!jalon.verse || jalon.objets == null) continue;
                    for (int k = 0; k < jalon.objets.Count; k++)
                    {
                        UI2Moment moment = momentDeLObjet != null ? momentDeLObjet(jalon.objets[k])
                            : new UI2Moment { objet = jalon.objets[k], rarete = -1 };
                        moment.source = UI2SourceDuMoment.Niveau;
                        moment.niveau = jalon.niveau;
                        // A milestone's baps go only on its first object, so they are counted
                        // once.
                        moment.baps = (k == 0) ? jalon.baps : 0;
                        if (Ajouter(moment)) n++;
                    }
                }
            }
            if (recu.succesEvalues && recu.succesDebloques != null)
                for (int i = 0; i < recu.succesDebloques.Count; i++)
                {
                    var s = recu.succesDebloques[i];
                    if (Ajouter(new UI2Moment { genre = UI2GenreDeMoment.Succes, source = UI2SourceDuMoment.Partie,
                        succes = s.id, succesPalier = s.palier, succesTitres = s.titres, succesLibelles = s.libelles, rarete = -1 })) n++;
                }
            return n;
        }

        public static bool AjouterLeBonusDeReprise(UI2CalendrierRetour.Recu recu, Func<string, UI2Moment> momentDeLObjet)
        {
            // A zero or negative day index means there is no bonus.
            if (recu == null || recu.index <= 0) return false;
            UI2Moment moment;
            if (!string.IsNullOrEmpty(recu.cosmetique))
            {
                moment = momentDeLObjet != null ? momentDeLObjet(recu.cosmetique) : new UI2Moment { objet = recu.cosmetique, rarete = -1 };
                moment.baps = recu.baps;
            }
            else
            {
                // With no cosmetic, the conversion baps are added to the coin moment; with a
                // cosmetic, only the plain baps are shown.
                moment = new UI2Moment { genre = UI2GenreDeMoment.Pieces, rarete = -1, baps = recu.baps + recu.bapsDeConversion };
            }
            moment.source = UI2SourceDuMoment.Reprise;
            moment.jour = recu.index;
            return Ajouter(moment);
        }

        /// Empile les moments du reçu d'achat ; retourne le nombre ajouté.
        public static int AjouterLAchat(UI2RecuDAchat recu)
        {
            if (recu == null) return 0;
            int n = 0;
            var moments = recu.Moments();
            for (int i = 0; i < moments.Count; i++) if (Ajouter(moments[i])) n++;
            return n;
        }

        public static void ResetForTests()
        {
            file.Clear();
            montres.Clear();
        }
    }
}
