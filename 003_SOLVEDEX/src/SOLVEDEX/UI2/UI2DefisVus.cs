/*
 * Tracks which finished challenges the player has already seen, so unseen finishes can be counted
 * per cadence and in total. A challenge is keyed by its clef and periode; with an account the keys
 * go to a per-account local memory store, without one to a static set kept only in memory.
 * Challenges are read per cadence from UI2Progression.Fournisseur. MarquerLaCadence records every
 * finished, unseen one and writes the store once if anything changed. Version adds both sources'
 * counters so callers can notice a change from either.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les défis finis que le joueur a déjà vus, pour compter ceux qu'il n'a pas encore
    /// ouverts. Gardés par compte ; sans compte, en mémoire seulement.
    /// </summary>
    public static class UI2DefisVus
    {
        public const string Tag = "UI2_DEFIS_VUS";

        public const string NomDuFichier = "defis-vus.json";

        public const int Max = 96;

        private static readonly UI2MemoireLocaleParCompte memoire
            = new UI2MemoireLocaleParCompte(NomDuFichier, Max, Tag);

        private static readonly HashSet<string> vusSansCompte = new HashSet<string>();
        /// <summary>
        /// Raised on each new key added without an account and on reset, so Version moves even
        /// though the static set has no version of its own.
        /// </summary>
        private static int versionSansCompte;
        private static readonly UI2Progression.Cadence[] Cadences =
        {
            UI2Progression.Cadence.Quotidien,
            UI2Progression.Cadence.Hebdomadaire,
            UI2Progression.Cadence.Saison,
        };

        public static UI2MemoireLocaleParCompte Memoire
        {
            get { return memoire; }
        }

        public static int Version
        {
            get { return memoire.Version + versionSansCompte; }
        }

        public static string Cle(UI2Progression.Defi defi)
        {
            // Null parts become empty. The period is part of the key, so the same clef in a new
            // period counts as unseen again: "x" in "p2" gives "x|p2".
            return (defi.clef ?? string.Empty) + "|" + (defi.periode ?? string.Empty);
        }

        public static bool Termine(UI2Progression.Defi defi)
        {
            // When autoritaire is set, only complete decides. Otherwise progress must reach a
            // positive target: 5 of 5 is finished, and a target of 0 never is.
            if (defi.autoritaire)
            {
                return defi.complete;
            }
            return defi.cible > 0 && defi.courant >= defi.cible;
        }

        /// <summary>Un défi sans clef n'est jamais compté comme vu.</summary>
        public static bool Vu(UI2Progression.Defi defi)
        {
            if (string.IsNullOrEmpty(defi.clef))
            {
                return false;
            }
            string compte = UI2RecentsDeLaCollection.Compte();
            string cle = Cle(defi);
            // The account is looked up on every call, so the answer follows whichever account is
            // current.
            return compte == null ? vusSansCompte.Contains(cle) : memoire.Contient(compte, cle);
        }

        public static void MarquerLaCadence(UI2Progression.Cadence cadence)
        {
            IList<UI2Progression.Defi> defis;
            if (!Servis(cadence, out defis))
            {
                return;
            }
            string compte = UI2RecentsDeLaCollection.Compte();
            bool changement = false;
            for (int i = 0; i < defis.Count; i++)
            {
                UI2Progression.Defi defi = defis[i];
                // Keyless, unfinished and already-seen challenges are skipped; keyless ones could
                // never be read back as seen anyway.
                if (string.IsNullOrEmpty(defi.clef) || !Termine(defi) || Vu(defi))
                {
                    continue;
                }
                if (compte == null)
                {
                    if (vusSansCompte.Add(Cle(defi)))
                    {
                        versionSansCompte++;
                    }
                    continue;
                }
                // Results are combined so the store is written once at the end rather than once
                // per challenge.
                changement |= memoire.Ranger(compte, Cle(defi), true, false);
            }
            if (changement)
            {
                memoire.Ecrire();
            }
        }

        public static int FinisNonVusDe(UI2Progression.Cadence cadence)
        {
            IList<UI2Progression.Defi> defis;
            // With no provider or a failed read, the cadence counts zero.
            if (!Servis(cadence, out defis))
            {
                return 0;
            }
            int n = 0;
            for (int i = 0; i < defis.Count; i++)
            {
                if (Termine(defis[i]) && !Vu(defis[i]))
                {
                    n++;
                }
            }
            return n;
        }

        public static int FinisNonVus
        {
            get
            {
                int n = 0;
                // Only the three cadences in Cadences are summed.
                for (int c = 0; c < Cadences.Length; c++)
                {
                    n += FinisNonVusDe(Cadences[c]);
                }
                return n;
            }
        }

        private static bool Servis(UI2Progression.Cadence cadence, out IList<UI2Progression.Defi> defis)
        {
            // Cleared first so the out value is defined when the provider is missing.
            defis = null;
            return UI2Progression.Fournisseur != null
                && UI2Progression.Fournisseur.TryLireDefis(cadence, out defis)
                && defis != null;
        }
        public static void OublierPourLesBancs()
        {
            // Clears both the account store and the static set; the increment makes Version change
            // even when the set was already empty.
            memoire.Oublier();
            vusSansCompte.Clear();
            versionSansCompte++;
        }
    }
}
