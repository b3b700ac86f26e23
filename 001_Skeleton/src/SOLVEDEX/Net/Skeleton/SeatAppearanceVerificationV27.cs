using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Vérification de la réponse d'apparences du backend contre la demande, siège par siège.
    /// Réponse attendue : {"seats":[{"seat","account_id","creature_id","revision","character_id",
    /// "boomerang","slots":[trois emplacements ou null],"rewards":{...}}]}. Un emplacement est
    /// {"kind":"catalog","id"} ou {"kind":"generated","id","sha256"}. Un siège non demandé, un
    /// compte qui diffère ou une entrée hors forme est refusé pour ce siège seulement ; une créature
    /// différente de la demande est gardée et signalée (la créature du roster reste l'autorité).
    /// </summary>
    public sealed class SeatAppearanceVerificationV27
    {
        public const int Sieges = 6;
        public const int MaximumIdBytes = 255;

        private static readonly Regex Sha256Pattern = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        private SeatAppearanceVerificationV27()
        {
            Apparences = new SeatAppearanceV27[Sieges];
            Recompenses = new SeatRewardsV29[Sieges];
            Refus = new string[Sieges];
            CastsDivergents = new bool[Sieges];
        }

        public SeatAppearanceV27[] Apparences { get; }

        public SeatRewardsV29[] Recompenses { get; }

        /// <summary>La raison du refus d'un siège demandé, null quand il est servi ou non demandé.</summary>
        public string[] Refus { get; }

        public bool[] CastsDivergents { get; }

        public int Verifiees { get; private set; }

        /// <summary>Null, avec le motif, quand le corps entier est illisible.</summary>
        public static SeatAppearanceVerificationV27 Verifier(
            byte[] corps,
            IList<CustomSeatAppearanceSeat> attendus,
            out string motif)
        {
            motif = null;
            JObject racine;
            try
            {
                string texte = new UTF8Encoding(false, true).GetString(corps ?? new byte[0]);
                using (JsonTextReader lecteur = new JsonTextReader(new StringReader(texte)))
                {
                    lecteur.DateParseHandling = DateParseHandling.None;
                    racine = JToken.ReadFrom(lecteur) as JObject;
                }
            }
            catch (Exception exception) when (exception is JsonException || exception is ArgumentException)
            {
                motif = "reponse-illisible";
                return null;
            }
            JArray sieges = racine == null ? null : racine["seats"] as JArray;
            if (sieges == null)
            {
                motif = "reponse-sans-sieges";
                return null;
            }
            SeatAppearanceVerificationV27 verification = new SeatAppearanceVerificationV27();
            CustomSeatAppearanceSeat?[] demandes = new CustomSeatAppearanceSeat?[Sieges];
            for (int i = 0; attendus != null && i < attendus.Count; i++)
            {
                if (attendus[i].Seat >= 0 && attendus[i].Seat < Sieges)
                {
                    demandes[attendus[i].Seat] = attendus[i];
                }
            }
            foreach (JToken jeton in sieges)
            {
                JObject entree = jeton as JObject;
                int? siege = Entier(entree, "seat");
                if (siege == null || siege < 0 || siege >= Sieges || demandes[siege.Value] == null)
                {
                    continue;
                }
                int s = siege.Value;
                if (verification.Apparences[s] != null || verification.Refus[s] != null)
                {
                    verification.Apparences[s] = null;
                    verification.Recompenses[s] = null;
                    verification.Refus[s] = "siege-en-double";
                    continue;
                }
                string refus;
                bool divergent;
                SeatRewardsV29 recompenses;
                SeatAppearanceV27 apparence = VerifierUnSiege(
                    entree, demandes[s].Value, out refus, out divergent, out recompenses);
                verification.Apparences[s] = apparence;
                verification.Recompenses[s] = apparence == null ? null : recompenses;
                verification.Refus[s] = refus;
                verification.CastsDivergents[s] = apparence != null && divergent;
            }
            for (int s = 0; s < Sieges; s++)
            {
                if (demandes[s] != null && verification.Apparences[s] == null && verification.Refus[s] == null)
                {
                    verification.Refus[s] = "absent-de-la-reponse";
                }
                if (verification.Apparences[s] != null)
                {
                    verification.Verifiees++;
                }
            }
            return verification;
        }

        private static SeatAppearanceV27 VerifierUnSiege(
            JObject entree,
            CustomSeatAppearanceSeat demande,
            out string refus,
            out bool divergent,
            out SeatRewardsV29 recompenses)
        {
            refus = null;
            divergent = false;
            recompenses = null;
            if (!string.Equals(Texte(entree, "account_id"), demande.AccountId, StringComparison.Ordinal))
            {
                refus = "compte-divergent";
                return null;
            }
            long? revision = EntierLong(entree, "revision");
            if (revision == null || revision < 1 || revision > uint.MaxValue)
            {
                refus = "revision-invalide";
                return null;
            }
            string creature = Texte(entree, "creature_id");
            string personnage = Texte(entree, "character_id");
            string disque = Texte(entree, "boomerang");
            if (!IdValide(creature, true) || !IdValide(personnage, true) || !IdValide(disque, true))
            {
                refus = "champ-hors-forme";
                return null;
            }
            divergent = creature != null && !string.Equals(creature, demande.CreatureId, StringComparison.Ordinal);
            JToken jetonDesEmplacements = entree["slots"];
            JArray emplacements = jetonDesEmplacements as JArray;
            if (jetonDesEmplacements != null && jetonDesEmplacements.Type != JTokenType.Null
                && (emplacements == null || emplacements.Count != SeatAppearanceV27.Emplacements))
            {
                refus = "emplacements-hors-forme";
                return null;
            }
            SeatAppearanceSlotV27[] slots = new SeatAppearanceSlotV27[SeatAppearanceV27.Emplacements];
            for (int i = 0; emplacements != null && i < SeatAppearanceV27.Emplacements; i++)
            {
                if (!TryEmplacement(emplacements[i], out slots[i]))
                {
                    refus = "emplacement-hors-forme:" + SeatAppearanceV27.NomsDesEmplacements[i];
                    return null;
                }
            }
            recompenses = LireLesRecompenses(entree["rewards"] as JObject);
            return new SeatAppearanceV27(demande.Seat, (uint)revision.Value, creature, personnage, disque, slots);
        }

        private static bool TryEmplacement(JToken jeton, out SeatAppearanceSlotV27 emplacement)
        {
            emplacement = SeatAppearanceSlotV27.Vide;
            if (jeton == null || jeton.Type == JTokenType.Null)
            {
                return true;
            }
            JObject objet = jeton as JObject;
            string sorte = Texte(objet, "kind");
            string id = Texte(objet, "id");
            if (!IdValide(id, false))
            {
                return false;
            }
            if (sorte == "catalog")
            {
                emplacement = new SeatAppearanceSlotV27(SeatAppearanceSlotKind.Catalog, id, null);
                return true;
            }
            string sha = Texte(objet, "sha256");
            if (sorte == "generated" && sha != null && Sha256Pattern.IsMatch(sha))
            {
                emplacement = new SeatAppearanceSlotV27(SeatAppearanceSlotKind.Generated, id, sha);
                return true;
            }
            return false;
        }

        /// <summary>Les récompenses d'une entrée ; null quand elles manquent ou sont hors forme.</summary>
        private static SeatRewardsV29 LireLesRecompenses(JObject objet)
        {
            if (objet == null)
            {
                return null;
            }
            string[] cles = { "icon", "frame", "banner", "title", "medal", "palette", "faceplate",
                "aura", "dash_trail", "spawn_effect", "victory_effect", "disc_skin" };
            string[] valeurs = new string[cles.Length];
            for (int i = 0; i < cles.Length; i++)
            {
                valeurs[i] = Texte(objet, cles[i]);
                if (!IdValide(valeurs[i], true))
                {
                    return null;
                }
            }
            JArray roue = objet["emotes"] as JArray;
            string[] emotes = new string[SeatRewardsV29.EmplacementsDeRoue];
            if (roue != null && roue.Count > SeatRewardsV29.EmplacementsDeRoue)
            {
                return null;
            }
            for (int i = 0; roue != null && i < roue.Count; i++)
            {
                if (roue[i].Type == JTokenType.Null)
                {
                    continue;
                }
                if (roue[i].Type != JTokenType.String || !IdValide((string)roue[i], true))
                {
                    return null;
                }
                emotes[i] = (string)roue[i];
            }
            // face_settings: the fifteen face values served flat; absent means the default face.
            ReglagesDuVisageV30 visage = ReglagesDuVisageV30.Defaut;
            JToken reglages = objet["face_settings"];
            if (reglages != null && reglages.Type != JTokenType.Null)
            {
                JArray plats = reglages as JArray;
                if (plats == null)
                {
                    return null;
                }
                int[] valeursDuVisage = new int[plats.Count];
                for (int i = 0; i < plats.Count; i++)
                {
                    if (plats[i].Type != JTokenType.Integer)
                    {
                        return null;
                    }
                    long valeur = (long)plats[i];
                    if (valeur < int.MinValue || valeur > int.MaxValue)
                    {
                        return null;
                    }
                    valeursDuVisage[i] = (int)valeur;
                }
                string raison = null;
                if (!ReglagesDuVisageV30.TryCreate(valeursDuVisage, ref visage, ref raison))
                {
                    return null;
                }
            }
            return new SeatRewardsV29(
                valeurs[0], valeurs[1], valeurs[2], valeurs[3], valeurs[4], valeurs[5], valeurs[6],
                valeurs[7], valeurs[8], valeurs[9], valeurs[10],
                !string.IsNullOrEmpty(valeurs[11]), valeurs[11], emotes, visage);
        }

        /// <summary>Un id : ASCII imprimable, au plus 255 octets ; null permis quand facultatif.</summary>
        private static bool IdValide(string id, bool facultatif)
        {
            if (string.IsNullOrEmpty(id))
            {
                return facultatif;
            }
            if (id.Length > MaximumIdBytes)
            {
                return false;
            }
            for (int i = 0; i < id.Length; i++)
            {
                if (id[i] < 32 || id[i] > 126)
                {
                    return false;
                }
            }
            return true;
        }

        private static string Texte(JObject objet, string cle)
        {
            JToken jeton = objet == null ? null : objet[cle];
            return jeton != null && jeton.Type == JTokenType.String ? (string)jeton : null;
        }

        private static int? Entier(JObject objet, string cle)
        {
            long? valeur = EntierLong(objet, cle);
            return valeur == null || valeur < int.MinValue || valeur > int.MaxValue ? (int?)null : (int)valeur.Value;
        }

        private static long? EntierLong(JObject objet, string cle)
        {
            JToken jeton = objet == null ? null : objet[cle];
            return jeton != null && jeton.Type == JTokenType.Integer ? (long?)jeton : null;
        }
    }
}
