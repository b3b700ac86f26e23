/*
 * Finds a character's UI shadow renderers by name prefix, caches them per character, and lets
 * several holders keep one shadow disabled at once. Relever does the scan and DuModele caches its
 * result in releves, rescanning only when the cache looks stale. Tenir and Lacher work as a pair
 * with the same holder: the first Tenir on a renderer records whether it was enabled and disables
 * it, and the Lacher that leaves no living holder restores that state. All state is static and
 * shared by every caller, including the scratch lists tampon and mortes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2OmbreUI
    {
        public const string NomParDefaut = "UICharacterShadow";

        private static readonly List<Releve> releves = new List<Releve>();
        private static readonly Dictionary<Renderer, Tenue> tenues = new Dictionary<Renderer, Tenue>();
        private static readonly List<Renderer> tampon = new List<Renderer>();
        private static readonly List<Renderer> mortes = new List<Renderer>();
        private static readonly List<Renderer> Aucune = new List<Renderer>(0);

        /// <summary>
        /// Clears sortie first, so a null model yields an empty list. A player with a shadow prefab
        /// uses that prefab's name as the prefix; any other character uses NomParDefaut.
        /// </summary>
        public static void Relever(Character modele, List<Renderer> sortie)
        {
            sortie.Clear();
            if (modele == null)
            {
                return;
            }
            var joueur = modele as CharacterPlayer;
            string motif = joueur != null && joueur.uiShadowPrefab != null
                ? joueur.uiShadowPrefab.name
                : NomParDefaut;
            // Includes inactive children, so a shadow that is currently hidden is still found.
            modele.GetComponentsInChildren(true, tampon);
            for (int i = 0; i < tampon.Count; i++)
            {
                Renderer r = tampon[i];
                // This is an ordinal prefix match, so a renderer named "UICharacterShadow(Clone)"
                // matches the default prefix.
                if (r != null && r.name.StartsWith(motif, System.StringComparison.Ordinal))
                {
                    sortie.Add(r);
                }
            }
            // Emptied after use so the shared scratch list keeps no renderer references between
            // calls.
            tampon.Clear();
        }

        /// <summary>
        /// Returns the cached list itself, which a later rescan clears and refills in place.
        /// Callers therefore see updates, and for a null model they get the shared Aucune list,
        /// which must not be modified.
        /// </summary>
        public static List<Renderer> DuModele(Character modele)
        {
            Releve releve = null;
            // Walks backwards so that entries whose character has been destroyed can be removed
            // while searching. This purge runs even when modele is null.
            for (int i = releves.Count - 1; i >= 0; i--)
            {
                Character c = releves[i].modele;
                if (c == null)
                {
                    releves.RemoveAt(i);
                    continue;
                }
                if (c == modele)
                {
                    releve = releves[i];
                }
            }
            if (modele == null)
            {
                return Aucune;
            }
            bool aReleverEncore = releve == null;
            if (releve == null)
            {
                releve = new Releve { modele = modele };
                releves.Add(releve);
            }
            else
            {
                // Any destroyed renderer in the cache forces a rescan.
                for (int i = 0; i < releve.ombres.Count && !aReleverEncore; i++)
                {
                    aReleverEncore = releve.ombres[i] == null;
                }
                if (!aReleverEncore && releve.ombres.Count == 0)
                {
                    // Relevé vide: on ne relève encore que si l'ombre devrait exister (prefab posé côté joueur).
                    var joueur = modele as CharacterPlayer;
                    aReleverEncore = joueur != null && joueur.uiShadowPrefab != null;
                }
            }
            if (aReleverEncore)
            {
                Relever(modele, releve.ombres);
            }
            return releve.ombres;
        }

        /// <summary>
        /// Duplicate holders are ignored, and the enabled state is captured only when the first
        /// hold is taken. A later Tenir therefore never overwrites the state that will be restored.
        /// </summary>
        public static void Tenir(Renderer ombre, Object porteur)
        {
            if (ombre == null || porteur == null)
            {
                return;
            }
            Tenue tenue;
            if (!tenues.TryGetValue(ombre, out tenue))
            {
                // Stale entries are purged only when a new key is about to be added, which keeps
                // the dictionary from growing with destroyed renderers.
                PurgerLesMortes();
                tenue = new Tenue { rendreAuDernier = ombre.enabled };
                tenues.Add(ombre, tenue);
            }
            if (!tenue.porteurs.Contains(porteur))
            {
                tenue.porteurs.Add(porteur);
            }
            if (ombre.enabled)
            {
                ombre.enabled = false;
            }
        }

        public static void Lacher(Renderer ombre, Object porteur)
        {
            Tenue tenue;
            if (ombre == null || !tenues.TryGetValue(ombre, out tenue))
            {
                return;
            }
            tenue.porteurs.Remove(porteur);
            // Destroyed holders are also dropped here, so a shadow whose holders were all
            // destroyed is released by any Lacher call.
            for (int i = tenue.porteurs.Count - 1; i >= 0; i--)
            {
                if (tenue.porteurs[i] == null)
                {
                    tenue.porteurs.RemoveAt(i);
                }
            }
            if (tenue.porteurs.Count > 0)
            {
                return;
            }
            tenues.Remove(ombre);
            // The renderer is re-enabled only if it was enabled when the first hold was taken.
            if (tenue.rendreAuDernier && !ombre.enabled)
            {
                ombre.enabled = true;
            }
        }

        /// <summary>
        /// Counts the living holders without pruning the list.
        /// </summary>
        public static int Porteurs(Renderer ombre)
        {
            Tenue tenue;
            if (ombre == null || !tenues.TryGetValue(ombre, out tenue))
            {
                return 0;
            }
            int vivants = 0;
            for (int i = 0; i < tenue.porteurs.Count; i++)
            {
                if (tenue.porteurs[i] != null)
                {
                    vivants++;
                }
            }
            return vivants;
        }

        private static void PurgerLesMortes()
        {
            // Keys are collected first and removed afterwards, because a Dictionary cannot be
            // modified while it is being enumerated.
            foreach (var paire in tenues)
            {
                if (paire.Key == null)
                {
                    mortes.Add(paire.Key);
                }
            }
            for (int i = 0; i < mortes.Count; i++)
            {
                tenues.Remove(mortes[i]);
            }
            mortes.Clear();
        }

        private sealed class Releve
        {
            public Character modele;
            public readonly List<Renderer> ombres = new List<Renderer>(1);
        }

        private sealed class Tenue
        {
            public bool rendreAuDernier;
            public readonly List<Object> porteurs = new List<Object>(2);
        }
    }
}
