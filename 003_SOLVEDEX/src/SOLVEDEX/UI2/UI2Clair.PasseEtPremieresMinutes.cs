/*
 * Holds fixed layout numbers and colours for several screens as static data. A Profil record
 * gathers per-device positions, sizes and text sizes. Two ready instances fill it, one for a 1920
 * by 1080 frame and one for a 2532 by 1170 frame. Further nested classes keep constants, colours
 * built through Hex, and a few get-only properties that are recomputed from other members on each
 * read. All fields are const or static readonly; the one mutable part is the orbes array inside
 * each Profil, which every copy of that profile shares.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static partial class UI2Clair
    {
        public static partial class Passe
        {
            /// <summary>
            /// Plain value type with public fields only. Copying it copies every number, but orbes
            /// is an array reference, so copies still point at the same array. Each instance below
            /// fills it with an object initializer, and any field left out keeps its default of
            /// zero or false.
            /// </summary>
            public struct Profil
            {
                /// <summary>
                /// True in the Telephone instance and false in Pc.
                /// </summary>
                public bool telephone;
                /// <summary>
                /// echelle is 1 for Pc and 0.5128205 for Telephone; origineX is 0 for Pc and 141
                /// for Telephone.
                /// </summary>
                public float echelle, origineX;
                /// <summary>
                /// Frame width and height: 1920 by 1080 on Pc, 2532 by 1170 on Telephone.
                /// </summary>
                public Vector2 format;
                public Vector3 retour;
                /// <summary>
                /// cibleRetour and ciblePlus are both 0 on Pc and 72 on Telephone, so only the
                /// Telephone profile gives them a nonzero value.
                /// </summary>
                public float cibleRetour;
                /// <summary>
                /// Telephone leaves this at Vector2.zero, as it does aidesDeSaut and puceDeRetour;
                /// only Pc gives these three positions real values.
                /// </summary>
                public Vector2 placeDeLaTouche;
                public float titreX, titreY;
                public float corpsTitre, corpsSous, corpsDate, corpsSolde, corpsPlus;
                /// <summary>
                /// In Telephone, soldesX1 (2391) equals fiche.z of that profile. In Pc the two
                /// differ, at 1880 and 1792.
                /// </summary>
                public float soldesX1, soldesCy, soldesH, soldesIcone;
                public float ecartDuPlus, ciblePlus;
                public float horizon;
                /// <summary>
                /// halo.x equals creatureX in both profiles, 345 on Pc and 420 on Telephone; they
                /// are separate fields, so changing one does not move the other.
                /// </summary>
                public Vector4 halo;
                /// <summary>
                /// Variable length: Pc lists four entries and Telephone three. Because the array
                /// sits inside a static readonly field, only the reference is fixed. Its elements
                /// can still be changed, and such a change is seen by every reader of that profile.
                /// </summary>
                public Vector4[] orbes;
                public float creatureX, creaturePieds, creatureHauteur;
                public Vector2 legendeY, corpsLegende;
                /// <summary>
                /// In Pc, bordHaut and bordBas both end with 648 and 1920. Telephone uses different
                /// last pairs for each: 780 and 1500 for the top, 820 and 1400 for the bottom.
                /// </summary>
                public Vector4 bordHaut, bordBas;
                /// <summary>
                /// True on Pc, false on Telephone.
                /// </summary>
                public bool perspective;
                /// <summary>
                /// bandeX1 is 2010 on Pc, beyond the 1920 frame width, and 1900 on Telephone,
                /// inside its 2532 width.
                /// </summary>
                public float bandeX0, bandeX1, rayonDeTete;
                /// <summary>
                /// On Telephone, fondu.y is 1900, the same as bandeX1. On Pc, fondu ends at 1792,
                /// short of bandeX1.
                /// </summary>
                public Vector2 fondu;
                public bool fonduDuVerre;
                /// <summary>
                /// teteX1 equals debut in both profiles: 804 on Pc and 872 on Telephone.
                /// </summary>
                public float teteX1;
                /// <summary>
                /// pasPlein and pasVide are two separate step sizes: 176 and 32 on Pc, 212 and 48
                /// on Telephone.
                /// </summary>
                public float debut, pasPlein, pasVide, ligne;
                public Vector2 premiumBoite, medaillon;
                /// <summary>
                /// In both profiles these rise in the order premiumObjet, premiumMontants,
                /// premiumPilule. All three fall between the two premiumBoite numbers: 256 to 394
                /// within 182 to 432 on Pc, and 528 to 700 within 452 to 750 on Telephone.
                /// </summary>
                public float premiumObjet, premiumObjetH, premiumObjetL, premiumMontants, premiumPilule;
                /// <summary>
                /// These also rise in both profiles, in the order gratuitObjet, gratuitAppui,
                /// gratuitMontants, gratuitPilule. Each sits above the premium values: 590 to 738
                /// on Pc, 890 to 1042 on Telephone.
                /// </summary>
                public float gratuitObjet, gratuitObjetH, gratuitObjetL, gratuitAppui, gratuitMontants, gratuitPilule;
                public float piluleH, corpsPilule, largeurDeStation;
                /// <summary>
                /// perleCourante is larger than perle in both profiles: 30 against 21 on Pc, 36
                /// against 28 on Telephone.
                /// </summary>
                public float perle, perleCourante;
                public float corpsMontant, corpsPerle, corpsPerleCourante, corpsVide;
                public float corpsLegendeDeBande, corpsCompte, corpsAReclamer;
                public float legendeX, legendeHaut, legendeBas, ecartActif, cadenasDeTete;
                public float ongletH, corpsOnglet, ongletEcart;
                public Vector4 fiche;
                /// <summary>
                /// laitRuban and laitFiche are fractions below one, unlike the larger sizes around
                /// them.
                /// </summary>
                public float rayonDeFiche, laitRuban, laitFiche;
                public float corpsLigne1, corpsNom, corpsEtiquette, corpsFiche, corpsBouton, corpsPrix, boutonH;
                public Vector2 aidesDeSaut, puceDeRetour;
                /// <summary>
                /// Pc uses 678, 846 and 898, and its second value matches aidesDeSaut.y. Telephone
                /// repeats 378 for the second and third values.
                /// </summary>
                public Vector3 misAJour;
                public float glyphe, corpsAide;
            }

            /// <summary>
            /// These colours are built once, when the class initialises, each from a hex code and a
            /// second number given to Hex.
            /// </summary>
            public static readonly Color LigneAtteinte = Hex("#9C620F", 1f);
            /// <summary>
            /// Uses the same hex code and number as CocheDiscrete, but the two are separate fields,
            /// so changing one leaves the other as it was.
            /// </summary>
            public static readonly Color LigneAVenir  = Hex("#6E75A0", 1f);
            public static readonly Color LueurDeLaLigne = Hex("#FFDE96", 0.30f);
            public static readonly Color TeteHaut = Hex("#E2AA40", 1f);
            public static readonly Color TeteBas  = Hex("#B07416", 1f);
            public static readonly Color TeteLueur= Hex("#FFD678", 0.6f);
            public static readonly Color Lait = Hex("#F9FAFF", 1f);
            public static readonly Color JanteOr = Hex("#F3C460", 1f);
            public static readonly Color JanteOrDouce = Hex("#FFECBA", 1f);
            public static readonly Color MedaillonHaut = Hex("#FFFCF4", 1f);
            public static readonly Color MedaillonBas  = Hex("#FCF6E8", 1f);
            public static readonly Color MedaillonHautPris = Hex("#FFFAEC", 1f);
            public static readonly Color MedaillonBasPris  = Hex("#FDF3DC", 1f);
            public static readonly Color PiluleEteinte = Hex("#E6EAF4", 1f);
            public static readonly Color EncreEteinte  = Hex("#5C668C", 1f);
            public static readonly Color PiluleCreme   = Hex("#FFF6DC", 1f);
            public static readonly Color CocheHaut = Hex("#2CB270", 1f);
            public static readonly Color CocheBas  = Hex("#188C56", 1f);
            public static readonly Color CocheDuMot= Hex("#1A8C58", 1f);
            public static readonly Color CocheDiscrete = Hex("#6E75A0", 1f);
            /// <summary>
            /// Takes the value of OrBrule when this class initialises. Color is a struct, so this
            /// is a copy: it will not follow a later change to OrBrule.
            /// </summary>
            public static readonly Color Compte = OrBrule;
            public static readonly Color PerleHaut = Hex("#FFFFFF", 1f);
            public static readonly Color PerleBas  = Hex("#EAEEFC", 1f);
            public static readonly Color PerleAVenirHaut = Hex("#F6F7FD", 1f);
            public static readonly Color PerleAVenirBas  = Hex("#E2E5F4", 1f);
            public static readonly Color HaloDesigne = Hex("#FDE48F", 0.5f);
            public static readonly Color HaloDeColonne = Hex("#FFF2C6", 0.8f);
            public static readonly Color Flaque = Hex("#FFFFFF", 0.62f);
            public static readonly Color OmbreDeContact = Hex("#626484", 0.38f);
            public static readonly Color OmbreDeLaBande = Hex("#5A5F8C", 0.30f);
            /// <summary>
            /// Four opaque colours in two pairs, each pair a top and a bottom, followed by one
            /// translucent colour at 0.85.
            /// </summary>
            public static readonly Color CycloMurHaut = Hex("#D4D8EA", 1f);
            public static readonly Color CycloMurBas  = Hex("#E4E7F4", 1f);
            public static readonly Color CycloSolHaut = Hex("#EEF0F9", 1f);
            public static readonly Color CycloSolBas  = Hex("#E0E3F0", 1f);
            public static readonly Color CycloHalo = Hex("#F7F9FF", 0.85f);

            /// <summary>
            /// Frame of 1920 by 1080 with echelle 1 and origineX 0. Every field of Profil is set
            /// here, so none falls back to a default.
            /// </summary>
            public static readonly Profil Pc = new Profil
            {
                telephone = false, echelle = 1f, origineX = 0f,
                format = new Vector2(1920f, 1080f),
                retour = new Vector3(76f, 76f, 36f), cibleRetour = 0f,
                placeDeLaTouche = new Vector2(130f, 72f),
                titreX = 218f, titreY = 78f,
                corpsTitre = 50f, corpsSous = 38f, corpsDate = 26f, corpsSolde = 32f, corpsPlus = 30f,
                soldesX1 = 1880f, soldesCy = 76f, soldesH = 72f, soldesIcone = 34f,
                ecartDuPlus = 14f, ciblePlus = 0f,
                horizon = 795f,
                halo = new Vector4(345f, 480f, 400f, 560f),
                orbes = new[] { new Vector4(70f, 150f, 12f, 0.85f), new Vector4(612f, 124f, 15f, 0.9f),
                                new Vector4(1690f, 132f, 11f, 0.8f), new Vector4(868f, 1004f, 12f, 0.75f) },
                creatureX = 345f, creaturePieds = 908f, creatureHauteur = 770f,
                legendeY = new Vector2(968f, 1008f), corpsLegende = new Vector2(26f, 30f),
                bordHaut = new Vector4(146f, 188f, 648f, 1920f), bordBas = new Vector4(802f, 778f, 648f, 1920f),
                perspective = true,
                bandeX0 = 648f, bandeX1 = 2010f, rayonDeTete = 72f,
                fondu = new Vector2(1712f, 1792f), fonduDuVerre = false,
                teteX1 = 804f,
                debut = 804f, pasPlein = 176f, pasVide = 32f, ligne = 486f,
                premiumBoite = new Vector2(182f, 432f), medaillon = new Vector2(146f, 132f),
                premiumObjet = 256f, premiumObjetH = 88f, premiumObjetL = 104f,
                premiumMontants = 330f, premiumPilule = 394f,
                gratuitObjet = 590f, gratuitObjetH = 100f, gratuitObjetL = 140f,
                gratuitAppui = 642f, gratuitMontants = 656f, gratuitPilule = 738f,
                piluleH = 52f, corpsPilule = 27f, largeurDeStation = 160f,
                perle = 21f, perleCourante = 30f,
                corpsMontant = 27f, corpsPerle = 26f, corpsPerleCourante = 30f, corpsVide = 26f,
                corpsLegendeDeBande = 27f, corpsCompte = 36f, corpsAReclamer = 24f,
                legendeX = 692f, legendeHaut = 56f, legendeBas = 26f, ecartActif = 30f, cadenasDeTete = 22f,
                ongletH = 40f, corpsOnglet = 25f, ongletEcart = 14f,
                fiche = new Vector4(946f, 808f, 1792f, 1052f), rayonDeFiche = 40f,
                laitRuban = 0.33f, laitFiche = 0.40f,
                corpsLigne1 = 26f, corpsNom = 44f, corpsEtiquette = 25f, corpsFiche = 26f, corpsBouton = 28f, corpsPrix = 30f,
                boutonH = 64f,
                aidesDeSaut = new Vector2(662f, 846f), puceDeRetour = new Vector2(662f, 902f),
                glyphe = 34f, corpsAide = 25f,
                misAJour = new Vector3(678f, 846f, 898f),
            };

            /// <summary>
            /// Frame of 2532 by 1170. Here telephone and fonduDuVerre are true and perspective is
            /// false, the reverse of Pc. Every field of Profil is set here too.
            /// </summary>
            public static readonly Profil Telephone = new Profil
            {
                telephone = true, echelle = 0.5128205f, origineX = 141f,
                format = new Vector2(2532f, 1170f),
                retour = new Vector3(238f, 96f, 56f), cibleRetour = 72f,
                placeDeLaTouche = Vector2.zero,
                titreX = 322f, titreY = 98f,
                corpsTitre = 64f, corpsSous = 48f, corpsDate = 36f, corpsSolde = 44f, corpsPlus = 44f,
                soldesX1 = 2391f, soldesCy = 96f, soldesH = 104f, soldesIcone = 46f,
                ecartDuPlus = 40f, ciblePlus = 72f,
                horizon = 884f,
                halo = new Vector4(420f, 556f, 410f, 580f),
                orbes = new[] { new Vector4(790f, 262f, 16f, 0.85f), new Vector4(1430f, 330f, 14f, 0.8f), new Vector4(1862f, 252f, 13f, 0.8f) },
                creatureX = 420f, creaturePieds = 990f, creatureHauteur = 800f,
                legendeY = new Vector2(1050f, 1096f), corpsLegende = new Vector2(36f, 38f),
                bordHaut = new Vector4(404f, 444f, 780f, 1500f), bordBas = new Vector4(1100f, 1092f, 820f, 1400f),
                perspective = false,
                bandeX0 = 690f, bandeX1 = 1900f, rayonDeTete = 72f,
                fondu = new Vector2(1730f, 1900f), fonduDuVerre = true,
                teteX1 = 872f,
                debut = 872f, pasPlein = 212f, pasVide = 48f, ligne = 790f,
                premiumBoite = new Vector2(452f, 750f), medaillon = new Vector2(178f, 150f),
                premiumObjet = 528f, premiumObjetH = 100f, premiumObjetL = 118f,
                premiumMontants = 614f, premiumPilule = 700f,
                gratuitObjet = 890f, gratuitObjetH = 114f, gratuitObjetL = 160f,
                gratuitAppui = 948f, gratuitMontants = 962f, gratuitPilule = 1042f,
                piluleH = 64f, corpsPilule = 35f, largeurDeStation = 196f,
                perle = 28f, perleCourante = 36f,
                corpsMontant = 38f, corpsPerle = 36f, corpsPerleCourante = 40f, corpsVide = 36f,
                corpsLegendeDeBande = 35f, corpsCompte = 48f, corpsAReclamer = 35f,
                legendeX = 730f, legendeHaut = 60f, legendeBas = 30f, ecartActif = 40f, cadenasDeTete = 30f,
                ongletH = 58f, corpsOnglet = 36f, ongletEcart = 26f,
                fiche = new Vector4(1920f, 440f, 2391f, 1092f), rayonDeFiche = 44f,
                laitRuban = 0.38f, laitFiche = 0.30f,
                corpsLigne1 = 36f, corpsNom = 46f, corpsEtiquette = 35f, corpsFiche = 36f, corpsBouton = 37f, corpsPrix = 40f,
                boutonH = 106f,
                aidesDeSaut = Vector2.zero, puceDeRetour = Vector2.zero,
                glyphe = 34f, corpsAide = 36f,
                misAJour = new Vector3(1860f, 378f, 378f),
            };
        }

        /// <summary>
        /// Constants are grouped by prefix: Onglet, CartePalier, Poche, Compte, Premium,
        /// EluPremium, Elu, Designee, Gratuit, Piece and Cta. The colours further down follow the
        /// same prefixes, so a group's sizes and colours can be found by name.
        /// </summary>
        public static class PasseR2C
        {
            public static readonly Color OngletTeinte = Hex("#DAE4F4", 1f);

            public const float OngletRayon = 14f;

            public const float OngletRetraitCote = 3f;

            public const float OngletConge = 4.5f;

            public const float CartePalierRayon = 14f;

            public const float PocheHauteur = 30f;

            public const float PocheJour = 9f;

            public const float PocheConge = 6f;

            /// <summary>
            /// PocheLargeurMinimale is 30, the same value as PocheHauteur, but the two are separate
            /// constants.
            /// </summary>
            public const float PocheDebord = 14f;
            public const float PocheLargeurMinimale = 30f;

            /// <summary>
            /// A lower bound of 13 for a text size, below every Corps value elsewhere in this file.
            /// </summary>
            public const float CompteCorpsPlancher = 13f;

            /// <summary>
            /// PremiumArretMilieu is 0.5 and EluPremiumArretMilieu is 0.55. Both are fractions
            /// between 0 and 1, unlike the widths around them.
            /// </summary>
            public const float PremiumArretMilieu = 0.5f;

            public const float PremiumLisereLargeur = 3f;

            public const float PremiumBandeLargeur = 4f;

            public const float PremiumFiletLargeur = 2f;

            public const float PremiumEncoche = 5f;

            public const float PremiumLueurInterneLargeur = 20f;

            public const float PremiumHaloLargeur = 5f;

            public const float PremiumHaloDouceur = 1.6f;

            public const float PremiumEclatRayon = 4.5f;

            /// <summary>
            /// A factor slightly above one rather than a length.
            /// </summary>
            public const float EluPremiumEchelleDuDegrade = 1.1f;

            public const float EluPremiumArretMilieu = 0.55f;

            public const float EluJanteLargeur = 5f;

            public const float EluFiletLargeur = 3f;

            public const float EluRivetRetrait = 12f;
            public const float EluRivetRayon = 3.2f;

            public const float EluHaloLargeur = 10f;

            public const float EluLueurInterneLargeur = 14f;

            public const float DesigneeLisereLargeur = 3f;

            public const float DesigneeHaloLargeur = 10f;

            public const float GratuitJanteLargeur = 3f;

            public const float GratuitFiletLargeur = 2f;

            public const float PieceContourLargeur = 2.5f;

            public const float PieceOmbreFlou = 5f;

            public const float PieceHaloPremiumLargeur = 6f;

            public const float PieceHaloEluLargeur = 8f;

            public const float PieceBordLumiereLargeur = 3f;

            /// <summary>
            /// Given as 0.09, a fraction, while the other Piece widths run from 2.5 up.
            /// </summary>
            public const float PieceBrillanceLargeur = 0.09f;

            public const float CtaArcRetrait = 3f;

            public const float CtaArcLargeur = 2.5f;

            public const float CtaArcAngle = 90f;

            public const float CtaArcPuissance = 6f;

            public const float CtaArcNet = 1f;

            public const float CtaJanteDoreeLargeur = 4f;

            /// <summary>
            /// Between 0 and 1, unlike the Cta widths around it.
            /// </summary>
            public const float CtaJanteDoreeDurete = 0.6f;

            public const float CtaAnneauCremeLargeur = 2f;
            public const float CtaAnneauCremeRetrait = 3f;

            public const float CtaLueurInterneLargeur = 4f;

            public static readonly Color PremiumHaut = Hex("#CBB2E6", 1f);
            public static readonly Color PremiumMilieu = Hex("#D9C3EC", 1f);
            public static readonly Color PremiumBas = Hex("#E7D3EE", 1f);
            public static readonly Color PremiumLisere = Hex("#F6E6B2", 1f);
            public static readonly Color PremiumBande = Hex("#FFF5E8", 1f);
            public static readonly Color PremiumFilet = Hex("#F2DD9E", 1f);
            public static readonly Color PremiumLueurInterne = Hex("#FFF4DC", 0.8f);
            public static readonly Color PremiumHalo = Hex("#FFEBB0", 0.25f);
            public static readonly Color PremiumEclat = Hex("#F7D774", 1f);
            public static readonly Color PremiumLumierePied = Hex("#FFFFFF", 0.4f);
            /// <summary>
            /// PremiumLumierePosition and PremiumLumiereTaille hold fractions such as -0.85 and
            /// 0.62, not sizes like the constants above.
            /// </summary>
            public static readonly Vector2 PremiumLumierePosition = new Vector2(0f, -0.85f);
            public static readonly Vector2 PremiumLumiereTaille = new Vector2(0.62f, 0.2f);

            public static readonly Color EluPremiumCentre = Hex("#FFD965", 1f);
            public static readonly Color EluPremiumMilieu = Hex("#F2B654", 1f);
            public static readonly Color EluPremiumBord = Hex("#CF9747", 1f);
            /// <summary>
            /// Offset of 0.18 on y only, a fraction in the same style as PremiumLumierePosition.
            /// </summary>
            public static readonly Vector2 EluPremiumCentreDuDegrade = new Vector2(0f, 0.18f);
            public static readonly Color EluJante = Hex("#FCEFC0", 1f);
            public static readonly Color EluFilet = Hex("#FFFCEA", 1f);
            public static readonly Color EluRivet = Hex("#FFF4CF", 1f);
            public static readonly Color EluHalo = Hex("#FFD966", 0.25f);
            public static readonly Color EluLueurInterne = Hex("#FFE7A6", 0.35f);
            public static readonly Color EluGratuitHaut = Hex("#FFDE88", 1f);
            public static readonly Color EluGratuitBas = Hex("#FDD676", 1f);

            public static readonly Color DesigneeHalo = Hex("#FFD35E", 0.35f);
            public static readonly Color DesigneeFilet = Hex("#FFFFFF", 0.95f);

            public static readonly Color GratuitJante = Hex("#FAFBFF", 0.65f);
            public static readonly Color GratuitFilet = Hex("#D4DBED", 1f);

            public static readonly Color PieceContour = Hex("#FFFFFF", 1f);
            public static readonly Color PieceOmbre = Hex("#1B2459", 0.17f);
            /// <summary>
            /// Shifts only along y, by -4, with no sideways part.
            /// </summary>
            public static readonly Vector2 PieceOmbreDecalage = new Vector2(0f, -4f);
            public static readonly Color PieceHaloPremium = Hex("#FFD36A", 0.3f);
            public static readonly Color PieceHaloElu = Hex("#FFE9A6", 0.5f);
            public static readonly Color PieceBordLumiere = Hex("#FFFFFF", 0.22f);
            public static readonly Color PieceBrillance = Hex("#FFFFFF", 0.9f);

            public static readonly Color CtaHaut = Hex("#FFE58F", 1f);
            public static readonly Color CtaBas = Hex("#FCC850", 1f);
            public static readonly Color CtaContourHaut = Hex("#F4D98E", 1f);
            public static readonly Color CtaContourBas = Hex("#DE9E36", 1f);
            public static readonly Color CtaLevre = Hex("#EFAE3E", 0.38f);
            public static readonly Color CtaRefletBas = Hex("#FFE68E", 0.55f);
            public static readonly Color CtaArc = Hex("#FFFFFF", 0.95f);
            public static readonly Color CtaJanteDoree = Hex("#FFEE9E", 0.55f);
            public static readonly Color CtaAnneauCreme = Hex("#FFF3BE", 0.85f);
            public static readonly Color CtaLueurInterne = Hex("#FFF0A8", 0.55f);

            /// <summary>
            /// A single colour outside the prefix groups above.
            /// </summary>
            public static readonly Color EncreSurJaune = Hex("#0E1436", 1f);
        }

        public static partial class PasseRecompenses
        {
            /// <summary>
            /// This class mixes consts, static readonly vectors and get-only properties. The
            /// properties are expression-bodied, so each read recomputes them from the members they
            /// name and picks up any change there.
            /// </summary>
            public const float Medaillon = 112f;

            public const float ChiffreCorps = 50f;
            public const float ChiffreDecalage = -2f;
            public static readonly Vector2 Seuil = new Vector2(128f, 32f);
            public static readonly Vector2 PlaqueTitre = new Vector2(128f, 52f);

            public const float MentionHauteur = 40f;
            public const float LegendeTitreHauteur = 20f;

            public static readonly Vector2 ArtPhare = new Vector2(240f, 240f);

            /// <summary>
            /// CorpsHaut and CorpsBas both use the card height CartePalierClaire.y. The first is
            /// 168 less half that height, and the second is CartePremiumY plus half of it. For
            /// example, with a height of 100 and a CartePremiumY of 400, they give 118 and 450.
            /// </summary>
            public static float CorpsHaut => 168f - CartePalierClaire.y * 0.5f;
            public static float CorpsBas => CartePremiumY + CartePalierClaire.y * 0.5f;
            /// <summary>
            /// The half heights cancel, so the result is always (168 + CartePremiumY) / 2, whatever
            /// CartePalierClaire.y holds. With a CartePremiumY of 400, it is 284.
            /// </summary>
            public static float CoutureY => (168f + CartePalierClaire.y * 0.5f + CartePremiumY - CartePalierClaire.y * 0.5f) * 0.5f;
            /// <summary>
            /// Fixed at 152, though written as a property like the derived values around it.
            /// </summary>
            public static float MedaillonY => 152f;

            public const float GlypheTitre = 18f;

            public const float BapsHauteur = 36f;
            public const float BapsPiece = 30f;
            /// <summary>
            /// 152 + 56 + 24, so 232 while MedaillonY stays 152.
            /// </summary>
            public static float MentionY => MedaillonY + 56f + 24f;
            public static float PlaqueTitreY => PlusTardNoteLargeur;
            /// <summary>
            /// Subtracts half the plate height (26), then 12 and 8, so the result is PlaqueTitreY
            /// minus 46. A PlaqueTitreY of 300 gives 254.
            /// </summary>
            public static float LegendeTitreY => PlaqueTitreY - PlaqueTitre.y * 0.5f - 12f - 8f;
            /// <summary>
            /// Adds half the plate height (26), then 24 and 18, so the result is PlaqueTitreY plus
            /// 68. A PlaqueTitreY of 300 gives 368.
            /// </summary>
            public static float BapsY => PlaqueTitreY + PlaqueTitre.y * 0.5f + 24f + 18f;
            /// <summary>
            /// Reads EtatPremiumY afresh each time, so it follows that value.
            /// </summary>
            public static float EtatY => EtatPremiumY;
        }

        /// <summary>
        /// Most values here have a Compact counterpart, and each such counterpart is smaller. For
        /// example, CadreY is 100 against 42, PropositionHaut is 464 against 144, and Proposition
        /// is 448 by 288 against 352 by 224.
        /// </summary>
        public static class PremieresMinutes
        {
            public const float PropositionHaut = 464f;
            public const float PropositionHautCompact = 144f;
            /// <summary>
            /// TitreOffreY, CadreY, DecouvrirY and PlusTardY rise as 32, 100, 176 and 244. The
            /// compact set rises as 42, 118 and 188 and has no title value of its own.
            /// </summary>
            public const float TitreOffreY = 32f;
            public const float CadreY = 100f;
            public const float CadreHauteur = 80f;
            public const float CadreYCompact = 42f;
            public const float CadreHauteurCompact = 72f;
            public const float DecouvrirY = 176f;
            public const float DecouvrirYCompact = 118f;
            public const float PlusTardY = 244f;
            public const float PlusTardYCompact = 188f;
            public static readonly Vector2 Proposition = new Vector2(448f, 288f);
            public static readonly Vector2 PropositionCompacte = new Vector2(352f, 224f);

            public const float LegendeHauteur = 104f;
            /// <summary>
            /// Equals LargeurAction, 384, as a separate constant.
            /// </summary>
            public const float LegendeLargeurMax = 384f;
            public const float LegendeAir = 24f;
            public const float LegendeIcone = 28f;

            public const float LargeurAction = 384f;
            public const float LargeurActionCompacte = 320f;
            public const float LargeurNavigation = 272f;
            public const float LargeurNavigationCompacte = 208f;
            public const float NavigationBas = 72f;
            public const float NavigationBasCompact = 48f;

            /// <summary>
            /// One of the values with no compact counterpart.
            /// </summary>
            public const float PrecedentX = 432f;
        }

        public static partial class Profil9
        {
            /// <summary>
            /// Several values repeat across groups: CorpsNom and CorpsNomSucces are both 29.75, and
            /// CorpsLibelle and CorpsObjectifSucces are both 27.5. They are separate constants, so
            /// changing one leaves its twin unchanged.
            /// </summary>
            public const float TaillePetiteEmbleme = 48f;

            public const float FilDeMaCarteX = 120f;
            public const float BarreDeTaRangee = 4f;

            public const float CorpsOnglet = 28f;
            public const float CorpsNom = 29.75f;
            public const float CorpsLibelle = 27.5f;
            public const float CorpsChiffre = 34.5f;
            public const float CorpsNomDuPalier = 46f;

            public const float CorpsTelephone = 33f;
            public const float CorpsPointsTelephone = 36f;
            public const float CorpsPalierTelephone = 44f;

            /// <summary>
            /// The level gauge value is 36 further along y than the level value, at 214 against
            /// 178.
            /// </summary>
            public const float NiveauDansLaPlaqueY = 178f;
            public const float JaugeDuNiveauDansLaPlaqueY = 214f;
            public const float JaugeDuNiveauLargeur = 320f;
            public const float JaugeEpaisseur = 10f;
            /// <summary>
            /// Just above one, so a factor rather than a length like the values around it.
            /// </summary>
            public const float MargeDesCiblesDuTelephone = 1.06f;

            public const float JourDeLaRangeeDePage = 4f;

            public const float RembourrageOnglet = 16f;
            public const float BulleRembourrage = 16f;
            public const float BullePointe = 12f;

            public const float CarteSuccesLargeur = 858f;
            public const float MedailleSucces = 106f;
            public const float MedailleSuccesX = 68f;
            public const float TexteSuccesX = 136f;
            public const float NomSuccesY = 38f;
            public const float ObjectifSuccesY = 74f;
            /// <summary>
            /// JaugeSuccesY0 and JaugeSuccesY1 are 10 apart, the same as JaugeEpaisseur. The three
            /// are separate constants with no link between them.
            /// </summary>
            public const float JaugeSuccesY0 = 99f;
            public const float JaugeSuccesY1 = 109f;
            public const float JaugeSuccesX1 = 448f;
            /// <summary>
            /// CompteSuccesX1 minus CompteSuccesLargeur gives 450, two past JaugeSuccesX1 at 448.
            /// RecompenseSuccesX0, at 618, is 28 past CompteSuccesX1.
            /// </summary>
            public const float CompteSuccesX1 = 590f;
            public const float CompteSuccesLargeur = 140f;
            public const float RecompenseSuccesX0 = 618f;
            public const float RecompenseSuccesRetrait = 20f;
            /// <summary>
            /// PasDesPointsDePalier, at 20, is 6 more than this 14.
            /// </summary>
            public const float PointDePalier = 14f;
            public const float PasDesPointsDePalier = 20f;
            public const float EcartDesPointsDePalier = 12f;

            public const float PieceDeSucces = 30f;
            public const float EcartPieceTexte = 10f;
            public const float RecompenseSuccesY = 44f;
            public const float ObjetSuccesY = 82f;
            public const float TermineSuccesY = 62f;
            public const float NomSuccesLargeur = 420f;
            public const float CorpsNomSucces = 29.75f;

            public const float CorpsObjectifSucces = 27.5f;
            public const float LargeurDeLInfobulle = 756f;

            public const float FonduDeLaGrille = 48f;
            public const float CentreDuPointEvide = 6f;
            /// <summary>
            /// A fraction below one, unlike the sizes around it.
            /// </summary>
            public const float LueurDuRattrapage = 0.55f;

            public const float JaugeDuCompteurLargeur = 200f;
            public const float PastilleDesSucces = 34f;
            public const float EcartDeLaPastilleDOnglet = 6f;

            /// <summary>
            /// The same statistic text in two sizes: 46 on Pc and 66 on Telephone.
            /// </summary>
            public const float CorpsChiffreStatistiquePc = 46f;
            public const float CorpsChiffreStatistiqueTelephone = 66f;
            public const float EmblemeDeRangee = 36f;
            public const float EmblemeDeLigne = 40f;
            public const float RetraitDeLaTete = 16f;
            public const float ToucheDuRetourHauteur = 24f;
            public const float ToucheDuRetourDebord = 12f;
            public const float ToucheDuRetourRetrait = 2f;
            public const float IconeDesTitres = 1f;
            public const float EcartIconeDesTitres = 12f;
            /// <summary>
            /// EcartEntreLesGroupes, at 24, is twice this 12.
            /// </summary>
            public const float EcartDansLeGroupe = 12f;
            public const float EcartEntreLesGroupes = 24f;
        }
    }
}
