using System;
using System.Globalization;
using System.IO;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Par machine, sans session : retient la duree du dernier chargement observe
    /// pour le boot suivant. Une valeur illisible, non finie ou non positive est
    /// refusee et journalisee.
    /// </summary>
    public static class UI2CalibrationDeChargement
    {
        public const string NomDuFichier =
            "ui2-chargement-calibration.txt";
        /// <summary>Fichier du profil d'editeur, distinct du fichier des builds.</summary>
        public const string NomDuFichierDEditeur =
            "ui2-chargement-calibration.editeur.txt";

        // Marqueurs des lignes de journal.
        public const string RefusTag = "UI2_CHARGEMENT_CALIBRATION_REFUS";
        public const string RetenueTag =
            "UI2_CHARGEMENT_CALIBRATION";

        // Fichier sous la racine de donnees, choisi selon le profil.
        public static string CheminPour(bool dansLEditeur)
        {
            return Path.Combine(
                SOLVEDEX.Online.SolvedexRacineDeDonnees.Racine,
                dansLEditeur ? NomDuFichierDEditeur : NomDuFichier);
        }

        /// <summary>Chemin du profil courant.</summary>
        public static string CheminCourant
        {
            // Editor and builds use separate files, so editor load times never calibrate a player
            // boot.
            get { return CheminPour(UnityEngine.Application.isEditor); }
        }

        /// <summary>
        /// Lit la derniere duree enregistree. Une entree absente, vide ou mal formee
        /// donne 0. Ne leve jamais.
        /// </summary>
        public static float Lire(string chemin)
        {
            // 0 means no calibration, and every failure path returns it as the first-boot
            // fallback.
            if (string.IsNullOrEmpty(chemin)) return 0f;
            string texte;
            try
            {
                if (!File.Exists(chemin)) return 0f;
                texte = File.ReadAllText(chemin);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[BBBUI2] " + RefusTag
                    + " geste=lecture cause=" + ex.GetType().Name
                    + " consequence=repli-de-premier-boot");
                return 0f;
            }
            // Texte illisible : repli de premier boot.
            if (!float.TryParse(
                    (texte ?? string.Empty).Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var secondes))
            {
                UnityEngine.Debug.Log("[BBBUI2] " + RefusTag
                    + " geste=lecture cause=texte-illisible"
                    + " consequence=repli-de-premier-boot");
                return 0f;
            }
            // Une duree non finie ou non positive est refusee.
            if (float.IsNaN(secondes) || float.IsInfinity(secondes) || secondes <= 0f)
            {
                UnityEngine.Debug.Log("[BBBUI2] " + RefusTag
                    + " geste=lecture cause=duree-non-plausible"
                    + " valeur=" + secondes.ToString()
                    + " consequence=repli-de-premier-boot");
                return 0f;
            }
            return secondes;
        }

        /// <summary>
        /// Ecrit la duree observee. Le dossier parent est cree s'il manque. Un echec
        /// (droits, disque) est journalise et renvoie faux.
        /// </summary>
        public static bool Ecrire(string chemin, float secondes)
        {
            if (string.IsNullOrEmpty(chemin)) return false;
            // This is the same rule as Lire, so anything written reads back as accepted.
            if (float.IsNaN(secondes) || float.IsInfinity(secondes) || secondes <= 0f) return false;
            try
            {
                var dossier = Path.GetDirectoryName(chemin);
                // GetDirectoryName is empty for a bare file name, and then no folder is created.
                if (!string.IsNullOrEmpty(dossier) && !Directory.Exists(dossier))
                    Directory.CreateDirectory(dossier);
                File.WriteAllText(
                    chemin, secondes.ToString("R", CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[BBBUI2] " + RefusTag
                    + " geste=ecriture cause=" + ex.GetType().Name
                    + " consequence=le-boot-suivant-garde-son-tau");
                return false;
            }
        }
    }
}
