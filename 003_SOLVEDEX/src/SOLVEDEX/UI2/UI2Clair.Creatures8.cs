/*
 * Holds the measures of the creature catalogue screen: PC constants for the category rail, grid,
 * short sheet, outfit slots and gallery, one Cadre returned by CadreChoisi, and a Profil struct
 * filled once for the phone format. Several phone values and the designation glow are read from
 * Boutique6 when Creatures8 initialises, and because they are value types they are copies. The
 * phone boxes are Vector4 values whose components line up as left, top, right, bottom, and they
 * chain together: the rail ends at x 520 where the scene starts, and the scene ends at 1200 where
 * the panel starts. Cadre and Profil are structs, so assigning one to a variable copies it.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Catalogue des creatures 08 : cadre, rail des categories, grille,
    /// fiche, tenue, galerie et profil telephone.
    /// </summary>
    public static partial class UI2Clair
    {
        public static class Creatures8
        {
            /// <summary>Gouttiere par format.</summary>
            public const float Gouttiere = 24f;

            /// <summary>
            /// CadreH's zone runs from 32 to 1792, which is 1760 wide, so a 280 rail leaves 1480
            /// for the rest before any gutters are taken out.
            /// </summary>
            public const float LargeurRail = 280f;
            /// <summary>
            /// At the minimum card width of 176, RapportDeCarte 1.15 gives 202.4 on the other side.
            /// ColonnesMin 4 cards with GouttiereGrille 12 between them need 4 × 176 + 3 × 12 =
            /// 740.
            /// </summary>
            public const float CarteMin = 176f;
            public const float GouttiereGrille = 12f;
            public const float RetraitPanneau = 20f;
            public const float HauteurFicheCourte = 142f;
            public const float RayonPanneau = 24f;
            public const float RayonCarte = 16f;
            public const float RayonCarteTelephone = 22f;
            public const float RapportDeCarte = 1.15f;
            public const float EcartRangees = 12f;
            public const float HauteurEnTeteDeSection = 40f;
            public const int ColonnesMin = 4;
            /// <summary>
            /// This is the same 475 as CadreH.hauteurCreatureEcrin but written separately, so
            /// editing one leaves the other unchanged.
            /// </summary>
            public const float HauteurCreatureMin = 475f;
            /// <summary>
            /// SceneMin and SceneMax bound a range from 460 to 540. The 0.92 part is a fraction;
            /// for example, 0.92 of 540 is 496.8, which falls inside that range.
            /// </summary>
            public const float PartDeLaScene = 0.92f;
            public const float SceneMin = 460f;
            public const float SceneMax = 540f;
            public const float PiedsAuDessusDuBas = 120f;
            public const float AirDeLaVedette = 12f;
            public const float AirSousLeNomDeLObjet = 12f;
            public const float AirDeLaRaison = 12f;
            /// <summary>
            /// The plate's top and bottom sit 96 and 44 above the bottom edge, so the plate is 52
            /// high.
            /// </summary>
            public const float PlaqueHautAuDessusDuBas = 96f;
            public const float PlaqueBasAuDessusDuBas = 44f;
            public const float MargeDeLaPlaque = 56f;
            public const float LargeurDePlaqueMin = 200f;
            public const float RetraitVerticalDuRail = 20f;
            public const float BandeDeTouche = 48f;
            public const float HauteurDeTouche = 34f;
            /// <summary>
            /// PasDEntree 76 minus HauteurDEntree 72 leaves 4 between consecutive entries, so four
            /// categories span 3 × 76 + 72 = 300.
            /// </summary>
            public const float PasDEntree = 76f;
            public const float HauteurDEntree = 72f;
            public const float LargeurDEntree = 256f;
            public const float RetraitDEntree = 12f;
            public const float JourDesPortes = 24f;
            public const int NombreDeCategories = 4;
            public const int NombreDePortes = 2;
            public const float IconeX = 28f;
            public const float TailleIcone = 24f;
            public const float MotX = 64f;
            public const float TailleChevron = 16f;
            public const float MotCentreY = 24f;
            public const float CompteCentreY = 52f;
            public const float MotDroite = 12f;
            /// <summary>
            /// These equal CorpsLecture (29.75) and CorpsTexte (27.25) respectively, but they are
            /// kept as separate constants.
            /// </summary>
            public const float CorpsMotDuRail = 29.75f;
            public const float CorpsCompteDuRail = 27.25f;
            public const float TeteRailHaut = 16f;
            public const float TeteRailBas = 80f;
            public const float EcartTeteGrille = 12f;
            public const float MargeBasDeLaGrille = 12f;
            public const float LargeurRecherche = 400f;
            public const float HauteurRecherche = 48f;
            public const float RayonRecherche = 24f;
            public const float LoupeX = 16f;
            public const float NomFicheX = 28f;
            public const float NomFicheCentreY = 50f;
            public const float OrigineFicheCentreY = 94f;
            public const float LargeurPrimaire = 320f;
            public const float HauteurPrimaire = 80f;
            public const float RetraitDuPrimaire = 24f;
            public const float HauteurSecondaire = 56f;
            public const float LargeurSecondaireMin = 220f;
            public const float MargeDuSecondaire = 64f;
            public const float EcartEntreBoutons = 16f;
            public const float CorpsLecture = 29.75f;
            public const float CorpsTexte = 27.25f;
            public const float CorpsBoutonPrimaire = 32f;
            public const float CorpsTitreDePanneau = 34.5f;
            public const float CorpsNomFicheCourte = 38f;
            public const float CorpsTitreDePage = 44f;
            public const float BlocTexteDeCarte = 72f;
            public const float BlocTexteAuDessusDuBord = 12f;
            public const float RetraitArtDeCarte = 8f;
            public const float RetraitNomDeCarte = 12f;
            public const float TailleCoche = 28f;
            public const float RetraitCoche = 10f;
            public const float DiametrePointNouvelle = 12f;
            public const float RetraitPointNouvelle = 12f;
            public const float RetraitFiche = 28f;
            public const float HauteurLienRetour = 48f;
            public const float HauteurRangeeCreation = 56f;
            public const float HauteurAjuster = 48f;
            /// <summary>
            /// NombreDeCases 4 spread over ColonnesDeCases 2 gives two rows of slots.
            /// </summary>
            public const int NombreDeCases = 4;
            public const int ColonnesDeCases = 2;
            public const float EcartCases = 12f;
            public const float RetraitDeCase = 16f;
            public const float LargeurObjetDeCase = 196f;
            public const float EcartDansLaCase = 4f;
            public const float IconeDeCaseVide = 80f;
            public const float EcartDePile = 16f;
            public const float EcartDePileTelephone = 8f;
            public const float InterligneDePile = 1.2f;
            public const float HauteurPiedDePagination = 48f;
            public const string GlypheDuFiltreTout = "SquaresFour";
            public const string GlypheDuFiltreCreatures = "PawPrint";
            public const int RangeesDeSquelettes = 2;
            public const float OpaciteDesSquelettes = 0.55f;
            public const string GlypheDuPalier = "Medal";
            public const float AirDeLaPieceDeGalerie = 0.14f;
            public const float PartDuStudioDeLaVue = 0.46f;
            public const float RetraitDeLaVue = 40f;
            public const float CroixDeLaVue = 56f;
            public const float ChevronDeLaVue = 64f;

            /// <summary>Cadre que le renderer produit aujourd'hui.</summary>
            public static Cadre CadreChoisi
            {
                // Always returns CadreH, the only Cadre defined here. Since Cadre is a struct, the
                // caller gets a copy, and changing its fields does not alter CadreH. The zone,
                // MinMaxRect(32, 124, 1792, 1048), is 1760 by 924 and matches Defis9.Pc.zone.
                get { return CadreH; }
            }

            /// <summary>Cadre en rail des categories, sans en-tete.</summary>
            public static readonly Cadre CadreH = new Cadre
            {
                zone = Rect.MinMaxRect(32f, 124f, 1792f, 1048f),
                hauteurCreatureEcrin = 475f,
                variante = Variante.Rail,
                enTete = false,
            };

            public static readonly string[] GlyphesDesTris = new string[] { "Clock", "Heart" };

            /// <summary>
            /// If read like the phone boxes as left, top, right, bottom, this is a view 1200 by 700
            /// centred on x 960; the phone profile keeps its own vueDeGalerie.
            /// </summary>
            public static readonly Vector4 VueDeGalerie = new Vector4(360f, 190f, 1560f, 890f);

            /// <summary>
            /// Color is a struct, so this is a copy of Boutique6.LueurDeDesignation taken when
            /// Creatures8 is initialised.
            /// </summary>
            public static readonly Color LueurDeDesignation = UI2Clair.Boutique6.LueurDeDesignation;

            public static readonly Color SilhouetteLaiteuse = UI2Clair.Hex("#FFFFFF", 0.62f);

            /// <summary>Profil telephone.</summary>
            public static readonly Profil Telephone = new Profil
            {
                format = new Vector2(2532f, 1170f),
                echelle = UI2Clair.Boutique6.Telephone.echelle,
                origineX = UI2Clair.Boutique6.Telephone.origineX,
                zoneSure = new Vector4(141f, 0f, 2391f, 1107f),
                retour = UI2Clair.Boutique6.Telephone.retour,
                soldes = UI2Clair.Boutique6.Telephone.soldes,
                titreX = UI2Clair.Boutique6.Telephone.titreX,
                titreY = UI2Clair.Boutique6.Telephone.titreY,
                corpsTitre = UI2Clair.Boutique6.Telephone.corpsTitre,
                rail = new Vector4(141f, 176f, 520f, 1107f),
                railPremiereY = 200f, railPas = 142f, railHauteurEntree = 132f, railJour = 24f,
                railIconeX = 165f, railTailleIcone = 48f, corpsRailMot = 36f, corpsRailCompte = 35f,
                sceneX0 = 520f, sceneX1 = 1200f, creatureX = 860f, piedsY = 900f, hauteurCreature = 658f,
                plaque = new Vector4(690f, 930f, 1030f, 1026f),
                corpsPlaque = 38f,
                panneau = new Vector4(1200f, 176f, 2390f, 944f),
                rayonPanneau = 32f, retraitPanneau = 25f,
                recherche = new Vector4(1225f, 201f, 2365f, 297f),
                toucherRecherche = 132f,
                titrePremiereVisite = new Vector4(1225f, 201f, 1780f, 297f),
                rechercheCourte = new Vector4(1800f, 201f, 2365f, 297f),
                corpsTitrePremiereVisite = 46f,
                fenetreGrille = new Vector4(1225f, 313f, 2365f, 919f),
                colonnes = 3,
                carte = new Vector2(370f, 188f),
                gouttiere = 15f, hauteurEnTeteDeSection = 56f, corpsEnTeteDeSection = 36f,
                rangeesVisiblesMin = 3,
                artDeCarte = new Vector2(346f, 124f),
                corpsNomCarte = 36f, corpsNomCarteDeuxLignes = 35f,
                tailleCoche = 40f, retraitCoche = 12f, diametrePointNouvelle = 20f,
                ficheCourte = new Vector4(1200f, 960f, 2390f, 1107f),
                nomFicheX = 1228f, corpsNomFiche = 46f, corpsOrigine = 35f,
                voirLaFiche = new Vector4(1835f, 968f, 2365f, 1100f),
                corpsBouton = 36f,
                panneauFiche = new Vector4(1200f, 176f, 2390f, 1107f),
                retraitFiche = 25f, corpsNomDeFiche = 54f, corpsOrigineDeFiche = 36f,
                hauteurRangeeCreation = 132f, corpsTitreTenue = 36f,
                caseDeTenue = new Vector2(562f, 200f),
                ecartCases = 16f, hauteurZoneObjet = 120f, diametreAjuster = 132f,
                hauteurChoisir = 132f, largeurChoisir = 530f,
                panneauGalerie = new Vector4(552f, 176f, 2390f, 944f),
                fenetreGalerie = new Vector4(577f, 313f, 2365f, 919f),
                ficheGalerie = new Vector4(552f, 960f, 2390f, 1107f),
                colonnesGalerie = 5,
                carteGalerie = new Vector2(345f, 188f),
                voirGalerie = new Vector4(1835f, 968f, 2365f, 1100f),
                signalerGalerie = new Vector4(1289f, 968f, 1819f, 1100f),
                largeurTriGalerie = 300f, largeurPaginationGalerie = 470f,
                vueDeGalerie = new Vector4(300f, 90f, 2232f, 1080f),
                cibleMin = 132f, texteMin = 35f,
            };

            /// <summary>
            /// Because CadreH is static readonly and Cadre has public mutable fields, a field such
            /// as CadreH.zone cannot be assigned outside the type initialiser. To adjust it, copy
            /// it into a local first.
            /// </summary>
            public struct Cadre
            {
                /// <summary>Zone de la carte dans l'ecrin, Y du haut de
                /// l'ecrin.</summary>
                public Rect zone;

                /// <summary>Hauteur d'une creature affichee en entier.</summary>
                public float hauteurCreatureEcrin;

                public Variante variante;

                /// <summary>Solution avec en-tete.</summary>
                public bool enTete;
            }

            public struct Profil
            {
                public Vector2 format;
                public float echelle;
                public float origineX;
                /// <summary>
                /// In Telephone, the range 141 to 2391 leaves 141 on each side of the 2532 width
                /// and stops 63 short of the 1170 bottom.
                /// </summary>
                public Vector4 zoneSure;
                public Vector4 retour;
                public Vector4 soldes;
                public float titreX;
                public float titreY;
                public float corpsTitre;
                public Vector4 rail;
                public float railPremiereY;
                /// <summary>
                /// Entries step by 142 from railPremiereY 200, so four categories start at 200,
                /// 342, 484 and 626. With railHauteurEntree 132, that leaves 10 between entries.
                /// </summary>
                public float railPas;
                public float railHauteurEntree;
                public float railJour;
                public float railIconeX;
                public float railTailleIcone;
                public float corpsRailMot;
                public float corpsRailCompte;
                public float sceneX0;
                public float sceneX1;
                /// <summary>
                /// The value 860 is the middle of sceneX0 520 and sceneX1 1200, and also the middle
                /// of plaque 690 to 1030.
                /// </summary>
                public float creatureX;
                public float piedsY;
                public float hauteurCreature;
                public Vector4 plaque;
                public float corpsPlaque;
                public Vector4 panneau;
                public float rayonPanneau;
                /// <summary>
                /// In Telephone, recherche starts at 1225, 201 and ends at 2365, which is 25 inside
                /// panneau (1200, 176, 2390). fenetreGrille ends at 919, 25 above the panel bottom
                /// at 944. panneauGalerie and fenetreGalerie keep the same 25 (552 to 577).
                /// </summary>
                public float retraitPanneau;
                public Vector4 recherche;
                /// <summary>
                /// This value of 132, like cibleMin, hauteurChoisir, diametreAjuster and the
                /// voirLaFiche height, is taller than the 96-high search box that runs from 201 to
                /// 297.
                /// </summary>
                public float toucherRecherche;
                public Vector4 titrePremiereVisite;
                public Vector4 rechercheCourte;
                public float corpsTitrePremiereVisite;
                public Vector4 fenetreGrille;
                /// <summary>
                /// Three cards of 370 with gouttiere 15 take 3 × 370 + 2 × 15 = 1140, exactly the
                /// width of fenetreGrille (1225 to 2365). Three rows (rangeesVisiblesMin) take 3 ×
                /// 188 + 2 × 15 = 594 of its 606 height.
                /// </summary>
                public int colonnes;
                public Vector2 carte;
                public float gouttiere;
                public float hauteurEnTeteDeSection;
                public float corpsEnTeteDeSection;
                public int rangeesVisiblesMin;
                /// <summary>
                /// The value 346 is the 370 card less 12 on each side.
                /// </summary>
                public Vector2 artDeCarte;
                public float corpsNomCarte;
                public float corpsNomCarteDeuxLignes;
                public float tailleCoche;
                public float retraitCoche;
                public float diametrePointNouvelle;
                public Vector4 ficheCourte;
                public float nomFicheX;
                public float corpsNomFiche;
                public float corpsOrigine;
                public Vector4 voirLaFiche;
                public float corpsBouton;
                public Vector4 panneauFiche;
                public float retraitFiche;
                public float corpsNomDeFiche;
                public float corpsOrigineDeFiche;
                public float hauteurRangeeCreation;
                public float corpsTitreTenue;
                /// <summary>
                /// Two slots of 562 with ecartCases 16 fill 1140, which is the panel width of 1190
                /// less retraitPanneau 25 on each side.
                /// </summary>
                public Vector2 caseDeTenue;
                public float ecartCases;
                public float hauteurZoneObjet;
                public float diametreAjuster;
                public float hauteurChoisir;
                /// <summary>
                /// The value 530 matches the widths of voirLaFiche, voirGalerie and
                /// signalerGalerie. signalerGalerie ends at 1819, 16 before voirGalerie starts at
                /// 1835.
                /// </summary>
                public float largeurChoisir;
                public Vector4 panneauGalerie;
                public Vector4 fenetreGalerie;
                public Vector4 ficheGalerie;
                /// <summary>
                /// Five cards of 345 with gouttiere 15 take 1785 of the 1788 width of
                /// fenetreGalerie (577 to 2365).
                /// </summary>
                public int colonnesGalerie;
                public Vector2 carteGalerie;
                public Vector4 voirGalerie;
                public Vector4 signalerGalerie;
                public float largeurTriGalerie;
                public float largeurPaginationGalerie;
                public Vector4 vueDeGalerie;
                public float cibleMin;
                public float texteMin;
            }

            /// <summary>
            /// Rail is the only member, and it is the one CadreH uses.
            /// </summary>
            public enum Variante
            {
                /// <summary>Solution A : rail des categories.</summary>
                Rail,
            }

            /// <summary>Cadrage du portrait de modele en galerie.</summary>
            public const float CadrageDuPortrait = 1.2f;
        }
    }
}
