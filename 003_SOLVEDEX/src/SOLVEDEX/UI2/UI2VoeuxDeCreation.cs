/*
 * Keeps a per-account JSON record on disk of creation wishes, so that a wish that was sent can
 * still be shown after a restart. Noter, Lire, Oublier and GarderSeulement return early unless
 * Arme is true. Otherwise they load the whole file once into the static fichier through CasierDe
 * or Charger, change one account's Casier and rewrite the whole file through Sauver. Entries older
 * than JoursDeGarde are dropped when the file loads and again on Noter and Lire.
 * DeclarerLaRacinePourLesBancs and ResetForTests clear the cached file, so the next call reads it
 * again from the root then in force.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX.UI2
{
/// <summary>
/// Mémoire locale des voeux de création. Le serveur confirme la réception, mais il ne renvoie pas
/// encore le statut par le même chemin restart-safe que l'acquisition de skins. Ce miroir permet donc
/// d'afficher « Voeu enregistré » sans faux optimisme ni collision d'icônes de dons.
/// </summary>
public static class UI2VoeuxDeCreation
{
    public const string Tag = "UI2_VOEUX_CREATION";
    public const string NomDuFichier = "ui2-creations-voeux.json";

    // 0 est envoyé aux clients anciens, une semaine aux clients qui comprennent le serveur. Le miroir
    // vit trente jours pour couvrir cette fenêtre sans promettre une date de boutique.
    public const int JoursDeGarde = 30;
    /// <summary>
    /// Purger keeps this cap by removing from the front of the list, which holds the oldest entries
    /// added.
    /// </summary>
    public const int EntreesParCompte = 20;
    public const int LongueurMaximale = 1000;

    [Serializable]
    public sealed class Entree
    {
        public string creationId = string.Empty;
        public string voeu = string.Empty;
        public int palier;
        public int sujet;
        public string categorie = string.Empty;
        /// <summary>
        /// Unix time in seconds, as the caller gives it; PurgerLeCasier measures its age against
        /// the current time.
        /// </summary>
        public double envoye;
    }

    [Serializable]
    private sealed class Casier
    {
        public string compte = string.Empty;
        public List<Entree> entrees = new List<Entree>();
    }

    [Serializable]
    private sealed class Fichier
    {
        public List<Casier> comptes = new List<Casier>();
    }

    /// <summary>
    /// Null means the file is not yet loaded; Charger fills it on first use.
    /// </summary>
    private static Fichier fichier;
    private static string racineDeclaree;

    public static void DeclarerLaRacinePourLesBancs(string racine)
    {
        // An empty root counts as none, so Arme falls back to Application.isPlaying. Nulling
        // fichier makes the next call load from the new root.
        racineDeclaree = string.IsNullOrEmpty(racine) ? null : racine;
        fichier = null;
    }

    public static bool Arme { get { return Application.isPlaying || racineDeclaree != null; } }

    public static void Noter(string compte, string creationId, string voeu,
                             UI2Creation.Palier palier, UI2Creation.Sujet sujet, string categorie,
                             double maintenantUnix)
    {
        string nettoye = (voeu ?? string.Empty).Trim();
        // A wish that is empty or only whitespace is ignored after trimming.
        if (!Arme || string.IsNullOrEmpty(compte) || string.IsNullOrEmpty(creationId) || nettoye.Length == 0)
            return;
        if (nettoye.Length > LongueurMaximale) nettoye = nettoye.Substring(0, LongueurMaximale);
        Casier casier = CasierDe(compte);
        // Noting the same creationId again replaces the old entry (ordinal match). The new entry
        // goes to the end of the list, so the cap treats it as the newest.
        casier.entrees.RemoveAll(e => string.Equals(e.creationId, creationId, StringComparison.Ordinal));
        casier.entrees.Add(new Entree()
        {
            creationId = creationId,
            voeu = nettoye,
            palier = (int)palier,
            sujet = (int)sujet,
            categorie = categorie ?? string.Empty,
            envoye = maintenantUnix
        });
        // With 21 entries after the add and none expired, the one at index 0 is removed before the
        // save.
        Purger(casier, maintenantUnix);
        Sauver();
    }

    public static Entree Lire(string compte, string creationId, double maintenantUnix)
    {
        if (!Arme || string.IsNullOrEmpty(compte) || string.IsNullOrEmpty(creationId)) return null;
        Casier casier = CasierDe(compte);
        // A read can write the file, but only when something expired.
        if (PurgerLeCasier(casier, maintenantUnix)) Sauver();
        for (int i = 0; i < casier.entrees.Count; i++)
            if (string.Equals(casier.entrees[i].creationId, creationId, StringComparison.Ordinal))
                return casier.entrees[i];
        return null;
    }

    public static void Oublier(string compte, string creationId)
    {
        if (!Arme || string.IsNullOrEmpty(compte) || string.IsNullOrEmpty(creationId)) return;
        // The file is rewritten only when an entry was actually removed.
        if (CasierDe(compte).entrees.RemoveAll(e => string.Equals(e.creationId, creationId, StringComparison.Ordinal)) > 0) Sauver();
    }

    /// <summary>
    /// Actions persistantes comptables seulement. Le serveur reste mémoire-seule pour l'instant ; une
    /// relance de machine doit donc retrouver un miroir strictement limité au compte qui vient de prouver
    /// son identité. Les intentions courtes (panier, soutien temporaire) ne passent jamais ici.
    /// </summary>
    public static void GarderSeulement(string compte)
    {
        if (!Arme) return;
        Charger();
        // Les expirations locales déjà lues sont purgées avant cet appel, donc un compte reconvoqué
        // perd lui aussi son cache court prévu jusqu'à sa prochaine lecture.
        int avant = fichier.comptes.Count;
        // A null or empty compte removes every account. Otherwise only the exact ordinal match
        // stays, and its entries are not purged here.
        fichier.comptes.RemoveAll(c => !string.Equals(c.compte, compte ?? string.Empty, StringComparison.Ordinal) || string.IsNullOrEmpty(compte));
        if (fichier.comptes.Count != avant)
        {
            Sauver();
            Debug.Log("[BBBUI2] " + Tag + " voeux effaces comptes=" + (avant - fichier.comptes.Count));
        }
    }

    private static void Purger(Casier casier, double maintenantUnix)
    {
        PurgerLeCasier(casier, maintenantUnix);
        while (casier.entrees.Count > EntreesParCompte) casier.entrees.RemoveAt(0);
    }

    private static bool PurgerLeCasier(Casier casier, double maintenantUnix)
    {
        // 30 × 86,400 = 2,592,000 seconds. The test is strictly greater than, so an entry exactly
        // 30 days old is kept.
        const double secondes = JoursDeGarde * 24.0 * 60.0 * 60.0;
        return casier.entrees.RemoveAll(e => maintenantUnix - e.envoye > secondes) > 0;
    }

    private static Casier CasierDe(string compte)
    {
        Charger();
        for (int i = 0; i < fichier.comptes.Count; i++)
            if (string.Equals(fichier.comptes[i].compte, compte, StringComparison.Ordinal)) return fichier.comptes[i];
        // An unknown account gets an empty Casier in memory only. It reaches disk with the next
        // Sauver.
        Casier nouveau = new Casier() { compte = compte };
        fichier.comptes.Add(nouveau);
        return nouveau;
    }

    private static string Chemin
    {
        get
        {
            try
            {
                // A declared root wins. Any exception while resolving the root gives an empty
                // path, which turns off both loading and saving.
                string racine = racineDeclaree ?? SolvedexRacineDeDonnees.Racine;
                return string.IsNullOrEmpty(racine) ? string.Empty : Path.Combine(racine, NomDuFichier);
            }
            catch (Exception) { return string.Empty; }
        }
    }

    private static void Charger()
    {
        if (fichier != null) return;
        fichier = new Fichier();
        string chemin = Chemin;
        // A missing file leaves the fresh, empty registry in place.
        if (chemin.Length == 0 || !File.Exists(chemin)) return;
        try
        {
            Fichier lu = JsonUtility.FromJson<Fichier>(File.ReadAllText(chemin, new UTF8Encoding(false)));
            if (lu != null && lu.comptes != null)
            {
                // The parsed data is used only if it has a comptes list. Null Casier slots are
                // skipped by the purge below.
                fichier = lu;
                double maintenant = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
                bool purge = false;
                for (int i = 0; i < fichier.comptes.Count; i++)
                {
                    if (fichier.comptes[i] == null || fichier.comptes[i].entrees == null) continue;
                    purge |= PurgerLeCasier(fichier.comptes[i], maintenant);
                }
                // Sauver works here because fichier is already set to the loaded data.
                if (purge) Sauver();
            }
        }
        catch (Exception ex)
        {
            // A read or parse failure is logged, not thrown, and the registry stays empty.
            Debug.LogWarning("[BBBUI2] " + Tag + " registre illisible consequence=registre-vide erreur=" + ex.GetType().Name);
        }
    }

    private static void Sauver()
    {
        string chemin = Chemin;
        if (fichier == null || chemin.Length == 0) return;
        try
        {
            string dossier = Path.GetDirectoryName(chemin);
            if (!string.IsNullOrEmpty(dossier)) Directory.CreateDirectory(dossier);
            // The JSON is written to a .tmp file first, then the old file is deleted and the
            // temporary one moved into its place. Failures are only logged.
            string temp = chemin + ".tmp";
            File.WriteAllText(temp, JsonUtility.ToJson(fichier), new UTF8Encoding(false));
            if (File.Exists(chemin)) File.Delete(chemin);
            File.Move(temp, chemin);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[BBBUI2] " + Tag + " registre non ecrit erreur=" + ex.GetType().Name);
        }
    }

    public static void ResetForTests()
    {
        // Clears both the cache and the declared root, so the next call reloads from the default
        // data root.
        fichier = null;
        racineDeclaree = null;
    }
}
}
