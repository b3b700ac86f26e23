/*
 * Keeps small lists of strings per key, loaded from a JSON file the first time they are read and
 * saved back as one JSON file that replaces the previous one. UI2MemoireLocaleParCompte holds the
 * lists and their size cap. Ranger either moves a value to the front or appends it if absent, and
 * bumps Version only when a list really changes. UI2RecentsDeLaCollection keeps one shared
 * instance and stores, for each account and family, the most recent ids first, up to 10.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Mémoire locale minimaliste de listes par clé. Un fichier dans
    /// RacinePourLesBancs si elle est injectée, sinon dans SolvedexRacineDeDonnees.
    /// Lecture paresseuse, raz explicite et écriture via un fichier temporaire ;
    /// jamais stockée dans PlayerPrefs.
    /// </summary>
    public sealed class UI2MemoireLocaleParCompte
    {
        private readonly string nomDuFichier;
        private readonly int max;
        private readonly string tag;
        private readonly Dictionary<string, List<string>> listes =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);

        /// <summary>
        /// False until Assurer has loaded the file. Oublier resets it so that the next access
        /// reloads from disk.
        /// </summary>
        private bool lu;

        public UI2MemoireLocaleParCompte(string nomDuFichier, int max, string tag)
        {
            this.nomDuFichier = nomDuFichier;
            // The cap is at least 1, so a max of 0 or below behaves as 1.
            this.max = Math.Max(1, max);
            this.tag = tag;
        }

        /// <summary>Racine injectée (bancs).</summary>
        public string RacinePourLesBancs;

        public int Version { get; private set; }

        public IList<string> Liste(string cle)
        {
            Assurer();
            List<string> liste;
            // Returns the stored list instance itself, not a copy. An empty key or an unknown key
            // yields an empty array.
            return string.IsNullOrEmpty(cle) || !listes.TryGetValue(cle, out liste)
                ? (IList<string>)Array.Empty<string>() : liste;
        }

        public bool Contient(string cle, string valeur)
        {
            Assurer();
            List<string> liste;
            return !string.IsNullOrEmpty(cle) && !string.IsNullOrEmpty(valeur)
                && listes.TryGetValue(cle, out liste) && liste.Contains(valeur);
        }

        /// <summary>Range une valeur en tête (déplacée si elle est ailleurs)
        /// ou en fin si elle est absente (enTete=false). Renvoie true
        /// uniquement si la liste a changé.</summary>
        public bool Ranger(string cle, string valeur, bool enTete, bool ecrire = true)
        {
            if (string.IsNullOrEmpty(cle) || string.IsNullOrEmpty(valeur))
                return false;
            Assurer();
            List<string> liste;
            if (!listes.TryGetValue(cle, out liste))
            {
                liste = new List<string>();
                listes[cle] = liste;
            }

            // IndexOf is -1 when the value is absent. Both branches below rely on this to tell a
            // move from an insertion.
            int index = liste.IndexOf(valeur);
            if (enTete)
            {
                // Front insertion with max 3: [a,b,c] plus d becomes [d,a,b,c], then trimmed to
                // [d,a,b], dropping the oldest at the end. Inserting b instead gives [b,a,c].
                if (index == 0)
                    return false;
                if (index > 0)
                    liste.RemoveAt(index);
                liste.Insert(0, valeur);
                if (liste.Count > max)
                    liste.RemoveRange(max, liste.Count - max);
            }
            else
            {
                // Appending ignores values already present. A full list [a,b,c] plus d drops from
                // the front and gives [b,c,d].
                if (index >= 0)
                    return false;
                liste.Add(valeur);
                if (liste.Count > max)
                    liste.RemoveRange(0, liste.Count - max);
            }

            // Only reached on a real change, so readers can compare Version to detect updates.
            Version++;
            // Passing ecrire false lets a caller batch several Ranger calls and finish with a
            // single Ecrire.
            if (ecrire)
                Ecrire();
            return true;
        }

        public void Ecrire()
        {
            string chemin = Chemin();
            // With no usable root nothing is written, and the lists live only for the session.
            if (chemin == null)
                return;
            try
            {
                FichierWire fichier = new FichierWire { listes = new ListeWire[listes.Count] };
                int index = 0;
                foreach (KeyValuePair<string, List<string>> entree in listes)
                {
                    fichier.listes[index++] = new ListeWire
                    {
                        cle = entree.Key,
                        valeurs = entree.Value.ToArray(),
                    };
                }

                string dossier = Path.GetDirectoryName(chemin);
                if (!string.IsNullOrEmpty(dossier) && !Directory.Exists(dossier))
                    Directory.CreateDirectory(dossier);
                // The JSON goes to a .tmp file first, so a failure while writing it leaves the
                // previous file untouched. The delete then move only runs after the write has
                // succeeded.
                string temporaire = chemin + ".tmp";
                File.WriteAllText(temporaire, JsonUtility.ToJson(fichier));
                if (File.Exists(chemin))
                    File.Delete(chemin);
                File.Move(temporaire, chemin);
            }
            catch (Exception erreur)
            {
                // Any IO or serialization error is only logged. The in-memory lists stay as they
                // were.
                Debug.LogWarning("[BBBUI2] " + tag + " ecriture=echec erreur=" + erreur.GetType().Name +
                                 " consequence=memoire-de-session-seulement");
            }
        }

        /// <summary>Raz explicite ou changement de compte.</summary>
        public void Oublier()
        {
            // Clearing alone would leave lu true, so lu is reset as well to force a reload on the
            // next access.
            listes.Clear();
            lu = false;
            Version++;
        }

        private void Assurer()
        {
            if (lu)
                return;
            // Set before reading, so a missing or unreadable file is not retried on every call.
            lu = true;
            listes.Clear();
            string chemin = Chemin();
            if (chemin == null || !File.Exists(chemin))
                return;
            try
            {
                FichierWire fichier = JsonUtility.FromJson<FichierWire>(File.ReadAllText(chemin));
                for (int index = 0; fichier != null && fichier.listes != null && index < fichier.listes.Length; index++)
                {
                    ListeWire liste = fichier.listes[index];
                    if (liste == null || string.IsNullOrEmpty(liste.cle))
                        continue;
                    List<string> bornee = new List<string>();
                    // Empty and duplicate values are dropped, keeping the first occurrence. The
                    // list is not trimmed to max here; trimming happens on the next Ranger that
                    // changes it.
                    for (int item = 0; liste.valeurs != null && item < liste.valeurs.Length; item++)
                        if (!string.IsNullOrEmpty(liste.valeurs[item]) && !bornee.Contains(liste.valeurs[item]))
                            bornee.Add(liste.valeurs[item]);
                    listes[liste.cle] = bornee;
                }
            }
            catch (Exception erreur)
            {
                Debug.LogWarning("[BBBUI2] " + tag + " lecture=illisible erreur=" + erreur.GetType().Name + " consequence=memoire-neuve");
                // An unreadable file gives an empty memory. The file is only replaced at the next
                // Ecrire.
                listes.Clear();
            }
        }

        private string Chemin()
        {
            string racine = RacinePourLesBancs;
            if (string.IsNullOrEmpty(racine))
            {
                // An exception while reading the data root is treated the same as having no root.
                try { racine = SolvedexRacineDeDonnees.Racine; }
                catch (Exception) { return null; }
            }
            return string.IsNullOrEmpty(racine) ? null : Path.Combine(racine, nomDuFichier);
        }

        [Serializable]
        private sealed class FichierWire { public ListeWire[] listes; }

        [Serializable]
        private sealed class ListeWire
        {
            public string cle;
            public string[] valeurs;
        }
    }

    public static class UI2RecentsDeLaCollection
    {
        public const string Tag = "UI2_RECENTS";
        public const string NomDuFichier = "collection-recents.json";
        public const int Max = 10;
        private static readonly UI2MemoireLocaleParCompte memoire =
            new UI2MemoireLocaleParCompte(NomDuFichier, Max, Tag);

        /// <summary>Accès au service local injecté en tests sans déplacer l'API publique.</summary>
        public static UI2MemoireLocaleParCompte Memoire { get { return memoire; } }

        /// <summary>Compte de rattrapage quand aucun snapshot n'en fournit.</summary>
        public static string CompteDesBancs;

        public static int Version { get { return memoire.Version; } }

        public static void Retenir(string famille, string id)
        {
            string compte = Compte();
            if (compte == null || string.IsNullOrEmpty(famille) || string.IsNullOrEmpty(id))
                return;
            // The key joins account and family with "|", so each account has its own list per
            // family. The id moves to the front, capped at Max.
            memoire.Ranger(compte + "|" + famille, id, enTete: true);
        }

        public static List<string> De(string famille, int nombre)
        {
            List<string> sorties = new List<string>();
            string compte = Compte();
            if (compte == null || string.IsNullOrEmpty(famille))
                return sorties;
            IList<string> liste = memoire.Liste(compte + "|" + famille);
            // Copies at most nombre ids, most recent first. A nombre of 0 or less returns an empty
            // list.
            for (int index = 0; index < liste.Count && sorties.Count < nombre; index++)
                sorties.Add(liste[index]);
            return sorties;
        }

        /// <summary>Compte du snapshot, sinon le compte de rattrapage.</summary>
        public static string Compte()
        {
            UI2BackendSnapshot donnees = UI2Stubs.BackendSnapshot;
            string compte = donnees != null ? donnees.AccountId : null;
            // An empty AccountId falls back to CompteDesBancs. If that is null, callers record and
            // return nothing.
            if (!string.IsNullOrEmpty(compte))
                return compte;
            return CompteDesBancs;
        }
    }
}
