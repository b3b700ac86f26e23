/*
 * Describes the showcase families as ordered tables and looks them up by key. Each `Famille` ties
 * one id to an accessory catalogue category or a reward `kind`, plus localisation keys with
 * English fallbacks and a flat glyph name. `Collection` holds the accessories first and then the
 * player rewards, and `Carte` holds the player-card image families. `IndexDe` turns any category,
 * `kind` or id into a position in the array it is given. The constants below are positions in that
 * same order, so reordering `Collection` changes what they point to.
 */
using System;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les familles, DANS L'ORDRE des pôles de la vitrine et du rail : d'abord
    /// tout ce que le joueur porte (les accessoires), puis tout ce qu'il DÉBLOQUE
    /// (les récompenses du monde `"player"`). `Carte` liste les familles des
    /// images de la carte de joueur.
    /// </summary>
    public static class UI2FamillesDeVitrine
    {
        /// <summary>
        /// Position of "disc" in `Collection`: hats 0, glasses 1, shoes 2, disc 3.
        /// </summary>
        public const int Disque = 3;
        /// <summary>
        /// Position of "emotes" in `Collection`, counting on from disc 3 through aura, dash, spawn
        /// and victory to 8.
        /// </summary>
        public const int Emotes = 8;

        /// <summary>
        /// An accessory has a `categorie` and a null `kind`. A reward has a `kind`, and only "disc"
        /// also has a `categorie`.
        /// </summary>
        public enum Monde { Accessoire, Recompense }

        public sealed class Famille
        {
            public string id;                 // la clé technique, les appels indexés
            public Monde monde;
            public string categorie;          // le champ du catalogue d'accessoires (null pour une récompense)
            public string kind;               // le `kind` des récompenses du monde `"player"` (null pour un accessoire)
            public string termeCourt, repliCourt;   // l'étiquette de la tuile-sélecteur compacte ; son repli
            public string termeRail, repliRail;     // le libellé du rail ; son repli
            public string glyphe;             // le glyphe plat (`UI2_IconesPlates`)
            /// <summary>
            /// Set to true only for the three accessory families in `Collection`.
            /// </summary>
            public bool atelier;
        }

        /// <summary>
        /// Returns the index of the first family whose `kind`, `categorie` or `id` equals the key
        /// under a case-sensitive ordinal comparison. The key "boomerangs" matches `categorie` and
        /// "boomerang" matches `kind`, and both give 3 in `Collection`, while "Hats" gives -1. The
        /// index refers to the array passed in, so the same key gives different positions in
        /// `Collection` and `Carte`.
        /// </summary>
        public static int IndexDe(Famille[] familles, string kindOuCategorie)
        {
            // This guard is needed because `string.Equals(null, null)` is true. Without it, a null
            // key would match the null `kind` of "hats" and return 0 instead of -1.
            if (string.IsNullOrEmpty(kindOuCategorie)) { return -1; }
            for (int i = 0; i < familles.Length; i++)
            {
                Famille f = familles[i];
                // The three fields are compared in turn for each family. The loop stops at the
                // first family where any of them matches, so an earlier family wins over a later
                // one.
                if (string.Equals(f.kind, kindOuCategorie, StringComparison.Ordinal)
                    || string.Equals(f.categorie, kindOuCategorie, StringComparison.Ordinal)
                    || string.Equals(f.id, kindOuCategorie, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Builds one `Famille` from positional arguments, in the same order as the table columns.
        /// </summary>
        private static Famille F(string id, Monde monde, string categorie, string kind,
                                 string termeCourt, string repliCourt, string termeRail, string repliRail,
                                 string glyphe, bool atelier)
            => new Famille { id = id, monde = monde, categorie = categorie, kind = kind,
                termeCourt = termeCourt, repliCourt = repliCourt, termeRail = termeRail, repliRail = repliRail,
                glyphe = glyphe, atelier = atelier };

        /// <summary>
        /// The order sets the order of the showcase poles and of the rail entries. The positions
        /// here must stay in line with `Disque`, `Emotes` and the group starts.
        /// </summary>
        public static readonly Famille[] Collection = new[]
        {
            // accessoires
            F("hats",    Monde.Accessoire, "hats",    null, "ui2_vitrine_famille_chapeau", "Hat", "ui2_vitrine_rail_chapeaux", "Hats", "UI2_IcoClair_ChapeauHautDeForme", true),
            F("glasses", Monde.Accessoire, "glasses", null, "ui2_vitrine_famille_lunettes", "Glasses", "ui2_vitrine_rail_lunettes", "Glasses", "UI2_IcoClair_LunettesRondes", true),
            F("shoes",   Monde.Accessoire, "shoes",   null, "ui2_vitrine_famille_chaussures", "Shoes", "ui2_vitrine_rail_chaussures", "Shoes", "UI2_IcoClair_Sneaker", true),
            // récompenses
            F("disc",     Monde.Recompense, "boomerangs",      "boomerang",        "ui2_vitrine_famille_disque", "Disc", "ui2_vitrine_rail_disque", "Disc", "UI2_IcoClair_Frisbee", false),
            F("aura",     Monde.Recompense, null, "aura",               "ui2_vitrine_famille_aura"  , "Aura",  "ui2_vitrine_rail_auras",  "Auras",  "UI2_IcoClair_Sparkle", false),
            F("dash",     Monde.Recompense, null, "dash_trail",         "ui2_vitrine_famille_trainee", "Trail", "ui2_vitrine_rail_trainees", "Trails", "UI2_IcoClair_Dash", false),
            F("spawn",    Monde.Recompense, null, "spawn_effect",       "ui2_vitrine_famille_apparition", "Spawn", "ui2_vitrine_rail_apparitions", "Spawns", "UI2_IcoClair_Lightning", false),
            F("victory",  Monde.Recompense, null, "victory_effect",     "ui2_vitrine_famille_victoire", "Victory", "ui2_vitrine_rail_victoires", "Victories", "UI2_IcoClair_Trophy", false),
            F("emotes",   Monde.Recompense, null, "emote",              "ui2_vitrine_famille_emotes", "Emotes", "ui2_vitrine_rail_emotes", "Emotes", "UI2_IcoClair_ChatCircleDots", false),
            F("palette",  Monde.Recompense, null, "palette",            "ui2_vitrine_famille_palette", "Palette", "ui2_vitrine_rail_palettes", "Palettes", "UI2_IcoClair_Palette", false),
            F("face",     Monde.Recompense, null, "faceplate",          "ui2_vitrine_famille_visage", "Face", "ui2_vitrine_rail_visages", "Faces", "UI2_IcoClair_Smiley", false),
        };

        // les index où commence un nouveau groupe de familles dans `Collection`
        public static readonly int[] DebutsDeGroupeCollection = new[] { 4, 8 };

        /// <summary>
        /// These entries are looked up separately from `Collection`, so an index found here is a
        /// position within `Carte` only.
        /// </summary>
        public static readonly Famille[] Carte = new[]
        {
            F("icon",   Monde.Recompense, null, "icon",               "ui2_vitrine_famille_icone", "Icon", "ui2_vitrine_rail_icones", "Icons", "UI2_IcoClair_UserCircle", false),
            F("frame",  Monde.Recompense, null, "frame",              "ui2_vitrine_famille_cadre", "Frame", "ui2_vitrine_rail_cadres", "Frames", "UI2_IcoClair_Image", false),
            F("banner", Monde.Recompense, null, "banner",             "ui2_vitrine_famille_banniere", "Banner", "ui2_vitrine_rail_bannieres", "Banners", "UI2_IcoClair_Flag", false),
            F("title",  Monde.Recompense, null, "title",              "ui2_vitrine_famille_titre", "Title", "ui2_vitrine_rail_titres", "Titles", "UI2_IcoClair_Scroll", false),
            F("medal",  Monde.Recompense, null, "medal",              "ui2_vitrine_famille_medaille", "Medal", "ui2_vitrine_rail_medailles", "Medals", "UI2_IcoClair_Medal", false),
        };

        /// <summary>
        /// Empty, so the card families form a single group with no breaks.
        /// </summary>
        public static readonly int[] DebutsDeGroupeCarte = Array.Empty<int>();
    }
}
