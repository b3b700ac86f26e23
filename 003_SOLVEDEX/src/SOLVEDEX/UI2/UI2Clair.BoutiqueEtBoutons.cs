using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La direction artistique claire de SOLVEDEX (Rêve de Craie, famille 4 « Espace d'accueil »).
    /// Crème papier, encre non-noire, accents craie, lueurs pâles — jamais de noir, jamais de
    /// fond noir sous les écrans d'accueil.
    /// </summary>
    public static partial class UI2Clair
    {
        /// <summary>Les constantes de la boutique 161.</summary>
        public static partial class Boutique161
        {
            // Bandeau de récompenses — un cadre d'or doux où vivent les cinq mini parcours
            public static readonly Color HorlogeFond         = Hex("#FFFFFF", 0.94f);

            // Bandeau de récompenses — le même camaïeu chaud pour le bandeau et ses cartes.
            public static readonly Color BandeauRecompensesGauche = Hex("#FFF1D2", 1f);
            public static readonly Color BandeauRecompensesMilieu = Hex("#FDE5F1", 1f);
            public static readonly Color BandeauRecompensesDroite = Hex("#E8DAFF", 1f);
            public static readonly Color BandeauRecompensesLueur  = Hex("#FFFFFF", 0.7f);
            public static readonly Color BandeauRecompensesHalo   = Hex("#C9A8FF", 0.35f);
            /// <summary>Deux étincelles discrètes dans les coins.</summary>
            public static readonly Vector2[] BandeauRecompensesEtincellesPlaces = new[]
            {
                new Vector2(-0.08f, 0.26f), // en haut à gauche — au-dessus et un peu hors du cadre
                new Vector2(0.16f, -0.22f), // en bas à droite — en dehors et au niveau du cadre
            };
            /// <summary>
            /// Holds one size per sparkle and is indexed in parallel with
            /// BandeauRecompensesEtincellesPlaces, so both arrays must keep the same length and
            /// order.
            /// </summary>
            public static readonly float[] BandeauRecompensesEtincellesCotes = { 24f, 16f };

            // Offres dorées — même famille que Boutique.OffreCommun / OffreJeton (#E9EEF8 / #FEE2C9).
            public static readonly Color OffreJante          = Hex("#FFFFFF", 0.85f); // la bordure claire haute
            public static readonly Color OffreHalo           = Hex("#FFFFFF", 0.6f);  // la lumière interne douce
            public static readonly Color OffreLueurInterneForte = Hex("#FFFFFF", 0.8f); // la lueur inférieure plus claire
            public static readonly Color OffreReflet         = Hex("#FFFFFF", 0.5f);  // le reflet de nacre en haut
            public static readonly Color OffreEtiquetteFond  = Hex("#FFFFFF", 0.82f); // la pilule « incontournable »
            public static readonly Color OffrePrixFond       = Hex("#FFFFFF", 0.95f); // la petite pastille de prix

            // Le fond de prix sur une offre commune reprend la teinte du thème ; celui d'une offre
            // possédée reprend le vert pâle de succès.
            public static readonly Color OffrePrixFondSurCommun = new Color(Teinte.r, Teinte.g, Teinte.b, 0.95f);
            /// <summary>
            /// Keeps the hue of SuccesPale but forces its alpha to 0.96.
            /// </summary>
            public static readonly Color OffrePossedeFond       = new Color(SuccesPale.r, SuccesPale.g, SuccesPale.b, 0.96f);

            // La grande vedette — halo, reflet, gerbe, coeur, ombre et socle.
            public static readonly Color VedetteHalo         = Hex("#B279FF", 0.6f);
            public static readonly Color VedetteReflet       = Hex("#FFFFFF", 0.32f);
            public static readonly Color VedetteGerbe        = Hex("#FFFFFF", 0.82f);
            public static readonly Color VedetteCoeur        = Hex("#FFFFFF", 0.9f);
            public static readonly Color VedetteOmbre        = Hex("#14225F", 0.3f);
            public static readonly Color VedetteSocle        = Hex("#FFFFFF", 0.95f);
            public static readonly Vector2 PlaqueDeTitre   = new Vector2(440f, 150f);
            // La matière dorée des offres : une grande flaque, une flaque plus claire en haut,
            // sept étoiles de nacre.
            public static readonly Vector2 MatiereFlaque       = new Vector2(1f, 0.26f);
            public static readonly Vector2 MatiereFlaqueClaire = new Vector2(0.52f, 0.1f);
            /// <summary>
            /// Each star is stored as x, y and size, all as fractions of the matter area. The list
            /// order matches MatiereEtoilesTeintes one for one.
            /// </summary>
            public static readonly Vector3[] MatiereEtoiles =
            {
                new Vector3(-0.02f,  0.05f, 0.30f),
                new Vector3( 0.28f,  0.25f, 0.15f),
                new Vector3(-0.31f,  0.21f, 0.12f),
                new Vector3( 0.33f, -0.10f, 0.11f),
                new Vector3(-0.27f, -0.15f, 0.14f),
                new Vector3( 0.06f,  0.37f, 0.08f),
                new Vector3( 0.13f, -0.24f, 0.09f),
            };
            /// <summary>
            /// Holds one tint index per star in MatiereEtoiles, so both arrays must stay the same
            /// length. The values run from 0 to 3, so whatever tint list they index needs at least
            /// four entries.
            /// </summary>
            public static readonly int[] MatiereEtoilesTeintes = { 2, 1, 3, 2, 1, 0, 3 };
            // trois étincelles de vedette
            public static readonly Vector2[] VedetteEtincellesPlaces = new[]
            {
                new Vector2( 0.90f,  0.40f), // à droite, en haut
                new Vector2(-0.82f,  0.08f), // à gauche
                new Vector2( 1.02f, -0.22f), // en bas à droite — hors du cadre
            };
            /// <summary>
            /// Holds one size per sparkle and must stay aligned with VedetteEtincellesPlaces. The
            /// first sparkle, at the top right, is the largest at 44.
            /// </summary>
            public static readonly float[] VedetteEtincellesCotes = { 44f, 28f, 22f };
            // Cadre « Urgence » : cinq teintes bronze.
            public static readonly Color UrgenceChip       = Hex("#FFB870", 1f); // le bronze de la pastille
            public static readonly Color UrgenceHaut        = Hex("#FFD3A1", 1f); // le haut du dégradé
            /// <summary>
            /// This duplicates the hex value of UrgenceChip instead of referencing it, so changing
            /// the bronze means editing both lines.
            /// </summary>
            public static readonly Color UrgenceMilieu      = Hex("#FFB870", 1f); // le milieu du dégradé
                                                                                 // (= UrgenceChip — un seul bronze partagé)
            public static readonly Color UrgenceBas         = Hex("#FFA552", 1f); // le bas du dégradé
            public static readonly Color UrgenceLueurInterne = Hex("#FFF0DC", 0.85f); // la lueur interne
            public static readonly Color UrgenceBiseauSombre = Hex("#E0782C", 0.45f); // le biseau sombre du bord bas
        }

        /// <summary>
        /// Le studio d'achat — la composition de la page.
        /// </summary>
        public static class Boutique6
        {
            // un RawImage peint sa propre zone, un arrondi s'obtient par la forme de la zone.
            public const float RayonDeLaCarte = 22f;
            // Le bord de case — le geste signature « case bijou »
            public const float BordDeCase = 3f;
            public static readonly Color BordDeCaseAuRepos = Hex("#70789C"); // l'ardoise bleutée mat
            // Des mini-scènes vivantes dans les cartes
            public const int MiniScenesPc        = 9;
            public const int MiniScenesTelephone = 6;
            // L'air entre le prix de la carte et son étiquette sous-jacente.
            public const float AirSousLEtiquette = 12f;

            /// <summary>Le profil de la boutique sur un format — la seule autorité de géométrie.</summary>
            public static Profil De(bool telephone) { return telephone ? Telephone : Pc; }

            public static readonly Color Bandeau         = Hex("#ECE8FB"); // le lavis lilas
            public static readonly Color Plateau         = Hex("#F1EFFA"); // le fond derrière les vitrines

            public static readonly Color LueurDeDesignation = Hex("#FFD86B", 0.55f);

            /// <summary>
            /// The desktop profile: coordinates are in pixels of a 1920×1080 reference frame, with
            /// scale 1 and no horizontal origin shift, so every rectangle can be read directly as
            /// screen pixels at that size.
            /// </summary>
            public static readonly Profil Pc = new Profil
            {
                telephone = false, echelle = 1f, origineX = 0f, format = new Vector2(1920f, 1080f),
                retour = new Vector4(48f, 28f, 112f, 92f),
                titreX = 240f, titreY = 60f, corpsTitre = 44f,
                soldes = new Vector4(1445f, 30f, 1872f, 90f), puce = new Vector4(502f, 42f, 818f, 78f),
                rail = new Vector4(40f, 124f, 330f, 1044f),
                railPremiereY = 234f, railPas = 80f, railHauteur = 72f, railRetrait = 12f,
                corpsRail = 27f,
                creatureX = 584f, piedsY = 872f, hauteurCreature = 500f,
                plaque = new Vector4(447f, 914f, 721f, 966f),
                panneau = new Vector4(832f, 124f, 1792f, 858f),
                panneauCredits = new Vector4(354f, 124f, 1792f, 1044f),
                teteY = 150f, corpsTete = 30f, corpsEcheance = 26f, retraitPanneau = 20f,
                hauteurVedette = 104f, ecartPlateaux = 26f, hauteurTitreDEtagere = 44f, corpsEtagere = 27f,
                carte = new Vector2(232f, 236f), ecartCartes = 12f, corpsEtiquetteCarte = 22f,
                colonnesPlateau = 2, colonnesVitrine = 3, hauteurCarteVitrine = 236f,
                blocTexteCarte = 150,
                corpsNomCarte = 27f,
                corpsPrixCarte = 29f,
                fiche = new Vector4(832f, 872f, 1792f, 1044f),
                boutonFiche = new Vector4(1304f, 912f, 1764f, 1008f),
                corpsNomFiche = 44f, corpsInfoFiche = 27f, corpsBouton = 38f,
                infobulleDroite = 822f, infobulleLargeur = 418f,
                confirmation = new Vector4(400f, 214f, 1520f, 866f),
                petitStudio = new Vector4(434f, 248f, 882f, 832f),
                colonneX = 918f, confTitreY = 280f, corpsConfTitre = 44f, confEtiquetteY = 403f,
                cartePrix = new Vector4(918f, 508f, 1486f, 620f),
                confSoldeY = 652f, corpsConfLigne = 28f,
                annuler = new Vector4(918f, 736f, 1190f, 832f), confirmer = new Vector4(1202f, 736f, 1486f, 832f),
                recharge = new Vector4(150f, 60f, 1770f, 1030f),
                rechargeTeteY = 104f, rechargeContenuY = 140f,
                pack = new Vector2(372f, 196f), ecartPacks = 16f, ecartRangeesPacks = 26f,
                hauteurBandeau = 84f, hauteurJetons = 150f, hauteurPied = 56f,
                payer = new Vector4(170f, 100f, 1750f, 980f),
            };

            /// <summary>
            /// The phone profile is authored in a 2532×1170 frame and carries scale 1/1.95 (about
            /// 0.513) plus a 141-pixel horizontal origin; for example, a 370-pixel card width in
            /// this frame would shrink to about 190 units once that scale is applied.
            /// </summary>
            public static readonly Profil Telephone = new Profil
            {
                telephone = true, echelle = 1f / 1.95f, origineX = 141f, format = new Vector2(2532f, 1170f),
                retour = new Vector4(141f, 19f, 273f, 151f),
                titreX = 297f, titreY = 86f, corpsTitre = 54f,
                soldes = new Vector4(1637f, 30f, 2390f, 140f), puce = new Vector4(0f, 0f, 0f, 0f),
                rail = new Vector4(141f, 176f, 520f, 1107f),
                railPremiereY = 264f, railPas = 142f, railHauteur = 132f, railRetrait = 12f,
                corpsRail = 36f,
                creatureX = 870f, piedsY = 920f, hauteurCreature = 540f,
                plaque = new Vector4(680f, 970f, 1020f, 1090f),
                panneau = new Vector4(1200f, 176f, 2390f, 858f),
                panneauCredits = new Vector4(552f, 176f, 2390f, 1107f),
                teteY = 210f, corpsTete = 38f, corpsEcheance = 35f, retraitPanneau = 25f,
                hauteurVedette = 150f, ecartPlateaux = 0f, hauteurTitreDEtagere = 56f, corpsEtagere = 36f,
                carte = new Vector2(370f, 310f), ecartCartes = 15f, corpsEtiquetteCarte = 35f,
                colonnesPlateau = 3, colonnesVitrine = 3, hauteurCarteVitrine = 310f,
                blocTexteCarte = 205,
                corpsNomCarte = 35f,
                corpsPrixCarte = 38f,
                fiche = new Vector4(1200f, 880f, 2390f, 1107f),
                boutonFiche = new Vector4(1795f, 918f, 2355f, 1066f),
                corpsNomFiche = 54f, corpsInfoFiche = 41f, corpsBouton = 46f,
                infobulleDroite = 1180f, infobulleLargeur = 560f,
                confirmation = new Vector4(330f, 120f, 2202f, 1050f),
                petitStudio = new Vector4(372f, 162f, 1100f, 1008f),
                colonneX = 1150f, confTitreY = 230f, corpsConfTitre = 56f, confEtiquetteY = 390f,
                cartePrix = new Vector4(1150f, 522f, 2160f, 672f),
                confSoldeY = 724f, corpsConfLigne = 37f,
                annuler = new Vector4(1150f, 850f, 1630f, 1000f), confirmer = new Vector4(1660f, 850f, 2160f, 1000f),
                recharge = new Vector4(141f, 30f, 2391f, 1107f),
                rechargeTeteY = 96f, rechargeContenuY = 170f,
                pack = new Vector2(530f, 250f), ecartPacks = 18f, ecartRangeesPacks = 26f,
                hauteurBandeau = 120f, hauteurJetons = 200f, hauteurPied = 80f,
                payer = new Vector4(141f, 30f, 2391f, 1107f),
            };

            /// <summary>Un profil nommé — la géométrie de la boutique sur un format.</summary>
            public struct Profil
            {
                public bool telephone;
                public float echelle;
                public float origineX;
                public Vector2 format;
                /// <summary>
                /// Every Vector4 rectangle in this struct follows the same order as this one: left
                /// x, top y, right x, bottom y, in the profile's frame. For example, Pc.retour
                /// spans 48 to 112 across and 28 to 92 down, a 64×64 button.
                /// </summary>
                public Vector4 retour;     // le bouton retour : x0, y0, x1, y1
                public float titreX;
                public float titreY;
                public float corpsTitre;
                public Vector4 soldes;     // la zone des soldes
                /// <summary>
                /// On the phone profile this is all zeros, so any code placing it has to cope with
                /// a rectangle of zero size.
                /// </summary>
                public Vector4 puce;
                public Vector4 rail;      // le rail des catégories
                public float railPremiereY;
                /// <summary>
                /// Category rows start at railPremiereY and advance by railPas. With the desktop
                /// values (234, step 80, height 72) that leaves 8 pixels between rows, and the
                /// third row starts at 234 + 2×80 = 394.
                /// </summary>
                public float railPas, railHauteur, railRetrait;
                public float corpsRail;
                public float creatureX, piedsY, hauteurCreature;
                public Vector4 plaque;    // sous les pieds du sprite
                public Vector4 panneau;   // la vitrine
                public Vector4 panneauCredits;  // le panneau des cartes crédit — plus large
                public float teteY;       // le nom + l'échéance du titre de panneau
                public float corpsTete, corpsEcheance, retraitPanneau;
                public float hauteurVedette;    // la bande pleine largeur en tête du plateau
                public float ecartPlateaux;
                public float hauteurTitreDEtagere;
                public float corpsEtagere;     // le corps du titre d'étagère
                public Vector2 carte;           // dimensions de la grande carte
                public float ecartCartes;
                /// <summary>
                /// colonnesPlateau differs between formats: 2 on desktop and 3 on phone.
                /// colonnesVitrine is 3 on both.
                /// </summary>
                public int colonnesPlateau;
                public int colonnesVitrine;
                public float hauteurCarteVitrine;
                /// <summary>
                /// Declared as float, but both profiles set it from int literals (150 and 205),
                /// which convert implicitly.
                /// </summary>
                public float blocTexteCarte;   // la hauteur du bloc qui porte le nom, le prix et l'étiquette
                public float corpsNomCarte;   // le corps du nom en tête de la carte
                public float corpsPrixCarte;  // le corps du prix sous le nom
                public float corpsEtiquetteCarte;  // le corps de l'étiquette en-dessous du prix
                public Vector4 fiche;           // la fiche d'achat
                public Vector4 boutonFiche;     // le bouton d'achat qui la porte
                public float corpsNomFiche, corpsInfoFiche, corpsBouton;  // les corps de la fiche d'achat
                public float infobulleDroite, infobulleLargeur;
                public Vector4 confirmation;    // l'encart de confirmation
                public Vector4 petitStudio;
                public float colonneX, confTitreY, corpsConfTitre, confEtiquetteY;
                public Vector4 cartePrix;
                public float confSoldeY, corpsConfLigne;
                public Vector4 annuler, confirmer;
                public Vector4 recharge;        // le panneau de recharge
                public float rechargeTeteY, rechargeContenuY;
                public Vector2 pack;            // une carte de pack de jetons
                public float ecartPacks, ecartRangeesPacks;
                public float hauteurBandeau;    // la tranche de couleur en tête d'une carte de pack de jetons
                public float hauteurJetons;     // la bande du petit tas
                public float hauteurPied;       // la ligne de pied d'une carte
                public Vector4 payer;           // la carte de l'écran de paiement
            }
        }

        /// <summary>Les constantes partagées par les pages de la boutique.</summary>
        public static class Boutique
        {
            /// <summary>
            /// This fraction looks like the share of the offer card that the foot tint covers, but
            /// the shown code does not use it, so that meaning is unconfirmed.
            /// </summary>
            public const float OffreTeinteAuPied = 0.42f;
            public const float BandeauRetrait    = 5f;
            public const float BandeauHauteur = 23f;
            public const float BandeauRayon   = 10f;
            public const float NomCorps = 18f;
            public const float PiedJour = 10f;
            public const float NomHauteur     = 50f;
            public const float PrixHauteur    = 34f;
            public const float BandeauCorps   = 18f;
            /// <summary>
            /// This is a fraction of the featured area given to its art; width is also capped at
            /// VedetteArtLargeurMax. For example, 0.88 of a 700-pixel width is 616, which would
            /// then be capped to 512.
            /// </summary>
            public const float VedetteArtPart = 0.78f;
            public const float VedetteArtLargeurPart = 0.88f;
            public const float VedetteArtLargeurMax = 512f;
            public const float OffreLueurInterneLargeur = 14f;
            public const float BadgeLargeurMinimale = 243f;
            public const float BadgeJourDuMot = 22f;
            public const float BonusHauteur = 46f;
            public const float BonusRayon = 14f;
            // Le halo de scène d'accueil bonus
            public const float HaloCote = 1060f;
            public const float HaloAlpha = 1f;
            public const float RayonsCote = 1120f;
            public const float RayonsAlpha = 0.95f;
            public const float ConfettiCote = 34f;
            public const float PisteEtiquetteLargeur = 148f;
            // Le double liseré d'or d'une offre premium.
            public const float PassePremiumLisereLargeur = 2f;

            /// <summary>La teinte d'offre d'un rang : 1 commun … 5 légendaire, jeton sinon.</summary>
            public static Color TeinteDOffre(int rang)
            {
                // Ranks 1 to 5 map to common through legendary. Any other value, including 0,
                // negatives and anything above 5, falls through to the token colour, so an
                // out-of-range rank never throws.
                switch (rang)
                {
                    case 1: return OffreCommun;
                    case 2: return OffrePeuCommun;
                    case 3: return OffreRare;
                    case 4: return OffreEpique;
                    case 5: return OffreLegendaire;
                    default: return OffreJeton;
                }
            }

            /// <summary>La teinte de bandeau d'un rang : 1 commun … 5 légendaire, jeton sinon.</summary>
            public static Color TeinteDeBandeau(int rang)
            {
                // Uses the same rank mapping as TeinteDOffre: any rank outside 1 to 5 gets the
                // token banner colour.
                switch (rang)
                {
                    case 1: return BandeauCommun;
                    case 2: return BandeauPeuCommun;
                    case 3: return BandeauRare;
                    case 4: return BandeauEpique;
                    case 5: return BandeauLegendaire;
                    default: return BandeauJeton;
                }
            }

            public static readonly Color OffreRare      = Hex("#D7E9FD", 1f);
            public static readonly Color OffreEpique    = Hex("#E3D0FC", 1f);
            public static readonly Color OffrePeuCommun = Hex("#DBF4E1", 1f);
            public static readonly Color OffreLegendaire = Hex("#FEECCC", 1f);
            public static readonly Color OffreCommun    = Hex("#E9EEF8", 1f);
            public static readonly Color OffreJeton     = Hex("#FEE2C9", 1f);

            // Même famille que les offres, tons un cran plus affirmés.
            public static readonly Color BandeauRare       = Hex("#C2DDFD", 1f);
            public static readonly Color BandeauEpique     = Hex("#D8BFFD", 1f);
            public static readonly Color BandeauPeuCommun  = Hex("#C6F0D2", 1f);
            public static readonly Color BandeauLegendaire = Hex("#FDE3B0", 1f);
            public static readonly Color BandeauCommun     = Hex("#DCE5F4", 1f);
            public static readonly Color BandeauJeton      = Hex("#FDE1C9", 1f);

            public static readonly Color OffreLueurInterne    = Hex("#FFFFFF", 0.5f); // la gemme intérieure qui remonte
            public static readonly Color BonusFond            = Hex("#FFFFFF", 0.92f);
            public static readonly Color BonusBord            = Hex("#DCE3F6", 1f);
            public static readonly Color HaloTeinte           = Hex("#FFF6E4", 1f);   // l'halo or doux

            public static readonly Color ConfettiBleu = Hex("#7EB6F0", 1f);
            public static readonly Color ConfettiJaune = Hex("#FBD25E", 1f);

            /// <summary>
            /// These are pixel offsets from the bonus scene centre, one per confetti. All four have
            /// negative y, so they sit on the same vertical side of the centre.
            /// </summary>
            public static readonly Vector2[] Confettis =
            {
                new Vector2(-274f, -233f),
                new Vector2(-309f, -491f),
                new Vector2(300f, -520f),
                new Vector2(208f, -342f),
            };

            public static readonly Color PassePremiumLisere = Hex("#F2CE6B", 1f);
        }

        /// <summary>Les boutons doux de l'accueil.</summary>
        public static class BoutonsDoux
        {
            public const float Adoucir = 0.4f;
            /// <summary>
            /// Set at 0.5, this places the gradient stop halfway along the radius.
            /// </summary>
            public const float Arret = 0.5f;            // l'arrêt à mi-rayon

            public const float LisereHautLargeur = 1.25f;     // la largeur du trait clair
            public const float LisereHautRetrait = 1f;     // son retrait par rapport au bord du bouton
            public const float LisereHautPuissance = 2.5f;     // la fondue qui monte du haut
            /// <summary>
            /// Angle 90° points straight up, so the light comes from the top edge.
            /// </summary>
            public const float LumiereAngle = 90f;      // le haut est le 90°
            public const float RefletHautLargeur = 4f;      // la hauteur de la lame
            public const float RefletHautMontee = 1.25f;     // la fondue qui monte
            public const float LueurFondColoreLargeur = 14f;  // la largeur de l'anneau
            public const float OmbreInterneAppuiFrac = 0.2f;
            public const float LueurLargeur = 6f;      // la largeur du halo derrière le bouton
            public const float OmbreAlphaJaune = 0.2f;
            public const float OmbreAlphaClaire = 0.12f;
            public const float OmbreAlphaDanger = 0.2f;
            public const float OmbreAlphaEncre = 0.2f;

            public const float FocusAnneau = 2f;      // l'épaisseur de l'anneau de focus
            public const float FocusAdoucir = 1f;
            public const float FocusHaloLargeur = 16f;
            public const float FocusHaloDouceur = 1.5f;
            public const float FocusPulse = 0.35f;

            public const float OmbreAlphaCarte = 0.1f;
            public const float DesigneeHaloLargeur = 18f;
            public const float DesigneeHaloDouceur = 1.2f;
            public const float OmbreAlphaDesignee = 0.18f;
            public const float PremiumCadreLargeur = 10f;
            public const float PremiumHaloLargeur = 10f;
            public const float PremiumHaloDouceur = 1.4f;
            public const float OffreHaloTeinte = 0.3f;
            public const float LueurDesCartesAlpha = 0.6f;
            public const float LueurDesCartesLargeur = 1.6f;
            public const float OffreHaloLargeur = 28f;
            public const float OffreHaloDouceur = 1.6f;
            public const float LueurCarteOffreLargeur = 22.4f;
            public const float PremiumJanteLargeur = 11f;
            public static readonly Color JauneHaut   = Hex("#FEE68C"); // haut du jaune doux
            public static readonly Color JauneBas    = Hex("#F9C951"); // bas du jaune doux
            public static readonly Color ClairHaut   = Hex("#FFFFFF"); // haut du bouton clair
            public static readonly Color ClairMilieu = Hex("#F6F8FE"); // un brin de bleu
            public static readonly Color ClairBas    = Hex("#ECF0FB"); // un peu plus fort
            public static readonly Color DangerHaut  = Hex("#EA5360");
            public static readonly Color DangerBas   = Hex("#CC2635");
            public static readonly Color LisereHaut  = Hex("#FFFFFF", 0.9f); // l'arête claire du haut
            public static readonly Color EncreLisere = Hex("#FFFFFF", 0.28f);
            public static readonly Color RefletHaut  = Hex("#FFFFFF", 0.33f);
            public static readonly Color EncreReflet = Hex("#FFFFFF", 0.2f);  // plus léger sur l'encre
            // L'ombre du bouton enfoncé.
            public static readonly Color OmbreInterneAppui = Hex("#000000", 0.06f);
            public static readonly Color RefletFondColore = Hex("#FFFFFF", 0.1f);
            public static readonly Color LueurFondColore = Hex("#FFFFFF", 0.25f);
            public static readonly Color JauneLueur  = Hex("#FFF3B8", 0.45f); // une lueur crème ambrée
            public static readonly Color ClairLueur  = Hex("#FFFFFF", 0.55f);
            public static readonly Color DangerLueur = Hex("#FF8C95", 0.35f);

            /// <summary>
            /// This packs shadow settings as four components rather than a position; OmbreDeContact
            /// uses the same layout with smaller values (0.06 and 0.20 against 0.10 and 0.34).
            /// </summary>
            public static readonly Vector4 Ombre        = new Vector4(0f,     0.10f, 0.34f, 0f);
            public static readonly Color OmbreChaude    = Hex("#A8641E"); // l'ombre chaude
            public static readonly Color OmbreFroide    = Hex("#3B4A86"); // l'ombre bleutée
            public static readonly Color OmbreRouge     = Hex("#8A1520"); // l'ombre du bouton de danger
            public static readonly Color FocusAnneauClair  = Hex("#FDD35E", 0.85f); // l'anneau d'un élément crème
            /// <summary>
            /// On a yellow element, a yellow focus ring would blend in, so the ring is white
            /// instead.
            /// </summary>
            public static readonly Color FocusAnneauSurJaune = Hex("#FFFFFF", 0.95f); // l'anneau d'un élément jaune — un premier plan blanc
            public static readonly Color FocusHaloClair    = Hex("#FDD35E", 0.6f);  // le halo clair
            /// <summary>
            /// On yellow, the halo switches to amber so it does not disappear against the
            /// background.
            /// </summary>
            public static readonly Color FocusHaloSurJaune = Hex("#EE9A2E", 0.5f);  // le halo sur jaune — l'ambre pour ne pas se perdre
            public static readonly Color FocusAnneauBleu   = Hex("#4D82FF", 0.85f);
            public static readonly Color FocusHaloBleu     = Hex("#4D82FF", 0.45f);
            /// <summary>L'ombre de contact plus douce que l'ombre du bouton.</summary>
            public static readonly Vector4 OmbreDeContact = new Vector4(0f, 0.06f, 0.20f, 0f);

            public static readonly Color DesigneeHalo      = Hex("#FDC93A", 0.92f); // l'anneau d'or du « préféré »

            public static readonly Color PremiumCadre      = Hex("#FFD978", 0.85f); // le cadre d'or premium
            public static readonly Color PremiumHalo       = Hex("#FFD978", 0.45f); // son halo, doux et gros

            public static readonly Color VedetteHaloClair  = Hex("#E4D4FF", 0.75f); // l'halo d'une offre-vedette violette
            public static readonly Color OffreHaloEpique   = Hex("#C49CFF", 0.62f); // l'halo d'une offre épique
            public static readonly Color OffreHaloLegendaire = Hex("#FFC23D", 0.7f); // l'halo d'une légendaire, l'or assumé
            public static readonly Color OffreLumiereLegendaire = Hex("#FFD45C", 0.42f);
            public static readonly Color LueurCarteOffre   = Hex("#FFFFFF", 0.3f);  // une lueur craie discrète
            public static readonly Color PremiumJante      = Hex("#FFC93C", 0.62f); // la jante d'or, nettement visible
        }

        /// <summary>La carte de joueur (2026-06-03|2026-06-04).</summary>
        public static partial class CarteDeJoueur
        {
            // Le canevas sur le portrait — le portrait sur le bouton ou la plaque.
            public const float CanevasSurPortrait = 1.75f;
            // Les seuils d'économie de GPU en dessous desquels une carte assez petite perd ses effets.
            public const float SeuilAnimation = 80f;
            public const float SeuilEtincelles = 64f;
            public const float SeuilGrandesImages = 96f;
            public const float SeuilLeger = 64f;
            public const float PortraitRetraitFraction = 0.02f;
            public const float RepliAnneauFraction = 0.035f;
            public const float CarteVerticaleRayon = 20f;
            /// <summary>
            /// The fade stops must stay in increasing order: start 0.5, then middle 0.62 at alpha
            /// 0.88, then end 0.68.
            /// </summary>
            public const float FonduDebut = 0.5f;
            public const float FonduMilieu = 0.62f;
            public const float FonduAlphaMilieu = 0.88f;
            public const float FonduFin = 0.68f;

            public const float CarteLisere = 5f;
            public const float CarteLueur = 16f;
            public const float BordDeBaseAlpha = 0.85f;
            public const float CartePortrait = 104f;
            public const float CartePortraitCentre = 0.6f;
            public const float CartePseudoY = 104f;
            public const float CarteTitreY = 60f;
            public const float CarteChipHauteur = 28f;
            public const float CarteChipMarge = 12f;
            public const float CarteChipGlyphe = 14f;
            public const float CarteChipCorps = 13f;
            public const float CarteChipEspacement = 4f;
            public const float AnneauSurPortrait = 0.62f;

            public const float CarteVitrineHaut = 24f;

            public const float PresentationTitreHaut = 84f;
            public const float PresentationChipsHaut = 168f;
            public const float PresentationMascotteCote = 160f;
            public const float PresentationRangeeY = 30f;
            public const float PresentationCarteEcart = 22f;
            public const float PresentationBandeauHauteur = 64f;
            public const float PresentationBandeauHaut = 868f;

            public const float PlaqueFonduDebut = 0.3f;
            public const float PlaqueFonduMilieu = 0.52f;
            public const float PlaqueFonduAlphaMilieu = 0.8f;
            public const float PlaqueFonduFin = 0.68f;

            /// <summary>
            /// The end stop, 2.2, lies past 1. If these positions are normalised, the light fade
            /// never reaches its end within the plate.
            /// </summary>
            public const float PlaqueFonduLegerDebut = 0.38f;
            public const float PlaqueFonduLegerMilieu = 0.6f;
            public const float PlaqueFonduLegerAlphaMilieu = 0.28f;
            public const float PlaqueFonduLegerFin = 2.2f;

            public const float BandeauPortrait = 88f;
            public const float BandeauPortraitX = 64f;
            public const float BandeauTexteX = 128f;
            public const float BandeauPseudoY = 30f;
            public const float BandeauTitreY = -2f;
            public const float BandeauRangY = -34f;
            public const float BandeauFonduDebut = 0.16f;
            public const float BandeauFonduMilieu = 0.33f;
            public const float BandeauFonduAlphaMilieu = 0.78f;
            public const float BandeauFonduFin = 0.56f;

            public const float BanniereRetrait = 2f;
            /// <summary>Le verre du fondu du bandeau.</summary>
            public static readonly Color BandeauVerre = SurfaceVerre;

            public const float TitreHauteur = 28f;
            public const float TitreMarge = 14f;
            public const float TitreLisere = 2f;
            public const float TitreCorps = 15f;
            public const float MedailleEcart = 6f;
            /// <summary>La marge minimale du titre près des bords.</summary>
            public const float TitreMargeMin = 8f;
            public const float TitreHauteurCarte = 30f;
            public const float TitreCorpsCarte = 16f;
            public const float Medaille = 30f;
            public const float MedailleCarte = 34f;
            public const float LigneRetrait = 0.82f;
            /// <summary>
            /// This sets the lowest fraction the title size may shrink to. For example, with a
            /// title size of 15, the title never drops below 15 × 0.72 = 10.8.
            /// </summary>
            public const float TitreCorpsPlancher = 0.72f;
            public const float PlaqueRayon = 20f;

            public const float PlaquePortrait = 112f;
            public const float PlaquePortraitX = 96f;
            public const float PlaqueTexteX = 186f;
            public const float PlaquePseudoY = 20f;
            public const float PlaqueTitreY = -26f;
            public const float PlaquePseudoCorps = 40f;

            // L'éditeur d'identité
            public const float EditeurMarge = 36f;
            public const float EditeurEnteteY = 44f;
            public const float EditeurFiletY = 80f;
            public const float EditeurSectionPlaqueY = 116f;
            public const float EditeurPlaqueHaut = 140f;
            /// <summary>La plaque de l'éditeur ; l'inspection la pose au même coin.</summary>
            public static readonly Vector2 EditeurPlaque = new Vector2(EditeurSelectionLargeur, 176f);
            public static readonly Vector2 InspectionPlaqueCoin = new Vector2(EditeurMarge, EditeurPlaqueHaut);
            public const float EditeurSectionBasY = 346f;
            public const float EditeurCarteHaut = 372f;
            /// <summary>
            /// The editor shows the card at 0.66 scale; for example, a 232-wide view becomes about
            /// 153.
            /// </summary>
            public const float EditeurCarteEchelle = 0.66f;
            public const float EditeurListeX = 256f;
            public const float EditeurLigneHaut = 372f;
            public const float EditeurLigneEcart = 12f;
            public const float EditeurLignePortrait = 52f;
            public const float EditeurNoteHaut = 552f;
            public const float EditeurTitreCorps = 24f;
            public const float EditeurTitreLargeur = 300f;
            public const float EditeurVueLargeur = 232f;
            public const float EditeurCarteRetrait = 12f;
            public const float EditeurNoteHauteur = 96f;
            public const float EditeurGrilleX = 32f;
            public const float EditeurOngletsY = 60f;
            public const float EditeurOngletsHauteur = 64f;
            public const float EditeurToucheOnglet = 40f;
            public const float EditeurEnteteGrilleY = 144f;
            public const float EditeurCompteurLargeur = 520f;
            public const float EditeurCompteurCorps = 22f;
            public const float EditeurFiltresLargeur = 420f;
            public const float EditeurFiltreHauteur = 44f;
            public const float EditeurAscenseurX = 14f;
            public const float EditeurErreurGlyphe = 0.6f;
            public const float EditeurBoutonReessayer = 220f;
            public const float EditeurSelectionLargeur = 640f;
            public const float EditeurPiedRangee = 40f;
            public const float EditeurPiedChip = 32f;
            public const float EditeurPiedSourceY = 22f;

            public const float EditeurGrilleHaut = 178f;
            /// <summary>
            /// The item grid has five columns; changing this count also changes how many tiles fit
            /// in each row.
            /// </summary>
            public const int EditeurColonnes = 5;
            public const float EditeurPiedY = 724f;
            public const float EditeurBoutonEquiper = 256f;


            /// <summary>La tuile de la grille de l'éditeur.</summary>
            public static readonly Vector2 EditeurTuile = new Vector2(188f, 240f);
            public const float TuileApercuY = 84f;
            public const float TuileNomY = 170f;
            public const float TuileStatutY = 204f;
            public const float TuilePortrait = 100f;
            public const float TuileMedaille = 92f;
            public const float TuileCoin = 28f;
            public const float TuileCoinMarge = 10f;
            public const float TuileTitreDecalage = 12f;
            public const float TuileTitreHauteur = 36f;
            public const float TuileTitreCorps = 17f;
            public const float TuileContourBanniere = 2f;
            public const float EditeurToucheEntree = 44f;
            public const float TuileStatutHauteur = 28f;
            public const float TuileStatutCorps = 13f;
            public const float TuileStatutGlyphe = 14f;
            public const float TuileCadenasFraction = 0.8f;
            public const float EditeurLignePartDuPseudo = 0.34f;
            public const float EditeurLignePoint = 10f;
            /// <summary>
            /// This is the phase offset between tiles, so their animations do not all pulse at the
            /// same moment.
            /// </summary>
            public const float EditeurDephasageDesTuiles = 0.137f;
            public const float TuileApercuVerrouille = 0.55f;
            public const float TuileBanniereRayon = 14f;
            public const float TuileGlypheAucune = 0.5f;
        }
    }
}
