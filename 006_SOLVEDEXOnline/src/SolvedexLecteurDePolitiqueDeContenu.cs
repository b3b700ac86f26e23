using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Lit la politique de contenu dans le corps de <c>/capabilities</c> :
    /// <c>content_release</c> porte la révision, la release active, et pour chaque cible de
    /// contenu l'adresse, l'empreinte et la taille de son manifeste, comme <c>studio_roster</c>.
    /// </summary>
    public static class SolvedexLecteurDePolitiqueDeContenu
    {
        public const string Champ = "content_release";
        public const string ChampRevision = "revision";
        public const string ChampReleaseActive = "active_release";
        public const string ChampCibles = "targets";
        public const long PlafondDuManifesteOctets = 16L * 1024L * 1024L;

        /// <param name="cible">La cible de contenu du binaire (<c>ContentBuildTarget.Name()</c>).</param>
        /// <param name="autoriserLaBoucleLocaleEnClair">Pour les bancs servis sur 127.0.0.1 ; en production, seul https passe.</param>
        public static SolvedexPolitiqueDeContenu Lire(string corpsCapacites, string cible, bool autoriserLaBoucleLocaleEnClair)
        {
            var politique = new SolvedexPolitiqueDeContenu();
            if (string.IsNullOrEmpty(corpsCapacites) || corpsCapacites.IndexOf(Champ, StringComparison.Ordinal) < 0)
            {
                politique.Refus = Champ;
                return politique;
            }
            JObject racine;
            try
            {
                racine = JObject.Parse(corpsCapacites);
            }
            catch (Exception)
            {
                politique.Refus = Champ;
                return politique;
            }
            JObject objet = racine[Champ] as JObject;
            if (objet == null)
            {
                politique.Refus = Champ;
                return politique;
            }

            politique.Revision = Entier(objet, ChampRevision);
            string active = Texte(objet, ChampReleaseActive);
            politique.ReleaseActive = ContentStore.IsSafeReleaseId(active) ? active : null;
            if (politique.Revision < 0) { politique.Refus = ChampRevision; return politique; }
            if (politique.ReleaseActive == null) { politique.Refus = ChampReleaseActive; return politique; }

            JObject cibles = objet[ChampCibles] as JObject;
            JObject parCible = cibles != null && !string.IsNullOrEmpty(cible) ? cibles[cible] as JObject : null;
            if (parCible == null) { politique.Refus = ChampCibles; return politique; }

            politique.UrlDuManifeste = SolvedexUrlDeContenu.Normaliser(Texte(parCible, "manifest_url"), autoriserLaBoucleLocaleEnClair);
            politique.EmpreinteDuManifeste = SolvedexUrlDeContenu.NormaliserLEmpreinte(Texte(parCible, "manifest_sha256"));
            politique.OctetsDuManifeste = Entier(parCible, "manifest_bytes");
            politique.OctetsAnnonces = Entier(parCible, "total_bytes");

            // Only the first failing field is recorded: url, hash, then size.
            if (politique.UrlDuManifeste == null) politique.Refus = "manifest_url";
            else if (politique.EmpreinteDuManifeste == null) politique.Refus = "manifest_sha256";
            else if (politique.OctetsDuManifeste <= 0 || politique.OctetsDuManifeste > PlafondDuManifesteOctets) politique.Refus = "manifest_bytes";
            politique.Exploitable = politique.Refus == null;
            return politique;
        }

        private static string Texte(JObject objet, string cle)
        {
            JToken jeton = objet[cle];
            if (jeton == null || jeton.Type != JTokenType.String) return null;
            return (string)jeton;
        }

        private static long Entier(JObject objet, string cle)
        {
            JValue valeur = objet[cle] as JValue;
            if (valeur == null || valeur.Type != JTokenType.Integer || valeur.Value == null) return -1;
            try
            {
                long brut = Convert.ToInt64(valeur.Value, CultureInfo.InvariantCulture);
                return brut >= 0 ? brut : -1;
            }
            catch (Exception) { return -1; }
        }
    }
}
