/*
 * Gathers the reduced layout measures of the light theme's compact screens, with one nested static
 * class per screen. Every value is a constant except the design canvas, which scales
 * UI2Build.ReferenceResolution uniformly so its height becomes 600 while its aspect ratio is kept;
 * a 1080 by 1920 reference, for instance, would become 337.5 by 600. A zero reference height would
 * give infinite or NaN components rather than an exception. Values named Echelle lie between 0.48
 * and 1.3, and the rest are sizes, offsets and gaps. Because they are const, each value is copied
 * into the code that uses it at compile time, so code in another assembly keeps the old value
 * until it is rebuilt.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Compactage des ecrans du theme clair : chaque constante nommee est une
    /// mesure reduite des modeles.
    /// </summary>
    public static partial class UI2Clair
    {
        public static partial class Compact
        {
            /// <summary>La toile de conception compacte : la reference ramenee a 600 de haut.</summary>
            public static readonly Vector2 ToileDeConception = UI2Build.ReferenceResolution * (600f / UI2Build.ReferenceResolution.y);

            /// <summary>Presentation avant : titre, chips, annonce et panneaux.</summary>
            public static class Presentation
            {
                /// <summary>
                /// The value is 1920 minus the model coordinate 1870, which turns a position
                /// measured from one edge of a 1920-high model into one measured from the opposite
                /// edge. ChipsY is built the same way (1920 − 1808 = 112), so on this axis it sits
                /// 62 beyond TitreY.
                /// </summary>
                public const float TitreY = 1920f - 1870f; // 50
                public const float EchelleTitre = 0.58f;
                public const float EchelleEclat = 0.7f;
                public const float EclatDecalage = 10f;
                public const float ChipsY = 1920f - 1808f; // 112
                public const float EchelleChips = 0.8f;
                public const float EcartChips = 12f;
                public const float EchelleRebours = 0.62f;
                public const float CartesHaut = 140f;
                /// <summary>Air entre le bas de la bande d'annonce et la carte.</summary>
                public const float AnnonceAir = 8f;
                public const float EchelleAnnonce = 0.8f;
            }

            /// <summary>Pret : anneau, chiffre, titre, sieges et pied reduits.</summary>
            public static class Pret
            {
                /// <summary>
                /// The Y values rise in this order: ring 36, digit 94, title 165, separator 207,
                /// seats 290, rule 386, count 414 and wait 440. All of them stay inside Hauteur
                /// 616, so moving one past its neighbour changes the order of these bands.
                /// </summary>
                public const float AnneauEchelle = 0.75f;
                public const float AnneauY = 36f;
                public const float ChiffreY = 94f;
                public const float TitreY = 165f;
                public const float TitreHauteur = 60f;
                public const float SeparateurY = 207f;
                public const float SiegesY = 290f;
                /// <summary>
                /// If seats are laid in a row with SiegeEcart between them, n seats span n × 120 +
                /// (n − 1) × 16, so four seats take 528.
                /// </summary>
                public const float Siege = 120f;
                public const float SiegeEcart = 16f;
                public const float RegleY = 386f;
                public const float CompteY = 414f;
                public const float AttenteY = 440f;
                public const float PiedBas = 32f;
                public const float PiedEcart = 48f;
                public const float AccepterLargeur = 456f;
                public const float AccepterCorps = 52f;
                public const float Hauteur = 616f;
                public const float MascotteAccepter = 104f;
                public const float MascotteAccepterX = 8f;
            }

            /// <summary>Classement, progression et cartes de joueur.</summary>
            public static class Progression
            {
                public const float Jour = 12f;
                public const float RefusReserve = 30f;
                public const float EchelleOnglets = 0.8f;
                public const float EchelleRegion = 0.75f;
                public const float EchelleRaison = 0.7f;
                public const float EchelleRefus = 0.75f;
                public const float EchelleColonneJoueur = 0.5f;
                public const float CarteSelectionHauteur = 46f;
                public const float CarteFiltresDescente = 26f;
                public const float GesteJoueurHauteur = 56f;
                public const float GesteJoueurEcart = 16f;
                public const float VitrineJoueur = 0.62f;
                public const float BornesRetrait = 24f;
                /// <summary>
                /// If the bound lines are stacked by BornesInterligne, they fall at 522, 548, 574
                /// and so on.
                /// </summary>
                public const float BornesY = 522f;
                public const float BornesInterligne = 26f;
                public const float CarteRetrait = 32f;
                public const float CarteLargeurUtile = 636f;
                /// <summary>
                /// The card Y values increase from the title at 44 through sections 330, friend row
                /// 418 and score row 532 to the note at 690. CarteNoteY plus CarteNoteHauteur
                /// reaches 886, so a taller note pushes that end further.
                /// </summary>
                public const float CarteTitreY = 44f;
                public const float CarteGrandit = 14f;
                public const float CarteSectionsY = 330f;
                public const float CarteChargementLargeur = 232f;
                public const float CarteChargementHauteur = 90f;
                public const float CarteChargementPseudoY = 122f;
                public const float CarteLigneAmiHauteur = 100f;
                public const float CarteLigneAmiY = 418f;
                public const float CarteLigneAmiPseudoY = 22f;
                public const float CarteLigneScoreY = 532f;
                public const float CarteNoteHauteur = 196f;
                public const float CarteNoteY = 690f;
                public const float CarteTitreX = 76f;
                public const float CarteErreurTexteY = 30f;
                public const float CarteListesX = 496f;
                public const float CarteListesLargeur = 368f;
                public const float CarteNoteTexteX = 48f;
            }

            /// <summary>Rejoindre : carte, geste, vitrine et plaque.</summary>
            public static class Rejoindre
            {
                /// <summary>
                /// The 0.62 value also appears in Presentation.EchelleRebours,
                /// Progression.VitrineJoueur and Recompenses.EchelleFil. Each of these is its own
                /// constant, so changing one leaves the others as they are.
                /// </summary>
                public const float EchelleCarte = 0.62f;
                public const float CarteHauteur = 730f;
                public const float Geste = 152f;
                public const float Vitrine = 320f;
                public const float VitrineX = 205f;
                public const float VitrineY = 300f;
                public const float PlaqueY = 488f;
                public const float EchellePlaque = 0.75f;
            }

            /// <summary>Reglages du salon : carte, en-tete et confirmation.</summary>
            public static class ReglagesSalon
            {
                public const float EchelleCarte = 0.74f;
                public const float EchelleEnTete = 0.6f;
                /// <summary>
                /// The confirm button is 118 by 420 here, while Recompenses.Continuer (96) and
                /// VictoireEquipe.Continuer (94) use their own heights.
                /// </summary>
                public const float Confirmer = 118f;
                public const float ConfirmerLargeur = 420f;
                public const float Raccourci = 212f;
                public const float Retrecir = 216f;
            }

            /// <summary>Recompenses : titre, chips, creature, XP, bulles et Continuer.</summary>
            public static class Recompenses
            {
                /// <summary>
                /// The title, subtitle and chips sit at 46, 78 and 112, 32 and 34 apart. ChipsY
                /// repeats Presentation.ChipsY as a separate literal.
                /// </summary>
                public const float TitreCorps = 40f;
                public const float TitreY = 46f;
                public const float SousTitreY = 78f;
                public const float ChipsY = 112f;
                public const float EchelleChips = 0.75f;
                public const float Creature = 300f;
                public const float CreatureX = 250f;
                public const float CreatureY = 330f;
                public const float XpLargeur = 620f;
                public const float XpHauteur = 330f;
                public const float EchelleXp = 0.66f;
                public const float XpGauche = 430f;
                public const float XpHaut = 140f;
                /// <summary>
                /// If bubbles sit side by side with BulleEcart between them, three take 3 × 104 + 2
                /// × 18 = 348.
                /// </summary>
                public const float Bulle = 104f;
                public const float BulleEcart = 18f;
                public const float BullesY = 420f;
                public const float Continuer = 96f;
                public const float Detail = 66f;
                public const float DetailLargeur = 270f;
                public const float EchelleFil = 0.62f;
                public const float EchelleCompagnon = 0.5f;
            }

            /// <summary>Reglages : titre, onglets, actions et panneau.</summary>
            public static class Reglages
            {
                public const float EchelleTitre = 0.6f;
                public const float EchelleOnglets = 0.72f;
                public const float EchelleActions = 0.75f;
                public const float EchellePanneau = 0.74f;
                public const float Disque = 56f;
                public const float Jour = 6f;
            }

            /// <summary>Recharge : titre, solde, pied et vitrine.</summary>
            public static class Recharge
            {
                public const float EchelleTitre = 0.6f;
                public const float EchelleSolde = 0.8f;
                public const float EchellePied = 0.75f;
                public const float EchelleVitrine = 0.55f;
                public const float Jour = 4f;
                public const float VitrineY = 10f;
                public const float PiedBas = 4f;
            }

            /// <summary>Resume de la partie : titre, scene, panneau des joueurs et butin.</summary>
            public static class Resume
            {
                public const float TitreCorps = 40f;
                public const float TitreY = 44f;
                public const float TitreHauteur = 52f;
                /// <summary>
                /// The scene uses its own side of 72 and gap of 8, separate from the loot tiles
                /// further down.
                /// </summary>
                public const float SceneCote = 72f;
                public const float SceneJour = 8f;
                public const float Doodle = 32f;
                public const float PanneauHaut = 84f;
                public const float Gouttiere = 24f;
                public const float PanneauRetrait = 12f;
                public const float EnteteY = 26f;
                public const float ColonnesY = 60f;
                public const float ListeHaut = 76f;
                public const float PanneauBas = 12f;
                public const float EnteteCorps = 22f;
                public const float Couronne = 26f;
                public const float PanneauVide = 220f;
                /// <summary>
                /// This is the only Echelle value above 1 among the compact screens; every other
                /// one is at most 0.98.
                /// </summary>
                public const float EchelleMax = 1.3f;
                public const float ButinLargeur = 330f;
                public const float ButinEnteteY = 26f;
                public const float GrilleHaut = 50f;
                /// <summary>
                /// If tiles are placed in a row with TuileJour between them, three take 3 × 100 + 2
                /// × 10 = 320, compared with ButinLargeur 330.
                /// </summary>
                public const float Tuile = 100f;
                public const float TuileJour = 10f;
                public const float Mention = 40f;
                public const float ButinRetrait = 12f;
                public const float Piece = 40f;
                public const float PieceY = 30f;
                public const float MontantCorps = 28f;
                public const float NatureCorps = 17f;
                public const float ButinHauteur = 322f;
                public const float EchelleContinuer = 0.98f;
            }

            /// <summary>Scores : titre, panneau, lignes et colonnes d'une ligne.</summary>
            public static class Scores
            {
                public const float TitreY = 52f;
                public const float EchelleTitre = 0.55f;
                public const float SousTitreY = 98f;
                public const float SousTitreCorps = 20f;
                public const float PanneauHaut = 128f;
                public const float Retrait = 16f;
                public const float EnTeteY = 26f;
                public const float ListeHaut = 46f;
                public const float Ecart = 16f;
                public const float EcartLignes = 10f;
                public const float PanneauBas = 16f;
                /// <summary>
                /// Along a 485-wide row, the X offsets increase from MedailleX 34 through AvatarX
                /// 96, PseudoX 132 and KillsX 268 to ScoreX 425, with CouronneX sharing the medal's
                /// 34.
                /// </summary>
                public const float LigneLargeur = 485f;
                public const float LigneHauteur = 80f;
                public const float EnTeteCorps = 17f;
                public const float EnTeteGlyphe = 20f;
                public const float MedailleX = 34f;
                public const float Medaille = 48f;
                public const float RangCorps = 22f;
                public const float CouronneX = 34f;
                public const float CouronneY = 28f;
                public const float Couronne = 24f;
                public const float AvatarX = 96f;
                public const float Avatar = 56f;
                public const float Portrait = 46f;
                public const float Camee = 30f;
                public const float PseudoX = 132f;
                public const float PseudoLargeur = 112f;
                public const float PseudoY = 11f;
                public const float PseudoCorps = 21f;
                /// <summary>
                /// The negative offsets SousPseudoY −17 and JetonsY −20 point the opposite way from
                /// the positive PseudoY 11 and ValeurY 12, so flipping a sign moves the item to the
                /// other side of its anchor.
                /// </summary>
                public const float SousPseudoY = -17f;
                public const float KillsX = 268f;
                public const float KillsLargeur = 72f;
                public const float ValeurY = 12f;
                public const float ValeurCorps = 26f;
                public const float ScoreX = 425f;
                public const float ScoreLargeur = 120f;
                public const float Piece = 20f;
                public const float JetonsX = 250f;
                public const float JetonsY = -20f;
                public const float JetonsHauteur = 14f;
                public const float JetonsRetraitDroit = 14f;
            }

            /// <summary>Scores par equipes : meme recette que Scores.</summary>
            public static class ScoresEquipes
            {
                /// <summary>
                /// The 0.618 scale and the negative CadreY −20 belong to the team table only; the
                /// plain Scores values are not changed by them.
                /// </summary>
                public const float EchelleCadre = 0.618f;
                public const float CadreY = -20f;
                public const float BlocsHaut = 100f;
            }

            /// <summary>Social : panneau central, fermer, rail et menu.</summary>
            public static class Social
            {
                public const float EchellePanneau = 0.85f;
                public const float EchelleFermer = 0.86f;
                public const float Jour = 12f;
                public const float Pied = 24f;
                public const float RailLargeur = 118f;
                public const float MenuItem = 64f;
                public const float MenuJour = 16f;
            }

            /// <summary>Titre de manche.</summary>
            public static class TitreDeManche
            {
                public const float Echelle = 0.66f;
                public const float Haut = 150f;
            }

            /// <summary>Victoire : panneau, rangees, plaques et colonnes en
            /// fractions de la largeur de ligne.</summary>
            public static class Victoire
            {
                public const float PanneauLargeur = 490f;
                public const float PanneauHaut = 72f;
                public const float Rangee = 52f;
                public const float RangeeEcart = 4f;
                public const float ListeHaut = 44f;
                public const float TableauRetrait = 12f;
                public const float RetraitDesRangees = 10f;
                public const float EchelleActions = 0.98f;
                public const float ActionsHauteur = 95f;
                public const float ActionsAir = 16f;
                /// <summary>
                /// The column scale is bounded from 0.34 to 0.5, a range that is separate from the
                /// fixed row fractions below.
                /// </summary>
                public const float ColonneEchelleMax = 0.5f;
                public const float ColonneEchelleMin = 0.34f;
                public const float EchellePlaque = 0.78f;
                public const float PlaqueTitreCorps = 22f;
                public const float PlaqueTitreHauteur = 40f;
                public const float PlaqueBulleCorps = 22f;
                public const int RecompensesParPlaque = 1;
                public const float PodiumBas = 500f;
                public const float EchelleTitre = 0.62f;
                public const float TitreY = 74f;
                public const float CouronneY = 26f;
                public const float EchelleChips = 0.8f;
                public const float ChipY = 124f;
                /// <summary>
                /// These are fractions of the row width rather than pixels. On a row 400 wide they
                /// give medal 28, portrait 66, pseudo from 90 to 234 (0.225 plus 0.36), kills 248,
                /// suicides 294 and score 354. The value widths 0.11 and 0.18 scale the same way.
                /// </summary>
                public const float RangeeMedaille = 0.07f;
                public const float RangeePortrait = 0.165f;
                public const float RangeePseudoGauche = 0.225f;
                public const float RangeePseudoLargeur = 0.36f;
                public const float RangeeKills = 0.62f;
                public const float RangeeSuicides = 0.735f;
                public const float RangeeScore = 0.885f;
                public const float RangeeValeurLargeur = 0.11f;
                public const float RangeeScoreLargeur = 0.18f;
                public const int BulleMarge = 4;
            }

            /// <summary>
            /// Team victory has its own title, crown and chips scales, all smaller than the
            /// Victoire ones: 0.48 against 0.62 for the title and 0.62 against 0.8 for the chips.
            /// </summary>
            public static class VictoireEquipe
            {
                public const float EchelleTitre = 0.48f;
                public const float TitreY = 86f;
                public const float CouronneY = 30f;
                public const float EchelleCouronne = 0.55f;
                public const float EchelleChips = 0.62f;
                public const float ChipsY = 150f;
                public const float EchellePilule = 0.7f;
                public const float PiluleY = 192f;
                public const float ColonneGauche = 500f;
                public const float VerdictAir = 14f;
                public const float EchelleBlocs = 0.6f;
                public const float BlocsHaut = 250f;
                public const float VerdictY = 500f;
                public const float Continuer = 94f;
                public const float ContinuerLargeur = 300f;
                public const float ListeLargeur = 470f;
                public const float ListeAir = 16f;
                public const float ListeRetrait = 10f;
                public const float ListeEcart = 6f;
                /// <summary>
                /// Row height is held between 36 and 52. The upper bound equals Victoire.Rangee but
                /// is a separate literal.
                /// </summary>
                public const float LigneMin = 36f;
                public const float LigneMax = 52f;
                public const float EnTeteCorps = 24f;
                public const float PseudoCorps = 21f;
                public const float TitreCorps = 17f;
                public const float Portrait = 40f;
                public const float TitreLargeur = 168f;
                public const float TitreHauteur = 28f;
            }

            /// <summary>Vue et zoom de la galerie de creatures.</summary>
            public static class VueEtZoom
            {
                public const float FlecheDebord = 36f;
                public const float Gouttiere = 24f;
                public const float EchelleInfos = 0.85f;
                /// <summary>
                /// HautInfos, HautPc and MedailleX are negative, so they offset in the opposite
                /// direction from the positive gutters and arrow overflow. ElargirInfos 1.15
                /// widens, while the other Echelle values shrink.
                /// </summary>
                public const float HautInfos = -150f;
                public const float HautPc = -192f;
                public const float ElargirInfos = 1.15f;
                public const float EchelleFermer = 0.9f;
                public const float EchelleGestes = 0.72f;
                public const float RetraitGestes = 48f;
                public const float MedailleX = -290f;
            }
        }
    }
}
