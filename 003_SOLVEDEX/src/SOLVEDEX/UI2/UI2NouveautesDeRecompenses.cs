/*
 * Tracks which owned rewards a player has already seen, per account, and saves them to a JSON
 * file. Every query passes through Suivre. Suivre needs a backend account id and a served reward
 * state, loads the file once, and swaps the in-memory seen set when the account changes. The first
 * time an account is tracked, everything it owns is marked seen, so only later rewards count as
 * new. Vu adds an id, bumps Version and rewrites the file, and each account's list is capped at
 * 2000 ids, oldest dropped first.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using SOLVEDEX.Online;
using UnityEngine;
namespace SOLVEDEX.UI2;
/// Ligne de base locale des nouveautés de récompenses.
public static class UI2NouveautesDeRecompenses
{
    [Serializable]
    private sealed class FichierWire
    {
        public CompteWire[] comptes;
    }

    [Serializable]
    private sealed class CompteWire
    {
        public string compte;
        public string[] vus;
    }

    public const string Tag = "UI2_NOUVEAUTES";
    public const string NomDuFichier = "recompenses-vues.json";

    /// <summary>
    /// Per-account seen ids in insertion order, oldest first; this is what gets written to disk.
    /// </summary>
    private static readonly Dictionary<string, List<string>> parCompte = new Dictionary<string, List<string>>(StringComparer.Ordinal);
    /// <summary>
    /// Lookup copy of the current account's list, which EstNouveau and the eviction in Ajouter rely
    /// on.
    /// </summary>
    private static readonly HashSet<string> vusDuCompte = new HashSet<string>(StringComparer.Ordinal);
    private static string compteCourant;
    private static bool lu;
    private static bool baseEtablie;
    private static int version;
    private static int versionVue = int.MinValue;

    /// Incrémente quand un vu change ou que l'état est réinitialisé.
    public static int Version => version;

    public static bool EstNouveau(UI2RecompensesDuCompte.Objet o)
    {
        // Default rewards and empty ids are never new, and nothing is new while tracking is
        // unavailable.
        if (o == null || o.DeBase || string.IsNullOrEmpty(o.id)) return false;
        if (!Suivre()) return false;
        return !vusDuCompte.Contains(o.id);
    }

    public static bool EstNouveau(string id)
    {
        return UI2RecompensesDuCompte.TryObjet(id, out UI2RecompensesDuCompte.Objet o) && EstNouveau(o);
    }

    public static bool FamilleANouveau(string kind)
    {
        if (!Suivre()) return false;
        var objets = UI2RecompensesDuCompte.Possedes;
        for (int i = 0; i < objets.Count; i++)
        {
            var o = objets[i];
            // Returns on the first new reward of that kind among owned rewards; an empty list
            // gives false.
            if (o != null && o.kind == kind && EstNouveau(o)) return true;
        }

        return false;
    }

    /// Marque une récompense comme vue; idempotent.
    public static void Vu(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        if (!Suivre()) return;
        // An already seen id returns early, leaving Version unchanged and skipping the file write.
        if (vusDuCompte.Contains(id)) return;
        Ajouter(id);
        version++;
        Ecrire();
    }

    private static void Ajouter(string id)
    {
        vusDuCompte.Add(id);
        // compteCourant is set by the Suivre call preceding every Ajouter.
        if (!parCompte.TryGetValue(compteCourant, out var liste))
        {
            liste = new List<string>();
            parCompte[compteCourant] = liste;
        }

        liste.Add(id);
        const int plafond = 2000;
        // Eviction example: a list of 2003 ids drops its first 3 from both the set and the list.
        if (liste.Count <= plafond) return;
        int aEvacuer = liste.Count - plafond;
        for (int i = 0; i < aEvacuer; i++) vusDuCompte.Remove(liste[i]);
        liste.RemoveRange(0, aEvacuer);
    }

    private static bool Suivre()
    {
        UI2BackendSnapshot s = UI2Stubs.BackendSnapshot;
        string compte = s != null ? s.AccountId : null;
        if (string.IsNullOrEmpty(compte)) return false;
        // No tracking until rewards are served, so the baseline is never built from an incomplete
        // owned list.
        if (UI2RecompensesDuCompte.EtatCourant != UI2RecompensesDuCompte.Etat.Servi) return false;

        if (!lu) Lire();

        if (!string.Equals(compte, compteCourant, StringComparison.Ordinal))
        {
            compteCourant = compte;
            vusDuCompte.Clear();
            // An account counts as established only if the file already holds an entry for it.
            baseEtablie = parCompte.TryGetValue(compte, out List<string> ids);
            if (baseEtablie)
            {
                for (int i = 0; i < ids.Count; i++) vusDuCompte.Add(ids[i]);
            }

            versionVue = int.MinValue;
        }

        // The baseline marks every owned reward as seen. An empty entry is still recorded, so an
        // account that owns nothing is not baselined again after a reload.
        if (!baseEtablie)
        {
            var objets = UI2RecompensesDuCompte.Possedes;
            for (int i = 0; i < objets.Count; i++)
            {
                string id = objets[i]?.id;
                if (!string.IsNullOrEmpty(id) && !vusDuCompte.Contains(id)) Ajouter(id);
            }

            if (!parCompte.ContainsKey(compte)) parCompte[compte] = new List<string>();
            baseEtablie = true;
            versionVue = UI2RecompensesDuCompte.Version;
            // Only the first eight characters of the account id are logged.
            Debug.Log($"[BBBUI2] {Tag} ligne_de_base compte={compte.Substring(0, Math.Min(8, compte.Length))}… vus={vusDuCompte.Count}");
            Ecrire();
        }

        return true;
    }

    /// Chemin du fichier unique des nouveautés vues.
    private static string Chemin()
    {
        // The bench root takes precedence. If the data root throws, the path is null and every
        // write is skipped, leaving state in memory only.
        string racine = RacinePourLesBancs;
        if (string.IsNullOrEmpty(racine))
        {
            try
            {
                racine = SolvedexRacineDeDonnees.Racine;
            }
            catch (Exception)
            {
                return null;
            }
        }

        return string.IsNullOrEmpty(racine) ? null : Path.Combine(racine, NomDuFichier);
    }

    private static void Lire()
    {
        // Set before reading, so a missing or unreadable file is not retried on every call.
        lu = true;
        parCompte.Clear();
        string chemin = Chemin();
        if (chemin == null || !File.Exists(chemin)) return;
        try
        {
            FichierWire w = UnityEngine.JsonUtility.FromJson<FichierWire>(File.ReadAllText(chemin));
            if (w == null || w.comptes == null) return;
            for (int i = 0; i < w.comptes.Length; i++)
            {
                CompteWire e = w.comptes[i];
                if (e == null || string.IsNullOrEmpty(e.compte)) continue;
                var ids = new List<string>();
                if (e.vus != null)
                {
                    // Empty ids in the file are skipped.
                    for (int j = 0; j < e.vus.Length; j++) if (!string.IsNullOrEmpty(e.vus[j])) ids.Add(e.vus[j]);
                }

                parCompte[e.compte] = ids;
            }
        }
        catch (Exception ex)
        {
            // An unreadable file is treated as empty, so each account gets a fresh baseline.
            Debug.LogWarning($"[BBBUI2] {Tag} lecture=illisible erreur={ex.GetType().Name} consequence=ligne-de-base-neuve");
            parCompte.Clear();
        }
    }

    private static void Ecrire()
    {
        string chemin = Chemin();
        if (chemin == null) return;
        try
        {
            FichierWire w = new FichierWire { comptes = new CompteWire[parCompte.Count] };
            int i = 0;
            foreach (KeyValuePair<string, List<string>> kv in parCompte)
            {
                w.comptes[i++] = new CompteWire { compte = kv.Key, vus = kv.Value.ToArray() };
            }

            string dossier = Path.GetDirectoryName(chemin);
            if (!string.IsNullOrEmpty(dossier) && !Directory.Exists(dossier)) Directory.CreateDirectory(dossier);
            // Writing to a .tmp sibling first means an exception during serialisation or writing
            // leaves the existing file as it was.
            string tmp = chemin + ".tmp";
            File.WriteAllText(tmp, UnityEngine.JsonUtility.ToJson(w));
            if (File.Exists(chemin)) File.Delete(chemin);
            File.Move(tmp, chemin);
        }
        catch (Exception ex)
        {
            // A failed write is only logged; in-memory state is kept for the session.
            Debug.LogWarning($"[BBBUI2] {Tag} ecriture=echec erreur={ex.GetType().Name} consequence=memoire-de-session-seulement");
        }
    }

    public static void OublierPourLesBancs()
    {
        parCompte.Clear();
        vusDuCompte.Clear();
        compteCourant = null;
        // Clearing lu and baseEtablie forces the next Suivre to reread the file, and the Version
        // bump tells observers to refresh.
        lu = false;
        baseEtablie = false;
        version++;
    }

    /// Marque nouvelles les récompenses nommées, pour les bancs.
    public static void MarquerNouveauxPourLesPlanches(IEnumerable<string> ids)
    {
        // Ids are removed from the in-memory set only and nothing is written, so they show as new
        // until the account changes or the file is reread. Version is bumped even if no id was
        // present.
        if (!Suivre() || ids == null) return;
        foreach (string id in ids)
            vusDuCompte.Remove(id);
        version++;
    }

    /// Racine de repli des bancs; si elle est vide, SolvedexRacineDeDonnees fournit la racine.
    public static string RacinePourLesBancs;
}
