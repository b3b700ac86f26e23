/*
 * Lists saved replay GIFs from a folder under the user's Documents and turns each path into an
 * Entree holding its name, size and a timestamp read from the file name. Lister returns the list
 * given to DeclarerPourLesBancs when one is set, until ResetForTests clears it. Otherwise it scans
 * the disk and sorts the results. An empty profile, a missing folder or an unreadable folder all
 * give an empty list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
namespace SOLVEDEX.UI2 {
  public static class UI2Replays {
    public const string PrefixeDeFichier = "BoomerangFu-";
    public const string Extension = ".gif";
    /// <summary>
    /// The pattern is 18 characters long, and TryLireHorodatage checks this length before parsing.
    /// </summary>
    public const string FormatHorodatage = "yyyyMMddHHmmssffff";
    public const string NomDuDossier = "BoomerangFuReplays";
    public const string CapaciteRelecture = "replay_playback";
    public const string CapaciteFavori = "replay_favourite";
    public const string ListeTag = "UI2_REPLAYS_LISTE";
    public const string LectureImpossibleTag = "UI2_REPLAYS_DOSSIER_ILLISIBLE";
    /// <summary>
    /// The screen shows at most this many rows and counts the rest as hidden in its footer.
    /// </summary>
    public const int MaximumAffiche = 5;
    /// <summary>
    /// While true, UI2ReplaysScreen shows its under-construction state and never calls Lister.
    /// </summary>
    public static readonly bool ModeEnConstruction = true;
    public struct Entree {
      public string fichier;
      public DateTime horodatage;
      public bool horodatageLisible;
      public long octets;
    }
    /// <summary>
    /// Gives an empty string when the Documents path cannot be resolved, and Lister treats that the
    /// same as a missing folder.
    /// </summary>
    public static string Dossier {
      get {
        try {
          return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), NomDuDossier);
        } catch (Exception) {
          return string.Empty;
        }
      }
    }
    /// <summary>
    /// When non-null, Lister returns this list exactly as given, without sorting or logging it.
    /// </summary>
    static IList<Entree> declarees;
    public static IList<Entree> Lister() {
      if (declarees != null) {
        return declarees;
      }
      List<Entree> liste = new List<Entree>();
      // An empty profile returns before the disk is touched.
      if (UI2Stubs.Current == UI2Stubs.Profile.Vide) {
        Debug.Log("[BBBUI2] UI2_REPLAYS_LISTE trouves=0 cause=profil-vide");
        return liste;
      }
      string dossier = Dossier;
      try {
        if (!string.IsNullOrEmpty(dossier) && Directory.Exists(dossier)) {
          string[] fichiers = Directory.GetFiles(dossier, "*" + Extension);
          for (int i = 0; i < fichiers.Length; i++) {
            liste.Add(Decrire(fichiers[i]));
          }
        }
      } catch (Exception exception) {
        Debug.LogWarning("[BBBUI2] UI2_REPLAYS_DOSSIER_ILLISIBLE dossier=" + dossier + " type=" + exception.GetType().Name + " consequence=liste-vide");
        // The list is cleared so that a scan that fails halfway never shows a partial list.
        liste.Clear();
      }
      // The list is sorted after the scan because GetFiles gives no order.
      liste.Sort(ComparerParDate);
      Debug.Log("[BBBUI2] UI2_REPLAYS_LISTE trouves=" + liste.Count + " dossier=" + dossier);
      return liste;
    }
    /// <summary>
    /// Entries with a readable timestamp come first, newest first, and ties fall back to an ordinal
    /// name order. For example, if only a has a readable timestamp, the result is -1 and a sorts
    /// first.
    /// </summary>
    static int ComparerParDate(Entree a, Entree b) {
      if (a.horodatageLisible != b.horodatageLisible) {
        return a.horodatageLisible ? -1 : 1;
      }
      int compare = b.horodatage.CompareTo(a.horodatage);
      if (compare != 0) {
        return compare;
      }
      return string.CompareOrdinal(a.fichier, b.fichier);
    }
    /// <summary>
    /// The defaults stay in place for an empty path, so the result has an empty name, size 0 and an
    /// unreadable timestamp. A missing file keeps size 0. If reading the file info throws, the name
    /// becomes the whole path, which fails the prefix check, so its timestamp stays unreadable.
    /// </summary>
    public static Entree Decrire(string chemin) {
      Entree entree;
      entree.fichier = string.Empty;
      entree.horodatage = DateTime.MinValue;
      entree.horodatageLisible = false;
      entree.octets = 0L;
      if (string.IsNullOrEmpty(chemin)) {
        return entree;
      }
      try {
        entree.fichier = Path.GetFileName(chemin);
        FileInfo info = new FileInfo(chemin);
        if (info.Exists) {
          entree.octets = info.Length;
        }
      } catch (Exception) {
        entree.fichier = chemin;
      }
      DateTime date;
      if (TryLireHorodatage(entree.fichier, out date)) {
        entree.horodatage = date;
        entree.horodatageLisible = true;
      }
      return entree;
    }
    /// <summary>
    /// The extension is stripped without regard to case, but the prefix must match exactly. What
    /// remains must be exactly 18 characters and parse with the invariant culture. "BoomerangFu-"
    /// plus 18 digits plus ".GIF" parses, while "clip.gif" returns false with date set to MinValue.
    /// </summary>
    public static bool TryLireHorodatage(string fichier, out DateTime date) {
      date = DateTime.MinValue;
      if (string.IsNullOrEmpty(fichier)) {
        return false;
      }
      string nom = fichier;
      if (nom.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) {
        nom = nom.Substring(0, nom.Length - Extension.Length);
      }
      if (!nom.StartsWith(PrefixeDeFichier, StringComparison.Ordinal)) {
        return false;
      }
      string codage = nom.Substring(PrefixeDeFichier.Length);
      if (codage.Length != FormatHorodatage.Length) {
        return false;
      }
      return DateTime.TryParseExact(codage, FormatHorodatage, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }
    /// <summary>
    /// The given list replaces the disk scan in Lister until ResetForTests sets it back to null.
    /// </summary>
    public static void DeclarerPourLesBancs(IList<Entree> liste) { declarees = liste; }
    public static void ResetForTests() { declarees = null; }
  }
}
