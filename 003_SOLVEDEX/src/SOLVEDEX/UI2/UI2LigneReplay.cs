using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une ligne de replay, rang horizontal de l'onglet Replays : rang, vignette, nom du
    /// fichier, date, heure et bouton pour regarder.
    /// </summary>
    public sealed class UI2LigneReplay : MonoBehaviour
    {
        /// <summary>Largeur du canvas de ligne.</summary>
        public const float LargeurDeLigne = 1584f;
        public const float HauteurDeLigne = 112f;

        public const float EcartDeLigne = 16f;

        public const float RangX = 57f;
        public const float VignetteX = 144f;
        public const float IdentiteX = 440f;
        public const float HeureX = 1080f;

        public const float CommandeLargeur = 178f;
        public const float CommandeHauteur = 71f;

        /// <summary>Marqueur de pose de la ligne.</summary>
        public const string PoseTag = "UI2_LIGNE_REPLAY";

        public TextMeshProUGUI rang;
        public Image vignette;
        public TextMeshProUGUI nomDuFichier;
        public TextMeshProUGUI date;
        public TextMeshProUGUI heure;
        public UI2ButtonStyle boutonRegarder;

        /// <summary>Nom de fichier servi par cette ligne — la clé qu'on rend au serveur.</summary>
        public string Fichier => fichier ?? string.Empty;
        string fichier;

        public void Montrer(UI2Replays.Entree entree, int position)
        {
            fichier = entree.fichier;
            string lang = UI2Strings.CurrentLanguageCode();
            // Two digits, so rank 7 reads 07; 100 and above keep every digit.
            if (rang != null) rang.text = position.ToString("00", CultureInfo.InvariantCulture);
            if (nomDuFichier != null) nomDuFichier.text = entree.fichier ?? string.Empty;
            if (date != null)
                date.text = entree.horodatageLisible
                    ? DateLisible(entree.horodatage, lang)
                    : UI2Strings.Resolve("ui2_replays_sans_date", lang, "UNDATED");
            if (heure != null)
                heure.text = entree.horodatageLisible
                    ? entree.horodatage.ToString("HH:mm", CultureInfo.InvariantCulture)
                    : string.Empty;
            // Le bouton ne peut pas servir ce que le serveur déclare non servi.
            if (boutonRegarder != null) UI2Capabilities.ApplyTo(boutonRegarder, "replay_playback");
        }

        /// <summary>Le jour seul, dans la langue donnée — l'heure est une autre colonne.</summary>
        public static string DateLisible(DateTime horodatage, string langue)
            => UI2Dates.Jour(horodatage, langue);

        /// <summary>Début de la colonne de commande.</summary>
        public static readonly float CommandeX = 1471f;
    }
}
