/*
 * Chooses the player's creature and two distinct bot creatures for the warm-up room from the
 * published cast. Resoudre builds slug, name and eligibility arrays from the cast catalogue. It
 * finds the player with IndexDeLaCreature or the game manager's fallback index, then draws bots
 * with ChoisirLesBots. It retries up to four times, excluding indexes whose shells are missing or
 * collide. Failures return null with a reason string instead of throwing.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Online;
using Refonte.Hermes;

namespace SOLVEDEX.Echauffement
{
    /// <summary>Composition de la chambre des bots d'échauffement.</summary>
    public static class EchauffementRoster
    {
        public const int NombreDeBots = 2;

        /// <summary>Tire les bots parmi les éligibles, hors joueur et sans doublon. Null si pas assez d'éligibles.</summary>
        public static int[] ChoisirLesBots(int nombreDEntrees, System.Func<int, bool> eligible, int indexDuJoueur, Random hasard)
        {
            if (eligible == null) throw new ArgumentNullException("eligible");
            if (hasard == null) throw new ArgumentNullException("hasard");
            List<int> candidats = new List<int>();
            for (int i = 0; i < nombreDEntrees; i++)
                if (i != indexDuJoueur && eligible(i)) candidats.Add(i);
            if (candidats.Count < NombreDeBots) return null;
            int[] bots = new int[NombreDeBots];
            // Draws without replacement by removing each pick from candidats. E.g. with 5 entries,
            // player 1 and all eligible, candidats is [0,2,3,4]. Next(4)=2 picks 3 and leaves
            // [0,2,4]; Next(3)=0 then picks 0, so bots = [3,0].
            for (int i = 0; i < NombreDeBots; i++)
            {
                int position = hasard.Next(candidats.Count);
                bots[i] = candidats[position];
                candidats.RemoveAt(position);
            }
            return bots;
        }

        /// <summary>Résout une créature par slug ou nom d'affichage, tolérant aux blancs et à la casse ; -1 sinon.</summary>
        public static int IndexDeLaCreature(IList<string> slugs, IList<string> noms, string creature)
        {
            if (string.IsNullOrWhiteSpace(creature) || slugs == null || noms == null) return -1;
            string aChercher = creature.Trim();
            // The loop is bounded by the shorter list, and the first index whose slug or name
            // matches ignoring case wins.
            for (int i = 0; i < slugs.Count && i < noms.Count; i++)
                if (string.Equals(slugs[i], aChercher, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(noms[i], aChercher, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>Résout contre le cast réellement publié ; null avec une raison sans créature éligible ni quatre essais.</summary>
        public static Choix Resoudre(GameManager gameManager, string creatureDuJoueur, Random hasard, out string raison)
        {
            raison = null;
            // Resolution stops unless a game manager with characters exists and
            // HermesCastShells.OwnsArray accepts that array.
            if (gameManager == null || gameManager.characters == null || !HermesCastShells.OwnsArray(gameManager.characters))
            {
                raison = "cast-non-publie";
                return null;
            }
            HermesCastCatalog catalogue = SolvedexRegistreDeContenu.Resoudre<HermesCastCatalog>(
                SolvedexRegistreDeContenu.AdresseDuCatalogueDeCast, "Refonte/HermesCastCatalog");
            // Catalogue entries must line up one to one with gameManager.characters, because the
            // same index is used for both.
            if (catalogue == null || catalogue.entries == null || catalogue.entries.Count != gameManager.characters.Length)
            {
                raison = "catalogue-de-cast-absent";
                return null;
            }
            int nombre = catalogue.entries.Count;
            string[] slugs = new string[nombre];
            string[] noms = new string[nombre];
            bool[] eligibles = new bool[nombre];
            for (int i = 0; i < nombre; i++)
            {
                HermesCastCatalog.Entry entree = catalogue.entries[i];
                slugs[i] = entree != null ? entree.slug ?? string.Empty : string.Empty;
                noms[i] = entree != null ? entree.displayName ?? string.Empty : string.Empty;
                // An entry is eligible only if it is non-null, has a roster prefab path and a
                // non-empty slug, and its slug is not reported as retired by
                // SolvedexContenuRetire.
                eligibles[i] = entree != null
                    && !string.IsNullOrEmpty(entree.rosterPrefabResourcePath)
                    && !string.IsNullOrEmpty(slugs[i])
                    && !SolvedexContenuRetire.CreatureRetiree(slugs[i]);
            }
            int indexDuJoueur = IndexDeLaCreature(slugs, noms, creatureDuJoueur);
            // An unknown or ineligible player creature is replaced by the game manager's fallback
            // index, which is used without an eligibility check.
            if (indexDuJoueur < 0 || !eligibles[indexDuJoueur]) indexDuJoueur = gameManager.IndexDuPersonnageDeRepli();
            Character joueur = CoquilleReelle(indexDuJoueur);
            if (joueur == null)
            {
                raison = "creature-du-joueur-introuvable index=" + indexDuJoueur;
                return null;
            }
            // Un bot dont la coquille est introuvable est écarté pour les essais suivants.
            HashSet<int> ecartes = new HashSet<int>();
            for (int essai = 0; essai < 4; essai++)
            {
                // Each new draw skips the excluded indexes, so a retry cannot pick them again. If
                // exclusions leave fewer than two candidates, the method stops with that reason.
                int[] indexDesBots = ChoisirLesBots(nombre, (i) => eligibles[i] && !ecartes.Contains(i), indexDuJoueur, hasard);
                if (indexDesBots == null)
                {
                    raison = "pas-assez-de-creatures-pour-deux-bots";
                    return null;
                }
                Character[] bots = new Character[indexDesBots.Length];
                bool complet = true;
                for (int i = 0; i < bots.Length; i++)
                {
                    bots[i] = CoquilleReelle(indexDesBots[i]);
                    // A bot is also rejected when its shell is the same object as the player's
                    // shell or as the first bot's shell. Every rejected index of the draw is
                    // excluded before the next draw.
                    if (bots[i] == null || ReferenceEquals(bots[i], joueur)
                        || (i > 0 && ReferenceEquals(bots[i], bots[0])))
                    {
                        ecartes.Add(indexDesBots[i]);
                        complet = false;
                    }
                }
                if (complet) return new Choix { Joueur = joueur, Bots = bots, IndexDuJoueur = indexDuJoueur, IndexDesBots = indexDesBots };
            }
            raison = "coquilles-des-bots-introuvables";
            return null;
        }

        static Character CoquilleReelle(int index)
        {
            Character coquille = HermesCastShells.Resolve(index);
            // Stub shells count as missing, so callers see either a real character or null.
            return coquille == null || HermesCastShells.IsStub(coquille) ? null : coquille;
        }

        /// <summary>
        /// Result of Resoudre: the shells and their cast indexes, with the bots in draw order.
        /// </summary>
        public sealed class Choix
        {
            public Character Joueur;
            public Character[] Bots;
            public int IndexDuJoueur;
            public int[] IndexDesBots;
        }
    }
}
