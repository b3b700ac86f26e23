using System;
using UnityEngine;

namespace SOLVEDEX.Online
{
    /// <summary>Adresse du serveur : sources admises et envoi en clair selon le profil compilé.</summary>
    /// <remarks>
    /// Chaque profil fixe les sources de l'adresse qu'il lit — variable, fichier persistant,
    /// données embarquées — et les adresses que son transport admet.
    ///
    /// — <see cref="Profil.SansRestriction"/> : toutes les sources, toutes les adresses.
    ///
    /// — <see cref="Profil.ClientDeLivraison"/> : la variable et les données embarquées ;
    /// https, ou http vers un hôte de bouclage.
    ///
    /// — <see cref="Profil.TelephoneDeLivraison"/> : aucune de ces sources ; https seulement.
    /// </remarks>
    public static class SolvedexPolitiqueDeLAdresse
    {
        /// <summary>Enveloppe compilée : le client de livraison.</summary>
        public const Profil Courant = Profil.ClientDeLivraison;

        /// <summary>Nom du profil retenu dans les diagnostics des essais.</summary>
        public const string NomDuProfilCompile = "solvedex-profil-adresse:client-de-livraison";

        /// <summary>Source refusée quand l'adresse ne traverse pas le transport.</summary>
        public const string SourceDuRefus = "transport";

        /// <summary>Cause du refus quand l'adresse expédiée est en clair.</summary>
        public const string CauseHttpsExige = "https-exige";

        /// <summary>Tag du diagnostic quand le fichier de données ne tient pas l'adresse.</summary>
        public const string TagSourceIgnoree = "CONFIG_SOURCE_IGNOREE";

        /// <summary>
        /// Valeur sentinelle tant que la source de l'adresse n'a pas été lue ; le caractère nul
        /// en tête l'empêche de se confondre avec une source réelle.
        /// </summary>
        internal const string SourceNonLue = "\0bbb-source-non-lue";

        /// <summary>
        /// Set once per load, only after a file was actually found; only ReinitialiserPourTests
        /// clears it.
        /// </summary>
        private static bool ignoreeSignalee;

        /// <summary>Vrai si la variable prime sur le fichier persistant pour cette enveloppe.</summary>
        public static bool LitLaVariable(Profil profil)
        {
            return profil != Profil.TelephoneDeLivraison;
        }

        /// <summary>Vrai si le fichier écrit dans les données persistantes fait foi pour cette enveloppe.</summary>
        public static bool LitLeFichierPersistant(Profil profil)
        {
            // Only SansRestriction reads the persistent file; both delivery profiles ignore it.
            return profil == Profil.SansRestriction;
        }

        /// <summary>Vrai si l'adresse compilée est lue dans le flux des données embarquées.</summary>
        public static bool LitStreamingAssets(Profil profil)
        {
            return profil != Profil.TelephoneDeLivraison;
        }

        /// <summary>Vrai si une adresse peut traverser le client de transport de ce profil.</summary>
        public static bool TransportAdmis(string adresse, Profil profil)
        {
            if (profil == Profil.SansRestriction)
            {
                // Sans restriction : toute adresse passe.
                return true;
            }
            Uri uri;
            // Trimmed before parsing, so surrounding spaces do not reject an address. A relative
            // or unparseable address fails under both restricted profiles.
            if (string.IsNullOrWhiteSpace(adresse) || !Uri.TryCreate(adresse.Trim(), UriKind.Absolute, out uri))
            {
                return false;
            }
            if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // En clair, seul le client de livraison admet un serveur lancé sur le poste lui-même.
            return profil == Profil.ClientDeLivraison
                && string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && HoteDeBouclage(uri.Host);
        }

        /// <summary>Vrai si l'hôte désigne le poste lui-même et seulement lui.</summary>
        public static bool HoteDeBouclage(string hote)
        {
            if (string.IsNullOrWhiteSpace(hote))
            {
                return false;
            }
            string nu = hote.Trim().ToLowerInvariant();
            // Uri.Host keeps the brackets of an IPv6 literal, so both the bare and bracketed forms
            // of ::1 are accepted.
            if (nu == "localhost" || nu == "::1" || nu == "[::1]")
            {
                return true;
            }
            string[] octets = nu.Split('.');
            if (octets.Length != 4 || octets[0] != "127")
            {
                return false;
            }
            for (int i = 1; i < 4; i++)
            {
                int octet;
                if (octets[i].Length == 0 || octets[i].Length > 3 || !int.TryParse(octets[i], out octet) || octet < 0 || octet > 255)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Signale au Player Log qu'un fichier de données existe là où l'enveloppe compilée ne
        /// le lit pas : un plafond contredit par un fichier devient visible au lieu de rester
        /// silencieux. Une fois par chargement, et seulement quand le fichier est réellement
        /// là : qui ne s'en sert pas ne paie ni journal ni accès disque.
        /// </summary>
        internal static void SignalerUnFichierIgnore(string cheminPersistant, Profil profil)
        {
            // The flag is set only once a file is found, so calls that find no file keep checking
            // on later calls.
            if (ignoreeSignalee || string.IsNullOrEmpty(cheminPersistant))
            {
                return;
            }
            bool present;
            try
            {
                present = System.IO.File.Exists(cheminPersistant);
            }
            catch (Exception)
            {
                // Accès refusé : rien à conclure, le fichier n'a pas été lu.
                present = false;
            }
            if (!present)
            {
                return;
            }
            ignoreeSignalee = true;
            Debug.Log("[SolvedexOnline] " + TagSourceIgnoree
                + " source=persistent profil=" + profil.ToString()
                + " consequence=adresse-du-defaut-embarque");
        }

        /// <summary>Remet l'état de signalement à zéro pour les tests standalone.</summary>
        public static void ReinitialiserPourTests()
        {
            ignoreeSignalee = false;
        }

        public enum Profil
        {
            SansRestriction = 0,
            ClientDeLivraison = 1,
            TelephoneDeLivraison = 2,
        }
    }
}
