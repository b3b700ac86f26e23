using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La lecture des réponses du backend selon leur contrat : un corps hors contrat est refusé
    /// avec sa raison plutôt que lu à moitié. Les clés servies sont lues telles quelles ; rien
    /// n'est deviné ni complété ici.
    /// </summary>
    public static partial class UI2BackendContractParser
    {
        public const string Tag = "UI2_CONTRAT";
        public const string RaisonCorpsIllisible = "invalid-payload";

        // ---------------------------------------------------------------------------------------
        // Outils de lecture
        // ---------------------------------------------------------------------------------------

        /// <summary>L'objet JSON du corps ; null si le corps n'en est pas un.</summary>
        private static JObject Objet(string corps)
        {
            if (string.IsNullOrWhiteSpace(corps)) return null;
            try
            {
                using (var lecteur = new JsonTextReader(new System.IO.StringReader(corps)) { DateParseHandling = DateParseHandling.None })
                    return JToken.ReadFrom(lecteur) as JObject;
            }
            catch (JsonException) { return null; }
        }

        private static string Chaine(JObject objet, string cle)
        {
            JToken v = objet != null ? objet[cle] : null;
            return v != null && v.Type == JTokenType.String ? (string)v : null;
        }

        private static string ChaineOuVide(JObject objet, string cle) => Chaine(objet, cle) ?? string.Empty;

        private static bool Booleen(JObject objet, string cle, bool defaut)
        {
            JToken v = objet != null ? objet[cle] : null;
            return v != null && v.Type == JTokenType.Boolean ? (bool)v : defaut;
        }

        private static int Entier(JObject objet, string cle, int defaut)
        {
            JToken v = objet != null ? objet[cle] : null;
            if (v == null) return defaut;
            if (v.Type == JTokenType.Integer)
            {
                long l = (long)v;
                return l < int.MinValue || l > int.MaxValue ? defaut : (int)l;
            }
            return defaut;
        }

        private static float Reel(JObject objet, string cle, float defaut)
        {
            JToken v = objet != null ? objet[cle] : null;
            return v != null && (v.Type == JTokenType.Integer || v.Type == JTokenType.Float) ? (float)v : defaut;
        }

        private static JArray Tableau(JObject objet, string cle)
        {
            return objet != null ? objet[cle] as JArray : null;
        }

        private static JObject SousObjet(JObject objet, string cle)
        {
            return objet != null ? objet[cle] as JObject : null;
        }

        private static bool Instant(string servi, out DateTime utc)
        {
            utc = default(DateTime);
            return !string.IsNullOrWhiteSpace(servi) && DateTime.TryParse(servi, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
        }

        private static DateTime InstantOuDefaut(string servi)
        {
            DateTime utc;
            return Instant(servi, out utc) ? utc : default(DateTime);
        }

        // ---------------------------------------------------------------------------------------
        // Clés, horodatages, nullités
        // ---------------------------------------------------------------------------------------

        /// <summary>Vrai si le premier niveau de l'objet porte chacune de ces clés.</summary>
        public static bool PorteSesClefs(string json, params string[] clefs)
        {
            if (clefs == null) return false;
            IList<string> presentes = UI2LectureStricte.ClefsDuPremierNiveau(json);
            if (presentes == null) return false;
            for (int i = 0; i < clefs.Length; i++)
                if (!presentes.Contains(clefs[i])) return false;
            return true;
        }

        public static bool PorteLaClef(string json, string clef) => PorteSesClefs(json, clef);

        /// <summary>Un horodatage servi : une date ISO 8601 lisible.</summary>
        public static bool HorodatageValide(string servi)
        {
            DateTime utc;
            return Instant(servi, out utc);
        }

        /// <summary>Pour chaque occurrence de la clé dans le texte, vrai si sa valeur est un null servi.</summary>
        public static List<bool> NullitesDe(string json, string clef)
        {
            List<string> valeurs = UI2Loadout.ValeursBrutes(json, clef);
            var nullites = new List<bool>(valeurs.Count);
            for (int i = 0; i < valeurs.Count; i++) nullites.Add(UI2LectureStricte.EstNulServi(valeurs[i]));
            return nullites;
        }

        /// <summary>
        /// Le rang de rareté servi : un mot (common … legendary) ou un chiffre de 1 à 5 ; 0 pour
        /// une rareté absente ou inconnue.
        /// </summary>
        public static int RareteServie(string rarete, string id)
        {
            string mot = (rarete ?? string.Empty).Trim().ToLowerInvariant();
            switch (mot)
            {
                case "": return 0;
                case "common": return 1;
                case "uncommon": return 2;
                case "rare": return 3;
                case "epic": return 4;
                case "legendary": return 5;
            }
            int rang;
            if (int.TryParse(mot, NumberStyles.Integer, CultureInfo.InvariantCulture, out rang)
                && rang >= 1 && rang <= UI2Boutique.RareteMaximale)
                return rang;
            Debug.LogWarning("[BBBUI2] " + Tag + " rarete-inconnue id=" + (id ?? "-") + " servie=" + mot + " consequence=sans-rarete");
            return 0;
        }

        /// <summary>Une identité de récompense : minuscules, chiffres, « _ » et « - », 64 au plus.</summary>
        public static bool EstUneIdentiteDeRecompense(string cle)
        {
            if (string.IsNullOrEmpty(cle) || cle.Length > 64) return false;
            for (int i = 0; i < cle.Length; i++)
            {
                char c = cle[i];
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_' && c != '-') return false;
            }
            return true;
        }

        // ---------------------------------------------------------------------------------------
        // Refus servis
        // ---------------------------------------------------------------------------------------

        /// <summary>
        /// Le refus d'un corps d'erreur : le code de raison du détail servi, et son message (ou le
        /// détail lui-même quand il est un texte). Faux sans code de raison.
        /// </summary>
        public static bool ParseRefusBoutique(string corps, out string code, out string detail)
        {
            code = string.Empty;
            detail = string.Empty;
            JObject objet = Objet(corps);
            if (objet == null) return false;
            JToken servi = objet["detail"];
            if (servi != null && servi.Type == JTokenType.String)
            {
                detail = (string)servi;
                return false;
            }
            JObject corpsDuDetail = servi as JObject;
            if (corpsDuDetail == null) return false;
            code = ChaineOuVide(corpsDuDetail, "reason_code");
            detail = ChaineOuVide(corpsDuDetail, "message");
            return code.Length > 0;
        }

        /// <summary>La raison d'un refus d'achat du passe par son seul code ; null pour un code que la table ne connaît pas.</summary>
        public static string RaisonDuPasseParCode(string code)
        {
            switch ((code ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "already_owned":
                case "pass_already_owned":
                case "premium_pass_already_owned":
                    return "already_owned";
                case "idempotency_conflict":
                case "invalid_idempotency_key":
                case "idempotency_key_required":
                    return "boutique_conflit_de_geste";
                default:
                    return null;
            }
        }
    }
}
