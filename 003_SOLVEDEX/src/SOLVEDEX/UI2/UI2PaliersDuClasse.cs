using System.Collections.Generic;
using UnityEngine;
using SOLVEDEX.Online;

namespace SOLVEDEX.UI2
{
    // Les six paliers du classement : la clé serveur, le nom, l'encre, le seuil et l'emblème.
    public static class UI2PaliersDuClasse
    {
        public const string TagSeuilDivergent = "UI2_PALIERS_SEUIL_DIVERGENT";
        public const string PrefixeEmbleme = "UI2_Embleme_Palier_";
        public const string SuffixePetit = "_Petit";

        // Les termes de la clé du terme, dans l'ordre du tableau.
        public static readonly string[] TermesDesProduits =
        {
            "ui2_economie_rang_leaf",
            "ui2_economie_rang_coral",
            "ui2_economie_rang_jade",
            "ui2_economie_rang_emerald",
            "ui2_economie_rang_master",
            "ui2_economie_rang_legend",
        };

        // Les seuils du contrat. L'hôte sert les siens ; quand ils divergent, l'hôte
        // tranche — on trace une fois, on ne refuse pas.
        static readonly int[] SeuilsDuContrat = { 100, 600, 1000, 1400, 1800, 2400 };

        /// <summary>
        /// Each canonical key is logged once per session; a key leaves this set only through
        /// OublierPourLesBancs, so a repeated divergence never floods the log.
        /// </summary>
        static readonly HashSet<string> divergencesTracees = new HashSet<string>();

        public static int Indice(string cle)
        {
            // Every lookup in this class goes through this index; a negative result means the key
            // is not a served tier and each member then returns its empty value.
            return UI2LeaderboardRow.PalierDeLaCleServeur(cle);
        }

        public static string Cle(string cle)
        {
            int i = Indice(cle);
            // Returns the canonical server key rather than the key passed in, so names and sprite
            // names are always built from the same spelling.
            return i < 0 ? string.Empty : UI2LeaderboardRow.ClesDePalierServeur[i];
        }

        // Palier non reconnu : chaîne vide.
        public static string Nom(string cle, string langue)
        {
            string reconnu = Cle(cle);
            return reconnu.Length == 0
                ? string.Empty
                : UI2Strings.Resolve("ui2_ecrin_palier_" + reconnu, langue, string.Empty);
        }

        // Le terme du produit du palier, dans la langue du joueur.
        public static string NomDuProduit(string cle, string langue)
        {
            int i = Indice(cle);
            return i < 0 ? string.Empty : UI2Strings.Resolve(TermesDesProduits[i], langue, string.Empty);
        }

        public static Color Encre(string cle)
        {
            int i = Indice(cle);
            // Indexes EncreDuPalier by the same tier index as the keys, so that table must keep
            // the tier order of the keys.
            return i < 0 ? UI2Clair.Encre : UI2Clair.Profil9.EncreDuPalier[i];
        }

        // Le seuil affiché : celui du contrat, ou celui de l'hôte s'il en sert un.
        public static int Seuil(string cle, int servi = -1)
        {
            int i = Indice(cle);
            if (i < 0)
            {
                return -1;
            }

            int table = SeuilsDuContrat[i];
            // A negative served value means the host sent none; an equal value takes the table
            // path and is never logged.
            if (servi < 0 || servi == table)
            {
                return table;
            }

            string canonique = UI2LeaderboardRow.ClesDePalierServeur[i];
            if (divergencesTracees.Add(canonique))
            {
                Debug.Log("[BBBUI2] " + TagSeuilDivergent + " cle=" + canonique + " servi=" + servi
                    + " table=" + table);
            }

            // The host wins on divergence: the served threshold is shown, never refused.
            return servi;
        }

        // Le nom du sprite de l'emblème, grand ou petit ; null si la clé n'est pas un palier servi.
        public static string SpriteGrand(string cle)
        {
            string reconnu = Cle(cle);
            return reconnu.Length == 0 ? null : PrefixeEmbleme + reconnu;
        }

        public static string SpritePetit(string cle)
        {
            string reconnu = Cle(cle);
            return reconnu.Length == 0 ? null : PrefixeEmbleme + reconnu + SuffixePetit;
        }

        // La bonne résolution pour la taille dessinée ; null si le tableau manque.
        public static Sprite Sprite(Sprite[] grands, Sprite[] petits, string cle, float tailleALaReference)
        {
            int i = Indice(cle);
            // Below 48 reference units the small emblems are used, 48 and above the large ones; a
            // missing or short bank gives null, never an out-of-range index.
            Sprite[] banque = tailleALaReference < 48f ? petits : grands;
            return i >= 0 && banque != null && i < banque.Length ? banque[i] : null;
        }

        // Les bancs d'essai oublient les divergences déjà tracées.
        public static void OublierPourLesBancs()
        {
            divergencesTracees.Clear();
        }
    }
}
