/*
 * Describes the timed challenges screen as two filled Profil values, one for PC and one for phone,
 * together with shared constants for counts, body sizes and colours taken from Passe, Profil9,
 * EcrinHybride and the theme's success colours. The phone profile repeats the PC ring and text
 * measures multiplied by 1.2, written as literals, so changing EchelleDuPanneauTelephone alone
 * changes neither profile. Some elements are zero in one profile and set in the other: PC has no
 * retour or teteDuPanneau, while phone has no toucheAvant or minuteur and a tailleDeTouche of 0.
 * Colours are struct copies fixed when Defis9 initialises.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Defis a duree : mesures des modeles 09, profils PC et telephone.
    /// </summary>
    public static partial class UI2Clair
    {
        public static class Defis9
        {
            /// <summary>Le service n'en propose jamais plus de 4.</summary>
            public const int DefisMax = 4;

            /// <summary>Echelle du panneau des defis sur telephone.</summary>
            public const float EchelleDuPanneauTelephone = 1.2f;

            /// <summary>Echelle du Passe sur telephone.</summary>
            public const float EchelleDuPasseTelephone = 1.25f;

            /// <summary>
            /// Seven day boxes fit the row. On PC the first box spans 48 to 196 and steps by 160,
            /// so the seventh runs from 1008 to 1156, inside the row edge at 1160. On phone the
            /// first spans 161 to 341 and steps by 194, so the last runs from 1325 to 1505, exactly
            /// on the row's right edge.
            /// </summary>
            public const int JoursDuRetour = 7;

            /// <summary>
            /// CorpsDefi and CorpsGainDuJour equal Creatures8.CorpsLecture (29.75), but they are
            /// separate constants.
            /// </summary>
            public const float CorpsDefi = 29.75f;
            public const float CorpsLibelle = 27.5f;
            public const float CorpsOnglet = 28f;
            public const float CorpsTelephone = 33f;
            public const float CorpsGainDuJour = 29.75f;

            /// <summary>Piece de la ligne du jour.</summary>
            public const float PieceDuJour = 56f;
            /// <summary>Piece de recompense du Passe.</summary>
            public const float PieceDeRecompense = 28f;
            /// <summary>Pastille de numero.</summary>
            public const float PastilleDeCadence = 34f;

            /// <summary>Fond d'une rangee de defi non vue.</summary>
            public static readonly Color RangeeNonVue = Passe.PiluleCreme;
            /// <summary>Fond d'une rangee de defi vue.</summary>
            public static readonly Color RangeeVue = Blanc;

            /// <summary>Piste de l'anneau de progression du defi.</summary>
            public static readonly Color PisteDeLAnneau = Profil9.PisteDeJauge;

            /// <summary>Partie pleine de l'anneau de progression.</summary>
            public static readonly Color PleinDeLAnneau = UI2Clair.EcrinHybride.Accent;

            /// <summary>Teinte du chiffre du jour quand le defi est termine.</summary>
            public static readonly Color VertDuTermine = UI2Clair.SuccesTexte;

            /// <summary>Remplissage de la coche du jour.</summary>
            public static readonly Color RemplissageDuTermine = UI2Clair.Succes;

            /// <summary>Jour passe et non reclame.</summary>
            public static readonly Color JourDu = Passe.PiluleCreme;

            /// <summary>Jour a venir.</summary>
            public static readonly Color JourAVenir = Profil9.PisteDeJauge;

            /// <summary>Jour reclame.</summary>
            public static readonly Color JourReclame = Blanc;

            /// <summary>Profil PC.</summary>
            public static readonly Profil Pc = new Profil
            {
                zone = new Vector4(32f, 124f, 1792f, 1048f),
                retour = Vector4.zero,
                toucheAvant = new Vector4(32f, 124f, 72f, 188f),
                ongletX0 = 84f, rangeeY0 = 124f, rangeeY1 = 188f,
                ecartOnglets = 12f, tailleDeTouche = 40f, toucher = 64f,
                minuteur = new Vector2(1792f, 156f),
                panneauDefis = new Vector4(32f, 212f, 1176f, 1048f),
                teteDuPanneau = Vector4.zero,
                premiereRangee = new Vector4(48f, 228f, 1160f, 366f),
                pasRangees = 150f,
                titreAutresSousLaRangee = 50f,
                cartesAutresSousLaRangee = 68f,
                hauteurCarteAutre = 143f,
                pasCartesAutres = 155f,
                basUtile = 1032f,

                passe = new Vector4(1200f, 212f, 1792f, 700f),
                carteProchainObjet = new Vector4(1216f, 436f, 1776f, 596f),
                voirLePasse = new Vector4(1326f, 620f, 1666f, 676f),
                anneau = 96f, epaisseurAnneau = 9f, glyphe = 34f,
                anneauX = 72f, texteX = 148f, texteSousC = 10f,
                jaugeX1 = 456f, jaugeDessusC = 14f, jaugeDessousC = 26f,
                compteX = 472f, recompenseX = 640f,
                etatX = 924f, retraitEtat = 20f,
                hauteurSegment = 12f, ecartSegments = 8f,
                premierJour = new Vector4(48f, 228f, 196f, 528f),
                pasJours = 160f,
                reclamerDuJour = new Vector4(10f, 464f, 0f, 512f),
                expiration = new Vector2(48f, 572f),
                basDuRetour = 40f,
            };

            /// <summary>Profil telephone : les mesures de l'anneau et du texte
            /// sont celles du PC a l'echelle du panneau.</summary>
            public static readonly Profil Telephone = new Profil
            {
                zone = new Vector4(141f, 0f, 2391f, 1107f),
                retour = new Vector4(182f, 40f, 294f, 152f),
                toucheAvant = Vector4.zero,
                ongletX0 = 509f, rangeeY0 = 40f, rangeeY1 = 152f,
                ecartOnglets = 16f, tailleDeTouche = 0f, toucher = 144f,
                minuteur = Vector2.zero,
                panneauDefis = new Vector4(142f, 184f, 1524f, 1107f),
                teteDuPanneau = new Vector4(161f, 184f, 1505f, 270f),
                premiereRangee = new Vector4(161f, 270f, 1505f, 436f),
                pasRangees = 180f,
                titreAutresSousLaRangee = 64f,
                cartesAutresSousLaRangee = 82f,
                hauteurCarteAutre = 132f,
                pasCartesAutres = 146f,
                basUtile = 1091f,
                passe = new Vector4(1548f, 184f, 2391f, 794f),
                carteProchainObjet = new Vector4(1568f, 464f, 2371f, 664f),
                voirLePasse = new Vector4(1757f, 694f, 2182f, 764f),
                anneau = 115.200005f, epaisseurAnneau = 10.8f, glyphe = 40.800003f,
                anneauX = 86.4f, texteX = 177.6f,
                texteSousC = 12f,
                jaugeX1 = 547.2f, jaugeDessusC = 16.800001f, jaugeDessousC = 31.2f,
                compteX = 566.4f,
                recompenseX = 768f,
                etatX = 1108.8f, retraitEtat = 24f,
                hauteurSegment = 12f, ecartSegments = 8f,
                premierJour = new Vector4(161f, 270f, 341f, 630f),
                pasJours = 194f,
                reclamerDuJour = new Vector4(12f, 548f, 0f, 616f),
                expiration = new Vector2(161f, 680f),
                basDuRetour = 48f,
            };

            /// <summary>
            /// On PC, premiereRangee starts 16 inside panneauDefis and is 138 high with pasRangees
            /// 150, so the four challenges start at 228, 378, 528 and 678. The last one ends at
            /// 816, above basUtile 1032, which itself sits 16 above the panel bottom. On phone the
            /// rows are 166 high with a step of 180, and the fourth ends at 976, above basUtile
            /// 1091.
            /// </summary>
            public struct Profil
            {
                public Vector4 zone;
                public Vector4 retour;
                public Vector4 toucheAvant;
                /// <summary>
                /// On PC, ongletX0 84 is the key's right edge at 72 plus ecartOnglets 12, rangeeY0
                /// and rangeeY1 repeat its top and bottom (124 and 188), and tailleDeTouche 40 is
                /// its width.
                /// </summary>
                public float ongletX0, rangeeY0, rangeeY1, ecartOnglets, tailleDeTouche;
                public float toucher;
                /// <summary>
                /// The PC value (1792, 156) is the zone's right edge and the middle of the 124 to
                /// 188 tab row.
                /// </summary>
                public Vector2 minuteur;
                public Vector4 panneauDefis;
                public Vector4 teteDuPanneau;
                public Vector4 premiereRangee;
                public float pasRangees;
                public float titreAutresSousLaRangee;
                public float cartesAutresSousLaRangee;
                public float hauteurCarteAutre;
                public float pasCartesAutres;
                public float basUtile;
                public Vector4 passe;
                public Vector4 carteProchainObjet;
                /// <summary>
                /// This box is centred in passe on both profiles. On PC, 1326 to 1666 and 1200 to
                /// 1792 both have their middle at 1496; on phone, 1757 to 2182 and 1548 to 2391
                /// both have theirs at 1969.5.
                /// </summary>
                public Vector4 voirLePasse;
                /// <summary>
                /// The phone values are the PC ones times 1.2: 96 gives 115.2, 9 gives 10.8 and 34
                /// gives 40.8. A literal such as 115.200005 is the printed form of the float
                /// nearest 115.2.
                /// </summary>
                public float anneau, epaisseurAnneau, glyphe;
                public float anneauX, texteX, texteSousC;
                public float jaugeX1, jaugeDessusC, jaugeDessousC, compteX;
                public float recompenseX;
                public float etatX, retraitEtat;
                /// <summary>
                /// Both profiles keep 12 and 8 here, so segments are not scaled on phone.
                /// </summary>
                public float hauteurSegment, ecartSegments;
                public Vector4 premierJour;
                public float pasJours;
                public Vector4 reclamerDuJour;
                public Vector2 expiration;
                public float basDuRetour;
            }
        }
    }
}
