/*
 * Holds the fixed measurements and colours for several screens as static constants, all expressed
 * in reference-image pixels. State profiles give one set of sizes for PC and one for phone. The
 * hybrid screen stores its boxes as (left, top, right, bottom) on a 1920×1080 image with y growing
 * downward, and four small helpers turn those boxes into top-edge anchors, positions, centres and
 * sizes with y growing upward. The remaining classes hold plain numbers for the rich screen, the
 * emote wheel and speech bubbles, and the set shelf. Nothing here changes after static
 * initialisation; `Profil` is the only mutable type.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public static partial class UI2Clair
    {
        public static partial class EcrinEtats
        {
            /// <summary>
            /// Desktop sizes for the state screens. The search, member, reason, found-match, seat,
            /// refusal, accept, countdown, toast and offline groups follow the field order of
            /// `Profil`, so the two profiles can be compared line by line.
            /// </summary>
            public static readonly Profil Pc = new Profil
            {
                rechercheTourniquet = 40f,
                rechercheTourniquetX = 46f,
                rechercheTexteX = 84f,
                rechercheTitreCorps = 28f,
                rechercheTempsCorps = 27f,
                rechercheTitreY = 14f,
                rechercheTempsY = -18f,
                rechercheFermer = 56f,
                rechercheFermerX = 46f,
                rechercheFermerGlyphe = 24f,
                membreCouronne = 26f,
                membreCorps = 27f,
                membreJour = 10f,
                raisonHauteur = 86f,
                raisonTitreCorps = 28f,
                raisonLigneCorps = 27f,
                raisonIcone = 26f,
                raisonMargeX = 22f,
                raisonJour = 8f,
                trouveeHauteur = 150f,
                trouveeMargeBas = 37f,
                trouveeCarteLargeur = 520f,
                trouveeAccepterLargeur = 364f,
                trouveeJour = 12f,
                trouveeMargeX = 26f,
                trouveeTitreCorps = 28f,
                trouveeFileCorps = 27f,
                trouveeCompteCorps = 22f,
                trouveeTitreY = 34f,
                trouveeFileY = 70f,
                trouveeSiegesY = 113f,
                siege = 36f,
                siegeJour = 9f,
                siegeAnneau = 3.5f,
                siegeCoche = 18f,
                refus = 40f,
                refusGlyphe = 18f,
                refusX = 30f,
                refusY = 32f,
                refusCible = 48f,
                accepterCorps = 34f,
                accepterGlyphe = 40f,
                decompte = 58f,
                decompteEpaisseur = 6f,
                decompteCorps = 28f,
                decompteMargeDroite = 26f,
                accepterMarge = 26f,
                accepterJour = 16f,
                accepterGouttiere = 16f,
                accepterCorpsMin = 31f,
                accepteCorps = 24f,
                toastsCoin = new Vector2(128f, 492f),
                toastsLargeur = 420f,
                toastsHauteur = 70f,
                horsLigneHauteur = 60f,
                horsLigneCorps = 27f,
                horsLigneIcone = 30f,
                horsLigneMargeX = 22f,
                horsLigneJour = 10f,
                horsLigneTourniquet = 26f,
                horsLigneDeuxLignes = false,
            };

            /// <summary>
            /// Phone counterpart of `Pc`. Most sizes are smaller, but some are larger:
            /// `rechercheFermer` is 73.8 here against 56, `refus` is 67.7 against 40, and
            /// `trouveeMargeX` is 80 against 26. `refusY` and `refusCible` are zero here, and
            /// `horsLigneDeuxLignes` is true here while it is false on PC.
            /// </summary>
            public static readonly Profil Telephone = new Profil
            {
                rechercheTourniquet = 30f,
                rechercheTourniquetX = 34f,
                rechercheTexteX = 60f,
                rechercheTitreCorps = 21.5f,
                rechercheTempsCorps = 18.5f,
                rechercheTitreY = 10f,
                rechercheTempsY = -13f,
                rechercheFermer = 73.8f,
                rechercheFermerX = 41f,
                rechercheFermerGlyphe = 26f,
                membreCouronne = 20f,
                membreCorps = 20.5f,
                membreJour = 8f,
                raisonHauteur = 61.5f,
                raisonTitreCorps = 19.5f,
                raisonLigneCorps = 18f,
                raisonIcone = 20f,
                raisonMargeX = 14f,
                raisonJour = 6f,
                trouveeHauteur = 93.3f,
                trouveeMargeBas = 3.1f,
                trouveeCarteLargeur = 388.7f,
                trouveeAccepterLargeur = 246.2f,
                trouveeJour = 6.2f,
                trouveeMargeX = 80f,
                trouveeTitreCorps = 19.5f,
                trouveeFileCorps = 18f,
                trouveeCompteCorps = 18f,
                trouveeTitreY = 18f,
                trouveeFileY = 41f,
                trouveeSiegesY = 69f,
                siege = 24.6f,
                siegeJour = 6f,
                siegeAnneau = 2.8f,
                siegeCoche = 13f,
                refus = 67.7f,
                refusGlyphe = 22f,
                refusX = 40f,
                refusY = 0f,
                refusCible = 0f,
                accepterCorps = 24f,
                accepterGlyphe = 30f,
                decompte = 44f,
                decompteEpaisseur = 4.5f,
                decompteCorps = 19f,
                decompteMargeDroite = 18f,
                accepterMarge = 18f,
                accepterJour = 8f,
                accepterGouttiere = 8f,
                accepterCorpsMin = 18f,
                accepteCorps = 18f,
                toastsCoin = new Vector2(4.1f, 123f),
                toastsLargeur = 376f,
                toastsHauteur = 71.8f,
                horsLigneHauteur = 71.8f,
                horsLigneCorps = 18f,
                horsLigneIcone = 24f,
                horsLigneMargeX = 16f,
                horsLigneJour = 8f,
                horsLigneTourniquet = 18f,
                horsLigneDeuxLignes = true,
            };

            /// <summary>
            /// Each colour is built from a hex string and a second argument that varies from 0.18
            /// to 1. Several entries pair the same kind of hex value with a lower second argument.
            /// </summary>
            public static readonly Color EncreDeJouerGrise = Hex("#5C668C", 1f);
            public static readonly Color MascotteGrisee = Hex("#C3C9DA", 0.85f);
            public static readonly Color CouronneDuMeneur = Hex("#96600A", 1f);
            public static readonly Color AnneauDuSiege = Hex("#FFF7E0", 1f);
            public static readonly Color LueurDuSiege = Hex("#FFE7A8", 0.75f);
            /// <summary>
            /// This entry copies `Encre` from the enclosing class rather than calling `Hex`, so it
            /// takes whatever value that field holds when this class initialises.
            /// </summary>
            public static readonly Color CocheDuSiege = Encre;
            public static readonly Color CreuxDuSiege = Hex("#363E68", 0.22f);
            /// <summary>
            /// The countdown track and the remaining-time colour share the hex string `#15235F`.
            /// They differ only in the second argument, 0.18 for the track and 1 for the remaining
            /// part.
            /// </summary>
            public static readonly Color PisteDuDecompte = Hex("#15235F", 0.18f);
            public static readonly Color DecompteRestant = Hex("#15235F", 1f);

            /// <summary>
            /// A bag of public, writable fields with no constructor logic. `Pc` and `Telephone` are
            /// `readonly` references, which only prevents swapping the instance: assigning a field
            /// through either one changes the shared object for every reader. The floats are
            /// reference-image pixels, except `horsLigneDeuxLignes`, which is a flag.
            /// </summary>
            public sealed class Profil
            {
                public float rechercheTourniquet;
                public float rechercheTourniquetX;
                public float rechercheTexteX;
                public float rechercheTitreCorps;
                public float rechercheTempsCorps;
                public float rechercheTitreY;
                public float rechercheTempsY;
                public float rechercheFermer;
                public float rechercheFermerX;
                public float rechercheFermerGlyphe;
                public float membreCouronne;
                public float membreCorps;
                public float membreJour;
                public float raisonHauteur;
                public float raisonTitreCorps;
                public float raisonLigneCorps;
                public float raisonIcone;
                public float raisonMargeX;
                public float raisonJour;
                public float trouveeHauteur;
                public float trouveeMargeBas;
                public float trouveeCarteLargeur;
                public float trouveeAccepterLargeur;
                public float trouveeJour;
                public float trouveeMargeX;
                public float trouveeTitreCorps;
                public float trouveeFileCorps;
                public float trouveeCompteCorps;
                public float trouveeTitreY;
                public float trouveeFileY;
                public float trouveeSiegesY;
                public float siege;
                public float siegeJour;
                public float siegeAnneau;
                public float siegeCoche;
                public float refus;
                public float refusGlyphe;
                public float refusX;
                public float refusY;
                public float refusCible;
                public float accepterCorps;
                public float accepterGlyphe;
                public float decompte;
                public float decompteEpaisseur;
                public float decompteCorps;
                public float decompteMargeDroite;
                public float accepterMarge;
                public float accepterJour;
                public float accepterGouttiere;
                public float accepterCorpsMin;
                public float accepteCorps;
                public Vector2 toastsCoin;
                public float toastsLargeur;
                public float toastsHauteur;
                public float horsLigneHauteur;
                public float horsLigneCorps;
                public float horsLigneIcone;
                public float horsLigneMargeX;
                public float horsLigneJour;
                public float horsLigneTourniquet;
                public bool horsLigneDeuxLignes;
            }
        }

        /// <summary>
        /// Layout of the hybrid screen on a 1920×1080 reference image. Each `Vector4` box is (left,
        /// top, right, bottom) with y growing downward, which is why `Taille` subtracts x from z
        /// and `PositionHaute` negates y. Many constants are derived from each other, so moving one
        /// box usually means updating its neighbours.
        /// </summary>
        public static class EcrinHybride
        {
            /// <summary>
            /// The helpers below assume the parent spans this reference width. `PositionHaute`
            /// subtracts all of it for right anchoring and half of it for the free-zone anchoring.
            /// </summary>
            public const float LargeurDeReference = 1920f;
            public const float HauteurDeReference = 1080f;
            /// <summary>
            /// The capsule's centre, (319 + 1505) / 2, and `CreaturePieds.x` both equal this value.
            /// </summary>
            public const float CentreDeLaZoneLibre = 912f;

            /// <summary>
            /// Equals half the capsule's height (100 − 32 = 68), so the capsule's ends are full
            /// half-circles. `PlaqueRayon` matches the identity plate the same way, and `PuceRayon`
            /// (22) is half the 44-pixel chip height.
            /// </summary>
            public const float CapsuleRayon = 34f;
            public const float OngletIcone = 30f;
            public const float OngletIconeX = 16f;
            public const float OngletMotJour = 8f;

            public const float OngletRetraitDroit = 0f;

            /// <summary>
            /// The gap between neighbouring boxes in `Onglets`; for example, the first tab ends at
            /// 508 and the second starts at 512.
            /// </summary>
            public const float OngletEcart = 4f;
            /// <summary>
            /// The inset of `Onglets` inside `Capsule` on every side: 327 − 319, 40 − 32, 100 − 92
            /// and 1505 − 1497 all equal 8.
            /// </summary>
            public const float CapsuleRetrait = 8f;

            public const float PiluleDebordDroit = 14f;
            public const float FlecheDeLInfobulle = 14f;
            public const float OngletCorps = 28f;

            public const float GoutteAuDessusDuBas = 8f;

            public const float GlypheEpaule = 40f;
            public const float GlypheEpauleCentreY = 66f;

            public const float PointDisque = 12f;
            public const float PointAnneau = 18f;
            public const float PastilleDiametre = 30f;
            public const float PastilleDOnglet = 20f;
            public const float PastilleDOngletCorps = 17.5f;

            public const float PlaqueRayon = 34f;
            public const float PlaquePortrait = 52f;
            public const float PlaquePortraitX = 8f;

            public const float PlaqueTexteX = 72f;
            public const float PlaqueTexteFin = 14f;
            public const float PlaquePseudoCorps = 27.25f;
            public const float PlaqueNiveauCorps = 25.75f;
            public const float PlaquePseudoY = 23f;

            public const float PlaqueNiveauY = 49f;

            public const float PlaqueEmbleme = 26f;

            public const float LegendeHauteur = 48f;
            public const float LegendeRayon = 24f;
            public const float LegendeJour = 8f;
            public const float LegendeEcart = 24f;
            public const float LegendeMarge = 16f;

            /// <summary>
            /// These two tooltip limits equal the left and right edges of `Annonce`, 476 and 1348.
            /// </summary>
            public const float InfobulleBorneGauche = 476f;

            public const float InfobulleBorneDroite = 1348f;

            public const float PuceRayon = 22f;
            public const float PuceIcone = 30f;
            public const float PuceIconeX = 12f;
            public const float PuceChiffreJour = 10f;

            public const float PuceRetraitDroit = 12f;
            public const float PuceChiffreCorps = 29.75f;
            public const float PucePlus = 36f;
            public const float PucePlusRetrait = 4f;

            public const float SocialRayon = 24f;
            public const float RailDisque = 48f;
            /// <summary>
            /// Equals the centre of `RailReplie`, (1816 + 1888) / 2.
            /// </summary>
            public const float RailCentreX = 1852f;

            /// <summary>
            /// From `RailProfilY` to `RailQuitterY` the values rise by `RailPas` (56).
            /// `RailPlacesY`, `RailAmisY` and the pair `RailAjouterY`/`RailChatY` use the same
            /// step, so adding a rail item means shifting the following values by 56.
            /// </summary>
            public const float RailDeplierY = 160f;
            public const float RailProfilY = 220f;
            public const float RailCourrierY = 276f;
            public const float RailReglagesY = 332f;
            public const float RailQuitterY = 388f;
            public const float RailPlusNY = 812f;
            public const float RailAjouterY = 956f;

            public const float RailChatY = 1012f;
            public const float RailPas = 56f;
            public const float RailPlaceLibrePlus = 20f;

            public const float RailPlusNCorps = 27.25f;

            public const float SurvolQuiDeplie = 0.5f;
            /// <summary>
            /// `DeplieContenuX1`, `DeplieJaugeX1` and the right edge of `DeplieReglages` all stop
            /// at 1872, which is 16 pixels inside the right edge of `SocialDeplie` (1888).
            /// </summary>
            public const float DeplieContenuX0 = 1480f;
            public const float DeplieContenuX1 = 1872f;
            public const float DepliePseudoX = 1600f;
            public const float DeplieNiveauY = 218f;
            public const float DeplieJaugeX0 = 1640f;
            public const float DeplieJaugeX1 = 1872f;
            public const float DeplieJaugeHauteur = 8f;
            public const float DeplieListeY0 = 244f;
            public const float DeplieListeY1 = 976f;
            public const float DeplieRangee = 64f;
            public const float DepliePas = 68f;
            public const float DeplieRangeeHorsLigne = 40f;
            public const float DepliePasHorsLigne = 44f;

            public const float DeplieEscouadeTitreY = 244f;

            public const float DeplieEscouadeRangeesY = 280f;
            public const float DeplieEnLigneTitreY = 492f;
            public const float DeplieEnLigneRangeesY = 528f;
            public const float DeplieHorsLigneTitreY = 808f;
            public const float DeplieHorsLigneRangeesY = 844f;
            public const float DeplieEtAutresY = 932f;
            public const float DeplieTitreHauteur = 28f;
            public const float PanneauRayon = 20f;
            public const float PasseRetrait = 20f;
            public const float DefisRetrait = 14f;
            public const float PorteAtelierCourte = 70f;

            public const float TeteDeLaPorteY = 35f;
            public const float PhraseDeLaPorteY = 64f;
            public const float MargeSousLaPhrase = 20f;
            public const float AnnonceIcone = 30f;
            public const float AnnonceMargeX = 20f;
            public const float AnnonceJour = 12f;
            public const float AnnonceMargeY = 14f;
            public const float LireLaSuiteHauteur = 48f;
            public const float AccueilMarge = 20f;
            public const float AccueilJour = 8f;
            public const float AccueilBoutonHauteur = 56f;
            public const float MenuLigne = 56f;
            public const float MenuIcone = 30f;
            public const float MenuIconeX = 32f;
            public const float MenuTexteX = 64f;
            public const float MenuMarge = 12f;
            public const float MenuJour = 4f;
            public const float TeteY = 159f;
            public const float TeteIcone = 30f;
            public const float TeteMotJour = 10f;

            public const float PuceDuPanneauHauteur = 40f;
            public const float PuceDuPanneauRetrait = 8f;
            public const float PassePalierY = 212f;
            public const float PasseSaisonY = 266f;
            public const float CarteDuProchainRayon = 14f;
            public const float ProchainTexteX = 184f;
            public const float ProchainAuPalierY = 318f;
            public const float ProchainNomY = 350f;
            public const float ProchainEtiquetteY = 386f;
            public const float EtiquetteHauteur = 30f;
            public const float EtiquetteCorps = 24f;
            /// <summary>
            /// The challenge rows are inset by `DefisRetrait` (14) from `PanneauDefis`: 1372 + 14 =
            /// 1386 and 1792 − 14 = 1778.
            /// </summary>
            public const float LigneDeDefiX0 = 1386f;
            public const float LigneDeDefiX1 = 1778f;
            public const float LigneDeDefiHauteur = 70f;
            public const float LigneDeDefiRayon = 14f;
            public const float DefiDisque = 28f;
            public const float DefiDisqueX = 1410f;
            public const float DefiTexteX = 1432f;
            public const float DefiTitreDy = 22f;
            public const float DefiProgressionDy = 50f;
            public const float DefiGainX1 = 1764f;
            public const float DefisNouveauxY = 441f;
            public const float DefiPiece = 24f;
            public const float CreatureHauteur = 475f;

            public const float InvitationRayon = 20f;
            public const float FeuilleLargeur = 610f;

            public const float CorpsLecture = 29.75f;
            public const float CorpsMeta = 27.25f;
            public const float CorpsTitre = 34.5f;
            public const float CorpsJouer = 46f;

            /// <summary>
            /// Returns width and height of a box. With (left, top, right, bottom) order, `Capsule`
            /// gives (1505 − 319, 100 − 32) = (1186, 68). A box whose corners are swapped yields
            /// negative components.
            /// </summary>
            public static Vector2 Taille(Vector4 b) => new Vector2(b.z - b.x, b.w - b.y);

            /// <summary>
            /// Chooses which reference point the parent uses horizontally. `ZoneLibre` measures
            /// from the middle of the reference width.
            /// </summary>
            public enum Ancrage { Gauche, Droite, ZoneLibre }

            /// <summary>
            /// Pairs with `PositionHaute`, and both must get the same `Ancrage`. The x component is
            /// 0, 1 or 0.5 of the parent width, and y is always 1, so every element hangs from the
            /// parent's top edge.
            /// </summary>
            public static Vector2 AncreHaute(Ancrage ancrage)
            {
                // Any value other than `Gauche` or `Droite`, including `ZoneLibre`, falls to the
                // centred anchor.
                switch (ancrage)
                {
                    case Ancrage.Gauche: return new Vector2(0f, 1f);
                    case Ancrage.Droite: return new Vector2(1f, 1f);
                    default: return new Vector2(0.5f, 1f);
                }
            }

            // Cette translation restitue la position de l'image, racine comprise,
            // sans étirer quoi que ce soit : le porteur garde ses mesures propres.
            public static Vector2 PositionHaute(Vector4 b, Ancrage ancrage)
            {
                // x stays in image units, measured from the image's left edge.
                float centreX = (b.x + b.z) * 0.5f;
                // Negated because image y grows downward while a top-anchored offset grows upward.
                // `Capsule` gives −(32 + 100) / 2 = −66.
                float y = -(b.y + b.w) * 0.5f;
                switch (ancrage)
                {
                    case Ancrage.Gauche: return new Vector2(centreX, y);
                    // The anchor sits on the right edge, so the offset is measured back from it.
                    // For `Capsule`: 912 − 1920 = −1008.
                    case Ancrage.Droite: return new Vector2(centreX - LargeurDeReference, y);
                    // Centred anchor: 912 − 960 = −48 for `Capsule`. The default branch also
                    // covers any value outside the three names.
                    default: return new Vector2(centreX - LargeurDeReference * 0.5f, y);
                }
            }

            // Centre d'un rectangle image, relativement à la boîte du porteur :
            public static Vector2 CentreDans(Vector4 b, Vector4 porteur)
            {
                // Unlike `PositionHaute`, this needs no anchor choice: both centres are taken in
                // image space and the difference is flipped in y. For `Onglets[0]` inside
                // `Capsule`: x = 417.5 − 912 = −494.5 and y = 66 − 66 = 0.
                return new Vector2(
                    (b.x + b.z) * 0.5f - (porteur.x + porteur.z) * 0.5f,
                    (porteur.y + porteur.w) * 0.5f - (b.y + b.w) * 0.5f);
            }

            // Même chose pour un point image nu.
            public static Vector2 PointDans(Vector2 point, Vector4 porteur)
            {
                // Uses the same flip as `CentreDans` with a zero-size box. `PointCreatures` (551,
                // 48) inside `Capsule` gives (551 − 912, 66 − 48) = (−361, 18).
                return new Vector2(
                    point.x - (porteur.x + porteur.z) * 0.5f,
                    (porteur.y + porteur.w) * 0.5f - point.y);
            }

            /// <summary>
            /// The capsule that contains `Onglets`. Its centre x of 912 puts it at offset −48 under
            /// centred anchoring.
            /// </summary>
            public static readonly Vector4 Capsule = new Vector4(319f, 32f, 1505f, 100f);

            /// <summary>
            /// Six tabs of unequal width that tile the capsule's inner area from 327 to 1497. Each
            /// is separated by `OngletEcart` and shares the capsule's inset top and bottom.
            /// </summary>
            public static readonly Vector4[] Onglets = new Vector4[]
            {
                new Vector4(327f, 40f, 508f, 92f),
                new Vector4(512f, 40f, 742f, 92f),
                new Vector4(746f, 40f, 984f, 92f),
                new Vector4(988f, 40f, 1140f, 92f),
                new Vector4(1144f, 40f, 1285f, 92f),
                new Vector4(1289f, 40f, 1497f, 92f),
            };
            public static readonly Color Accent = EncreAccent;

            public static readonly Vector2 Goutte = new Vector2(28f, 4f);

            public static readonly Color PiluleActive = PiluleCremeDuPc;
            public static readonly Vector2 PointCreatures = new Vector2(551f, 48f);
            public static readonly Vector2 PointCollection = new Vector2(785f, 48f);
            public static readonly Vector2 PointBoutique = new Vector2(1328f, 48f);
            public static readonly Vector2 PastilleDOngletCoin = new Vector2(12f, 16f);

            /// <summary>
            /// Its 68-pixel height is twice `PlaqueRayon`, matching the capsule's height.
            /// </summary>
            public static readonly Vector4 PlaqueDIdentite = new Vector4(32f, 32f, 255f, 100f);

            public static readonly Vector2 PlaquePastilleCoin = new Vector2(19f, 19f);

            /// <summary>
            /// Matches the bottom-right corner of `ZoneDeSection` (1792, 1048).
            /// </summary>
            public static readonly Vector2 LegendeBasDroit = new Vector2(1792f, 1048f);

            /// <summary>
            /// Both chips are 44 pixels high with 12 pixels between them (1715 to 1727).
            /// `PuceCredits` ends at 1888, the same right edge as the rail.
            /// </summary>
            public static readonly Vector4 PucePieces = new Vector4(1563f, 44f, 1715f, 88f);
            public static readonly Vector4 PuceCredits = new Vector4(1727f, 44f, 1888f, 88f);

            /// <summary>
            /// The collapsed social rail, 72 pixels wide. `SocialDeplie` keeps the same top, bottom
            /// and right edge but starts at 1464, for a width of 424.
            /// </summary>
            public static readonly Vector4 RailReplie = new Vector4(1816f, 124f, 1888f, 1048f);

            public static readonly Vector4 SocialDeplie = new Vector4(1464f, 124f, 1888f, 1048f);

            /// <summary>
            /// Two slots one `RailPas` apart; `RailAmisY` continues with four more at the same
            /// step.
            /// </summary>
            public static readonly float[] RailPlacesY = new float[] { 460f, 516f };

            public static readonly float[] RailAmisY = new float[] { 588f, 644f, 700f, 756f };

            public static readonly Vector4 DeplieReplier = new Vector4(1480f, 144f, 1528f, 192f);

            public static readonly Vector4 DepliePortrait = new Vector4(1540f, 144f, 1588f, 192f);
            public static readonly Vector4 DeplieCourrier = new Vector4(1748f, 140f, 1804f, 196f);
            public static readonly Vector4 DeplieReglages = new Vector4(1816f, 140f, 1872f, 196f);
            public static readonly Vector4 DeplieAjouter = new Vector4(1480f, 988f, 1808f, 1036f);
            public static readonly Vector4 DeplieChat = new Vector4(1824f, 988f, 1872f, 1036f);

            public static readonly Vector4 PanneauPasse = new Vector4(32f, 124f, 452f, 438f);
            public static readonly Vector4 PanneauDefis = new Vector4(1372f, 124f, 1792f, 468f);
            public static readonly Vector4 PorteAtelier = new Vector4(32f, 462f, 452f, 620f);
            public static readonly Vector4 BonusDeReprise = new Vector4(32f, 644f, 452f, 802f);

            public static readonly Vector4 Annonce = new Vector4(476f, 124f, 1348f, 228f);

            /// <summary>
            /// Inset by `PasseRetrait` (20) inside `PanneauPasse`: 32 + 20 = 52 and 452 − 20 = 432.
            /// </summary>
            public static readonly Vector4 PasseJauge = new Vector4(52f, 234f, 432f, 244f);

            /// <summary>
            /// Inset 14 pixels from the panel's sides (46 and 438). `SceneDuProchain` inside it is
            /// a 120×120 square, and `ProchainTexteX` (184) starts 12 pixels past its right edge.
            /// </summary>
            public static readonly Vector4 CarteDuProchain = new Vector4(46f, 286f, 438f, 424f);

            public static readonly Vector4 SceneDuProchain = new Vector4(52f, 295f, 172f, 415f);
            /// <summary>
            /// Each row starts 80 pixels after the previous one, which is `LigneDeDefiHauteur` (70)
            /// plus a 10-pixel gap.
            /// </summary>
            public static readonly float[] LignesDeDefiY = new float[] { 189f, 269f, 349f };

            /// <summary>
            /// The x value equals `CentreDeLaZoneLibre`, so the creature stands under the capsule's
            /// centre.
            /// </summary>
            public static readonly Vector2 CreaturePieds = new Vector2(912f, 808f);

            public static readonly Vector4 Mode = new Vector4(544f, 948f, 954f, 1046f);

            /// <summary>
            /// Starts 12 pixels after `Mode` ends (954 to 966), and its bottom edge is 2 pixels
            /// lower than `Mode`'s (1048 against 1046).
            /// </summary>
            public static readonly Vector4 Jouer = new Vector4(966f, 948f, 1279f, 1048f);
            public static readonly Vector4 Invitation = new Vector4(1372f, 582f, 1792f, 706f);
            /// <summary>
            /// Its width, 1792 − 1372 = 420, equals `Pc.toastsLargeur`. Its top edge, 492, equals
            /// the y of `Pc.toastsCoin`.
            /// </summary>
            public static readonly Vector4 ColonneDesToasts = new Vector4(1372f, 492f, 1792f, 900f);

            /// <summary>
            /// Uses the top-right corner of `ZoneDeSection`. `FeuilleModesBasGauche` sits 24 pixels
            /// above the top of `Mode` (948 − 24 = 924) at the same left edge.
            /// </summary>
            public static readonly Vector2 FeuilleSoldesHautDroit = new Vector2(1792f, 124f);
            public static readonly Vector2 FeuilleModesBasGauche = new Vector2(544f, 924f);
            /// <summary>
            /// The common content area: 32 pixels from the left, below the 124-pixel top band, and
            /// bounded on the right and bottom by `LegendeBasDroit`.
            /// </summary>
            public static readonly Vector4 ZoneDeSection = new Vector4(32f, 124f, 1792f, 1048f);
        }

        /// <summary>
        /// Plain measurements for the rich screen. Most are offsets within a column entry, a
        /// showcase card or a friends tile, which are positioned from `ColonneCoin`, `VitrineCoin`
        /// and `TuileCoin`.
        /// </summary>
        public static class EcrinRiche
        {
            /// <summary>
            /// Each column entry advances by 84 pixels, which is the entry height from
            /// `EntreeTaille` (74) plus 10.
            /// </summary>
            public const float EntreePas = 84f;
            public const float BulleDiametre = 60f;
            public const float BulleX = 12f;
            public const float IconeCote = 37f;
            public const float MotX = 98f;
            public const float MotCorps = 32.5f;
            public const float MotInterlettrage = 1.2f;
            public const float LigneCorpsValeur = 29.75f;
            public const float LigneCorpsCompte = 26.75f;
            public const float MotBaseAuDessus = 5f;
            public const float LigneBaseAuDessous = 24f;
            public const float JaugeJour = 17f;
            public const float JaugeCentreAuDessous = 17f;
            public const float GlypheSurLaBulle = 30f;
            public const float ReperePadHauteur = 32f;
            public const float ReperePadJour = 7f;
            public const float ReperePointCorps = 24f;

            public const float VitrineRayon = 28f;
            public const float VitrineIconeCote = 31f;
            public const float VitrineTitreX = 71f;
            public const float VitrineTitreBase = 50f;
            public const float VitrineTitreCorps = 32.75f;
            public const float VitrineEcheanceFin = 56f;
            public const float VitrineEcheanceBase = 51f;
            public const float VitrineEcheanceCorps = 26.75f;
            public const float VitrineChevron = 20f;
            public const float VitrineScene = 138f;
            public const float VitrineTexteX = 250f;
            public const float VitrineTexteFin = 32f;
            public const float VitrineProchainBase = 104f;
            public const float VitrineProchainCorps = 26.75f;
            public const float VitrineNomBase = 138f;
            public const float VitrineNomCorps = 35.5f;
            public const float VitrineEtiquetteCentre = 169f;
            public const float VitrineEtiquetteHauteur = 30f;
            public const float VitrineEtiquetteCorps = 24f;
            public const float VitrineEncoreBase = 214f;
            public const float VitrineEncoreCorps = 26.75f;

            public const float TuileLargeur = 428f;
            public const float TuileRayon = 28f;
            public const float TuileVerreAlpha = 0.925f;
            public const float TuileEntete = 70f;
            public const float TuileIconeCote = 35f;
            public const float TuileTitreX = 69f;
            public const float TuileTitreBase = 50f;
            public const float TuileTitreCorps = 32.75f;
            public const float TuileCompteFin = 57f;
            public const float TuileChevron = 20f;
            public const float LigneDAmiX = 14f;
            /// <summary>
            /// Each friend row advances by 72 pixels, which is the row height from
            /// `LigneDAmiTaille` (66) plus 6. `LigneDAmiTaille.x` (400) equals `TuileLargeur` (428)
            /// minus `LigneDAmiX` (14) on both sides.
            /// </summary>
            public const float LigneDAmiPas = 72f;
            public const float TuileMargeBas = 22f;
            public const float LigneDAmiRayon = 18f;
            /// <summary>
            /// Besides capping the visible rows, this count feeds `AncreDesToastsCoin`, so raising
            /// it moves the toast anchor down by `LigneDAmiPas` for each extra row.
            /// </summary>
            public const int AmisMontresMax = 3;
            public const float PortraitX = 34f;
            public const float PortraitDiametre = 46f;
            public const float PseudoX = 70f;
            public const float PseudoBaseAuDessus = 4f;
            public const float PseudoCorps = 30f;
            public const float StatutBaseAuDessous = 22f;
            public const float StatutCorps = 26.75f;
            public const float InviterFin = 15f;
            public const float InviterCorps = 24f;
            public const float AirDesToasts = 10f;
            public const string NomAncreDesToasts = "AncreDesToasts";
            public const float FaisceauSousLaTuile = 8f;
            public const float BecLateral = 12f;
            public const string PrefixeIconeDeSection = "UI2_IcoSection_";

            public static readonly Vector2 ColonneCoin = new Vector2(28f, 56f);
            public static readonly Vector2 EntreeTaille = new Vector2(388f, 74f);
            public static readonly Vector2 JaugeTaille = new Vector2(100f, 10f);
            public static readonly Vector2 PastilleDepuisLaBulle = new Vector2(35f, 33f);
            public static readonly Vector2 ReperePadCoin = new Vector2(42f, 15f);
            public static readonly Vector2 VitrineCoin = new Vector2(40f, 51f);
            public static readonly Vector2 VitrineTaille = new Vector2(588f, 236f);
            public static readonly Vector2 VitrineIconeCentre = new Vector2(41.5f, 39.5f);
            public static readonly Vector2 VitrineChevronCentre = new Vector2(27.5f, 42.5f);
            public static readonly Vector2 VitrineSceneCentre = new Vector2(125f, 142f);
            public static readonly Vector2 TuileCoin = new Vector2(40f, 112f);
            public static readonly Vector2 TuileIconeCentre = new Vector2(39.5f, 40f);
            public static readonly Vector2 TuileChevronCentre = new Vector2(27.5f, 42.5f);
            public static readonly Vector2 LigneDAmiTaille = new Vector2(400f, 66f);
            public static readonly Color LigneDAmiFond = MatiereDouce.SurfacePleineHaut;
            public static readonly Vector2 InviterTaille = new Vector2(124f, 44f);
            /// <summary>
            /// Stacks the friends tile from its top down: 112 + 70 header + 66 first row + 2 × 72
            /// further rows + 22 bottom margin + 10 air, giving y = 424. Static field initialisers
            /// run in textual order, so `TuileCoin` and `LigneDAmiTaille` must stay declared above
            /// this line; placed below it, they would still read as zero here.
            /// </summary>
            public static readonly Vector2 AncreDesToastsCoin = new Vector2(
                40f,
                TuileCoin.y + TuileEntete + LigneDAmiTaille.y + (AmisMontresMax - 1) * LigneDAmiPas + TuileMargeBas + AirDesToasts);
            public static readonly Color BecCouleur = new Color(1f, 1f, 1f, 0.92f);
        }

        /// <summary>
        /// Sizes for the emote wheel, the speech bubble, the sticker and label, and the mute
        /// button. Every float here is a pixel size except the alpha, tint and fraction values and
        /// `RoueZoneMorteStick`.
        /// </summary>
        public static class Emotes
        {
            /// <summary>
            /// The wheel ring runs from 84 to 198. `RoueRayonDuContenu` (141) is exactly the middle
            /// of that band, (84 + 198) / 2, and `RoueVoileInterieur` (214) starts 16 pixels beyond
            /// the outer edge.
            /// </summary>
            public const float RoueRayonInterieur = 84f;
            public const float RoueRayonExterieur = 198f;
            public const float RoueEcart = 7f;
            public const float RoueRayonDesCoins = 16f;
            public const float RoueMargeDuSecteur = 34f;
            public const float RoueRayonDuContenu = 141f;
            public const float RoueLisere = 2.5f;
            public const float RoueLueur = 12f;
            public const float RoueOmbreDecalage = 4f;
            public const float RoueOmbreFlou = 12f;
            public const float RoueOmbreAlpha = 0.2f;

            public const float RoueTexteCorps = 20f;
            public const float RoueTexteLargeur = 112f;
            public const float RoueAutocollant = 66f;
            public const float RoueGlyphe = 30f;
            public const float RoueNomCorps = 17f;
            public const float RoueAnneauRayon = 74f;
            public const float RoueAnneauEpaisseur = 4f;
            public const float RoueAnneauBalayage = 6f;
            public const int RoueAnneauTirets = 28;
            public const float RoueAnneauPlein = 0.58f;
            public const float RouePointeurRayon = 82f;
            public const float RouePastillesY = 74f;
            public const float RouePastille = 9f;
            public const float RouePastillePas = 15f;
            public static readonly Vector2 RouePointeur = new Vector2(24f, 14f);
            public static readonly Vector2 RouePastilles = new Vector2(58f, 22f);
            public const float RoueAideHauteur = 34f;
            public const float RoueAideEcart = 26f;
            public const float RoueAideCorps = 16f;
            public const float RoueAideTouche = 24f;

            public const float RoueVoileInterieur = 214f;
            public const float RoueVoileExterieur = 560f;
            public const float RoueVoileAlpha = 0.3f;
            public const float RoueVoileCote = 4400f;
            /// <summary>
            /// The mouse and finger dead zones are in tens of pixels, while the stick value is a
            /// fraction below 1. These values are on different scales and cannot be swapped between
            /// input types.
            /// </summary>
            public const float RoueZoneMorteSouris = 38f;
            public const float RoueZoneMorteStick = 0.45f;
            public const float RoueZoneMorteDoigt = 30f;
            public const float RoueCurseurMax = 160f;

            public const float RoueMargeDEcran = 24f;
            public const float RoueVideAlpha = 0.62f;
            public const float RoueVideLisere = 1.5f;
            public const float RoueSuspendueTeinte = 0.55f;

            public const float RoueSuspenduContenu = 0.5f;
            public const float RoueNomLargeur = 100f;
            public const float BulleHauteur = 44f;
            public const float BulleMargeX = 17f;
            public const float BulleCorps = 21f;
            public const float BulleLisere = 3f;
            public const float BulleRayon = 12f;
            public const float BulleQueueDemiBase = 8f;
            public const float BulleQueueHauteur = 10f;
            public const float BulleQueueRecul = 0.18f;
            public const float BulleMargeDuQuad = 18f;
            public const float BulleOmbreDecalage = 3f;
            public const float BulleOmbreFlou = 9f;
            public const float BulleOmbreAlpha = 0.2f;
            public const float BulleAuDessusDeLaTete = 10f;
            public const float BulleLargeurMax = 280f;

            public const float AutocollantCote = 88f;
            public const float AutocollantDecalageX = 16f;

            public const float AutocollantInclinaison = -4f;
            public const float AutocollantAssise = 12f;
            public const float EtiquetteHauteur = 38f;

            public const float EtiquetteCorps = 19f;
            public const float EtiquetteGlyphe = 20f;
            public const float EtiquetteEcart = 7f;
            public const int Eclats = 7;
            public const float EclatTaille = 13f;
            public const float OndeEpaisseur = 3f;
            public const float OndeAlpha = 0.5f;
            public const float BulleMargeDuFrisbee = 26f;

            /// <summary>
            /// `BullesMax`, `Eclats` and `RoueAnneauTirets` are the only integer counts in this
            /// class; everything else is a float.
            /// </summary>
            public const int BullesMax = 6;
            public const float SourdineBouton = 44f;
            public const float SourdineGlyphe = 26f;
            public const float SourdineBarre = 3f;
            public const float SourdineEcart = 8f;
        }

        /// <summary>
        /// Sizes for the set shelf in its full and compact layouts. `Marque` and
        /// `GlypheDeLaSection` are string constants, and their values matter only where they are
        /// compared or looked up.
        /// </summary>
        public static class EtagereDesSets
        {
            public const string Marque = "etagere-retouches-1";

            public const string GlypheDeLaSection = "Package";

            public const float EnTeteHauteur = 72f;
            public const float Medaillon = 72f;
            public const float RangeeRetrait = 16f;
            public const float RangeeJour = 12f;
            public const float EcartEntreRangees = 24f;

            public const float EcartEntreCartes = 16f;
            public const float CarteLargeurMax = 264f;

            // Texte
            public const float TexteLargeur = 520f;
            public const float TitreCorps = 30f;
            public const float SousTitreCorps = 18f;

            public const float GesteLargeur = 340f;
            public const float AuLieuDeCorps = 18f;

            public const float GesteCorps = 22f;
            public const float GesteJour = 12f;

            // Remise
            public const float RemiseHauteur = 36f;
            public const float RemiseLargeur = 84f;

            /// <summary>
            /// The compact tile replaces `Medaillon` (72) with `MedaillonCompact` (48).
            /// </summary>
            public const float TuileCompactLargeur = 280f;
            public const float TuileCompactJour = 5f;
            public const float MedaillonCompact = 48f;
            public const float BoutonCompactHauteur = 62f;
            public const float BoutonCompactLargeur = 220f;
            public const float VerbeCompactCorps = 20f;

            public const float CristalDuGeste = 30f;
            public const float CristalAuLieuDe = 20f;

            public const float FichePiece = 88f;
            public const float FichePieceJour = 12f;
            public const float FicheCoche = 28f;

            public const float FicheBarreCorps = 28f;

            // Placée
            public const float FetePiece = 60f;
            public const float FetePieceJour = 12f;
            public const float FeteNomY = 650f;
            public const float FetePiecesY = 692f;
            public const float FeteEtatY = 770f;
            public const float FetePiecesCompactY = 638f;
            /// <summary>
            /// Scaling `FetePiece` (60) by 0.8 gives 48, the same as `MedaillonCompact`.
            /// </summary>
            public const float FetePiecesCompactEchelle = 0.8f;

            /// <summary>
            /// Its width equals `BoutonCompactLargeur` (220).
            /// </summary>
            public static readonly Vector2 Possede = new Vector2(220f, 52f);
        }
    }
}
