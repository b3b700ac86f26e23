using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Palette locale à l'interface Online. On ne réutilise pas
    /// AppClair de l'interface Rapide pour ne pas mélanger ses propres retouches.</summary>
    public static partial class UI2Clair
    {
        // Les teintes du thème clair (papier iridescent), établies pour
        // l'ensemble du produit. Les mesures viennent du handoff ; les
        // positions à l'écran relèvent de la caméra et de l'affichage.

        // Les teintes nommées décrivent leur rôle lorsqu'il existe un nom
        // évident. Pistache, framboise ou chaleur portent chacune un sens
        // différent et ne doivent pas être écrasées dans des teintes génériques.

        // Les bleus dont la lueur traverse une enveloppe prennent leur valeur
        // à la source, afin que la couleur nette et la couleur diffuse ne se
        // contredisent pas.

        // ----- encre -----
        public static readonly Color EncreEteinte = Hex("#60688C"); // menu non retenu, indication, repli
        /// <summary>
        /// This is a shade darker than EncreEteinte. It is used where a hint label needs the bold
        /// fallback.
        /// </summary>
        public static readonly Color EncreGrise = Hex("#50587C"); // étiquette d'indication et repli gras
        /// <summary>
        /// This is the readable accent ink on the PC cream surface, PiluleCremeDuPc.
        /// </summary>
        public static readonly Color EncreAccent = Hex("#2457D6"); // accent lisible sur Crème du PC
        /// <summary>
        /// This cream is the large envelope and any object set on Menthe.
        /// </summary>
        public static readonly Color PiluleCremeDuPc = Hex("#FFFEF6"); // grande enveloppe et objet sur Menthe
        /// <summary>
        /// This shares the 320 width with ColonneSalonMesure but is 12px taller, 636 against 624.
        /// </summary>
        public static readonly Vector2 ColonneSalonMesureV2c = new Vector2(320, 636);
        // ----- ors -----
        public static readonly Color OrFilet = Hex("#F3C63C"); // prime : pastille, jeton, filet

        // ----- types de créature -----
        // Un derrière opaque est réservé au badge. Une lueur ne prend jamais
        // les Water / Grass / Fire directement sur clair : ils y lisent trop
        // vert, trop bleu ou trop rouge, et semblent appartenir à un autre
        // objet. Elle garde plutôt l'ancre dont la tuile est issue (Eau /
        // Feuille / Brun) au ton que son propre type porte dans ChartreuseMalte,
        // qui n'est effectivement peint nulle part d'autre. La teinte réelle
        // des Water / Grass / Fire est conservée dans SOLVEDEX.Assets.TypeStyle et
        // n'a pas bougé.
        public static readonly Color[] LiaisonTeintes =
        {
            Hex("#2B6FD8"), Hex("#1C48A8"), Hex("#3A8F2E"), Hex("#C8342B"), Hex("#1E3A5F")
        };

        // Titre de carte et équipe de deux en boîte : deux titres distincts,
        // occupés tous les deux un disque Menthe du PC de hauteur et 340px
        // de haut dans le handoff. Le titre de carte n'a pas de laurier,
        // l'équipe en a un de chaque côté.
        public static readonly Vector2 FinTitreCarte = new Vector2(608, 136);
        /// <summary>
        /// The team title is 840 x 216 against the card title's 608 x 136. The extra width leaves
        /// room for a laurel on each side.
        /// </summary>
        public static readonly Vector2 FinTitreEquipeBoite = new Vector2(840, 216);
        /// <summary>
        /// This is the size of one laurel, placed on each side of the team title only.
        /// </summary>
        public static readonly Vector2 FinLaurier = new Vector2(56, 112);

        /// <summary>
        /// This is the featured unlock box.
        /// </summary>
        public static readonly Vector2 DeblocageVedetteBoite = new Vector2(520, 320);

        // Couleurs d'encre et de surfaces.
        public static readonly Color Encre = Hex("#14225F");
        /// <summary>
        /// Ink steps from darkest to lightest: Encre, then EncreDouce, then EncreGrise and
        /// EncreEteinte.
        /// </summary>
        public static readonly Color EncreDouce = Hex("#363E68");
        /// <summary>
        /// Surface, SurfaceDouce and SurfaceVoile are the same white at 90%, 72% and 55% alpha.
        /// Their order of opacity gives the layering.
        /// </summary>
        public static readonly Color Surface = Hex("#FFFFFF", 0.9f);
        /// <summary>
        /// This is an opaque cream, used where text needs a solid backing.
        /// </summary>
        public static readonly Color EncreCreme = Hex("#FDFCF1");
        /// <summary>
        /// This is the same white as Surface at 72% alpha.
        /// </summary>
        public static readonly Color SurfaceDouce = Hex("#FFFFFF", 0.72f);
        /// <summary>
        /// This is the same white at 55% alpha, the lightest of the three.
        /// </summary>
        public static readonly Color SurfaceVoile = Hex("#FFFFFF", 0.55f);
        /// <summary>
        /// Teinte is the base for ZoneVitrineFond and CarteRechargeInterieureFond, which take its
        /// RGB with their own alpha.
        /// </summary>
        public static readonly Color Teinte = Hex("#E6EEFD");

        // ----- couleurs sémantiques -----
        public static readonly Color Primaire = Hex("#FDD35E");
        /// <summary>
        /// PrimaireClair and PrimairePale are lighter steps of Primaire, and PrimaireBord is its
        /// border. Attention reuses PrimaireBord.
        /// </summary>
        public static readonly Color PrimaireClair = Hex("#FDE48F");
        /// <summary>
        /// This value is also Attention's, through the alias further down.
        /// </summary>
        public static readonly Color PrimaireBord = Hex("#E29B3B");
        public static readonly Color PrimairePale = Hex("#FFEAB5");
        /// <summary>
        /// Premium and PremiumBord form a fill and border pair, as Primaire and PrimaireBord do.
        /// </summary>
        public static readonly Color Premium = Hex("#CFB5E7");
        public static readonly Color PremiumBord = Hex("#B79BDB");
        public static readonly Color Parchemin = Hex("#F4DABD");
        /// <summary>
        /// Danger is the base for DangerPale and JaugeDeMaintien. DangerTexte is the darker shade
        /// for text.
        /// </summary>
        public static readonly Color Danger = Hex("#DC2E3C");
        /// <summary>
        /// This is darker than Danger, for text set on light surfaces.
        /// </summary>
        public static readonly Color DangerTexte = Hex("#A61C28");
        /// <summary>
        /// This is the text shade paired with the Attention orange.
        /// </summary>
        public static readonly Color AttentionTexte = Hex("#A8520E");
        // L'or lavé porte les inscriptions faibles sur Crème du PC. L'or vif
        // reste réservé aux motifs de prime.
        // L'or brûlé reste pour autant que son rôle demeure (actif, sélectionné).
        public static readonly Color OrBrule = Hex("#7A4606");
        // Un texte de montant doit plomber ses symboles d'or, ce que l'or brûlé
        // ne fait pas : il donnait un tampon olive plutôt qu'un nombre. Encre
        // Dorée du PC à 18,9:1 sur crème et 17:1 sur le fond tempéré.
        public static readonly Color EncreDeBonus = Hex("#6E4006");
        /// <summary>
        /// This is derived from Danger by Pale. It must stay below Danger, because an earlier
        /// position would read a zero colour.
        /// </summary>
        public static readonly Color DangerPale = Pale(Danger);
        public static readonly Color Ciel = Hex("#9AC8FD");
        public static readonly Color Bleu = Hex("#4E8BFF");
        /// <summary>
        /// This is derived from Bleu by Pale, with the same order rule as DangerPale.
        /// </summary>
        public static readonly Color BleuPale = Pale(Bleu);
        /// <summary>
        /// Color is a struct, so Info holds a copy of Bleu's value taken at initialisation. It is
        /// an alias of the value, not a separate hue.
        /// </summary>
        public static readonly Color Info = Bleu;
        /// <summary>
        /// Attention takes the value of PrimaireBord, so the warning and the primary border always
        /// share one orange.
        /// </summary>
        public static readonly Color Attention = PrimaireBord;

        // ----- ombres & liserés -----
        // Ces quatre-là appartiennent à Crème du PC et à Encre du PC.
        public static readonly Color Ombre = Hex("#14225F", 0.14f);
        /// <summary>
        /// This is black at 15% alpha, a neutral inner shadow that is not tinted by the ink.
        /// </summary>
        public static readonly Color OmbreInterne = Hex("#000000", 0.15f);
        /// <summary>
        /// This is white at 55% alpha, the same value as ZoneVitrineLisere.
        /// </summary>
        public static readonly Color Lisere = Hex("#FFFFFF", 0.55f);
        public static readonly Color Blanc = Hex("#FFFFFF");

        // Les décors masqués derrière une pilule dense (retrait, sélection).
        public static readonly Color PiluleBas = Hex("#E9F0FC");
        /// <summary>
        /// TeinteBord also feeds FiletSocial, which takes its RGB at 45% alpha.
        /// </summary>
        public static readonly Color TeinteBord = Hex("#C9D6F2");
        public static readonly Color PremiumClair = Hex("#EBDDF3");
        public static readonly Color PisteEteinte = Hex("#D5D8E4");
        /// <summary>
        /// This is a keycap border at 60% alpha. Keycap fill and text use Encre and Blanc.
        /// </summary>
        public static readonly Color KeycapBord = Hex("#58618D", 0.6f);

        // Sépare un onglet sélectionné du suivant, à Encre du PC opacité 22%.
        public static readonly Color SeparateurOnglet = Hex("#14225F", 0.22f);

        // Surface du combat hors-ligne.
        public static readonly Color BoisJouer = Hex("#5B3A2E");

        // ----- médailles -----
        public static readonly Color Argent = Hex("#C9CFDC");
        /// <summary>
        /// This is the silver medal fill and its border. Gold uses the Primaire pair.
        /// </summary>
        public static readonly Color ArgentBord = Hex("#8E97AD");

        // ----- rangs du classement, palier par palier (ligne 588) -----
        // Menthe, Corail et Lavande existent aussi pour d'autres identités du
        // produit. Le classement les reprend ici sans rien en changer.
        public static readonly Color RangS = Primaire;
        /// <summary>
        /// Rank A and rank B have their own hues. Rank S reuses Primaire.
        /// </summary>
        public static readonly Color RangA = Hex("#4F6BD8");
        public static readonly Color RangB = Hex("#3FB0A6");

        // ----- pilule du Temps de préparation -----
        // Même carton que la grande enveloppe avec un dégradé vertical et deux
        // lueurs. Ces quatre couleurs ne créent pas une nouvelle famille : le
        // haut reprend Pilule / Crème du PC, le bas reprend Pilule Dorée, le
        // contour adapte Contour doré, et les lueurs / Pilule Menthe reprennent
        // les motifs du Panneau Équipe. Seul Pilule Haut est un nouveau ton intermédiaire,
        // pour que les valeurs narratives de la maquette (blanc, crème, #EAEEF6,
        // #D1D8E8) soient respectées sans origine de teinte ambiguë.
        public static readonly Color RefletPilule = Hex("#FFEE97", 0.9f);
        /// <summary>
        /// RefletPilule and RefletBasPilule are both at 90% alpha. They are the two glows on the
        /// preparation pill.
        /// </summary>
        public static readonly Color RefletBasPilule = Hex("#FFDE73", 0.9f);
        /// <summary>
        /// This is the lower border tone of the preparation pill gradient.
        /// </summary>
        public static readonly Color TeinteBordBas = Hex("#BFC9DC");
        /// <summary>
        /// PiluleHaut is the intermediate tone at the top of the pill gradient.
        /// </summary>
        public static readonly Color PiluleHaut = Hex("#EAEEF6");

        // Pastille distinguée du Temps de préparation.
        public static readonly Vector2 ParticuleConfetti = new Vector2(10, 18);

        // ----- dimensions communes -----
        public static readonly Vector2 Toggle = new Vector2(124, 62);
        /// <summary>
        /// The item card and the creature card are the same two numbers transposed: portrait for
        /// items, landscape for creatures.
        /// </summary>
        public static readonly Vector2 CarteObjet = new Vector2(190, 205);
        public static readonly Vector2 CarteCreature = new Vector2(205, 190);
        /// <summary>
        /// This tier card keeps the 205 height of the item card at 125 wide.
        /// </summary>
        public static readonly Vector2 CartePalier = new Vector2(125, 205);
        
        // Plaques de verre sur Teinte.
        public static readonly Color VerrePanneauTeinte = Hex("#F0F4FC");
        /// <summary>
        /// This reuses the RGB of VerrePanneauTeinte at 68% alpha. It only changes when that colour
        /// changes, and it must stay declared after it.
        /// </summary>
        public static readonly Color SurfaceVerre = new Color(VerrePanneauTeinte.r, VerrePanneauTeinte.g, VerrePanneauTeinte.b, 0.68f);
        // Noms des profils de qualité traités comme Qualité Basse.
        public static readonly string[] NomsDeQualiteBasse =
        {
            "Low", "Fastest", "Very Low", "VeryLow", "Lowest", "Basse"
        };
        
        // Modales dépolies.
        public static readonly Color VerreModaleTeinte = Hex("#EDF1FA");
        /// <summary>
        /// This is the same derivation as SurfaceVerre, but from VerreModaleTeinte. The light and
        /// dense variants differ only in alpha, 0.68 against 0.88.
        /// </summary>
        public static readonly Color SurfaceModale = new Color(VerreModaleTeinte.r, VerreModaleTeinte.g, VerreModaleTeinte.b, 0.68f);
        /// <summary>
        /// This is the dense modal glass: the same RGB as SurfaceModale, at 88% alpha.
        /// </summary>
        public static readonly Color SurfaceModaleDense = new Color(VerreModaleTeinte.r, VerreModaleTeinte.g, VerreModaleTeinte.b, 0.88f);

        // ----- panneau des Réglages -----
        public static readonly float PanneauReglagesRetraitH = 40;
        public static readonly Vector2 PanneauReglages = new Vector2(1374, 592);
        /// <summary>
        /// The row spans the panel less both side insets: 1374 - 2 * 40 = 1294.
        /// </summary>
        public static readonly float LigneReglageLargeur = PanneauReglages.x - PanneauReglagesRetraitH * 2;
        public static readonly Vector2 EtatVideReglages = new Vector2(720, 240);

        // ----- hub -----
        // Carte de profil et zone de vitrine partagées par les sept onglets du
        // Menu Principal.
        public static readonly Vector2 CarteProfil = new Vector2(496, 120);
        /// <summary>
        /// This is the profile card's bottom edge, with its centre at y = 98: 98 + 120 / 2 = 158.
        /// DisqueTitreSousCarte and TitreBoutiqueHaut both build on it.
        /// </summary>
        public static readonly float BasDeLaCarteProfil = 98 + CarteProfil.y * 0.5f;

        // Carte des saisons du Menu Sélection.
        public static readonly Vector2 ResumeDeSaison = new Vector2(528, 88);
        /// <summary>
        /// This is the HUD strip of the hub.
        /// </summary>
        public static readonly Vector2 Hud = new Vector2(744, 66);
        /// <summary>
        /// NavBasse's height is halved in NavBasseHaut. Changing it moves every hub bottom edge.
        /// </summary>
        public static readonly Vector2 NavBasse = new Vector2(834, 86);
        // La pilule inférieure garde la marge latérale, soit 548px à gauche et
        // à droite, avec la même hauteur qu'au Menu Sélection. Sa marge
        // inférieure passe à 82px pour donner aux cibles plus qu'un bord trop
        // taquin ; le contenu voisin conserve son léger retrait de 8px.
        public static readonly float NavBasseY = 82f;
        /// <summary>
        /// This is the top edge of the bottom navigation pill, in top-down pixels of the 1080
        /// reference: 1080 - 82 - 86 / 2 = 955. It has to stay below NavBasse and NavBasseY, or it
        /// reads them as zero.
        /// </summary>
        public static readonly float NavBasseHaut = 1080 - NavBasseY - NavBasse.y * 0.5f;
        /// <summary>
        /// This sits 8px above the navigation pill: 955 - 8 = 947. Collection, pagination and other
        /// hub content measure down to this line.
        /// </summary>
        public static readonly float BasDuContenuDuHub = NavBasseHaut - 8;

        /// <summary>
        /// This is the portrait inside the 496 x 120 profile card.
        /// </summary>
        public static readonly Vector2 PortraitCarteProfil = new Vector2(88, 92);
        public static readonly Vector2 SeparateurHud = new Vector2(2, 32);

        // Plaques d'identité de l'accueil 3D.
        public static readonly Vector2 PlaqueNom = new Vector2(190, 44);
        /// <summary>
        /// PlaqueVedette and SiegeEscouade share a 280 width.
        /// </summary>
        public static readonly Vector2 PlaqueVedette = new Vector2(280, 60);
        public static readonly Vector2 SiegeEscouade = new Vector2(280, 260);
        /// <summary>
        /// The featured plinth is the largest 3D box of the home screen.
        /// </summary>
        public static readonly Vector2 SocleVedette = new Vector2(400, 440);
        public static readonly Vector2 ChatPanneau = new Vector2(380, 344);

        // Lecture cohérente de l'accueil au Menu Principal : la mascotte
        // occupe le coin du haut, puis les trois piédestaux passent au centre.
        // Chaque monture garde son orthographe propre, y compris entre les
        // modes de partie et les modes spéciaux.
        public static readonly Vector2 MascotteCoinCentre = new Vector2(150, 248);
        /// <summary>
        /// The home screen uses its own mascot corner, separate from the Main Menu value above it.
        /// </summary>
        public static readonly Vector2 MascotteCoinCentreAccueil = new Vector2(260, 210);
        /// <summary>
        /// These two are small offsets from centre, not sizes.
        /// </summary>
        public static readonly Vector2 SocleVedetteCentre = new Vector2(-30, 32);
        public static readonly Vector2 EscouadeCentre = new Vector2(-20f, -8f);
        public static readonly Vector2 SceneSiegeAccueil = new Vector2(200, 248);

        // La vitrine centrale débute au-delà de l'identité en haut à gauche
        // (40 + 240 + 8) et reste à égale distance des Jouer en bas à droite.
        public static readonly Vector2 JouerCentre = new Vector2(-302, 262);
        // Largeur réellement libre autour de l'axe central : le côté le plus
        // contraint est celui des Jouer. On retire les 8px d'espacement, on
        // double cette demi-largeur, puis on coupe à un multiple de 8.
        public static readonly float CarteModeLargeur = Mathf.Min(488,
            Mathf.Floor(2f * (1920f + JouerCentre.x - (1920f + NavBasse.x) * 0.5f - 8) / 8) * 8);
        /// <summary>
        /// These are offsets from centre for the chat panel.
        /// </summary>
        public static readonly Vector2 ChatPanneauCentre = new Vector2(254, -482);
        // Les mesures de l'onglet Salon restent la référence unique du dialogue.
        public static readonly Vector2 ChatPanneauAccueil = new Vector2(392, 352);
        /// <summary>
        /// This is the home screen chat offset, 4px higher than ChatPanneauCentre.
        /// </summary>
        public static readonly Vector2 ChatPanneauAccueilCentre = new Vector2(248, -486);
        // Le disque de titre démarre sous la carte de profil et plus près
        // d'elle. Le disque garde une marge intérieure uniforme de 8px.
        public static readonly float DisqueTitreSousCarte =
            180f - BasDeLaCarteProfil - 16;

        // ----- Collection -----
        public static readonly Vector2 Filtres = new Vector2(624, 60);
        // Les vitrines de la Collection ne passent pas par VitrineCarte :
        // chaque onglet large juge ses hauteurs d'après son nombre de lignes.
        public static readonly Vector2 VitrineCarte = new Vector2(544, 752);
        /// <summary>
        /// These are sizes within the card showcase, which is 544 x 752.
        /// </summary>
        public static readonly Vector2 DoodleManuscrit = new Vector2(160, 64);
        public static readonly Vector2 VitrineScene = new Vector2(440, 340);
        public static readonly Vector2 VitrinePlaque = new Vector2(240, 56);
        /// <summary>
        /// The cell height feeds FenetreCreatures: three rows, with a 16px gap between cells.
        /// </summary>
        public static readonly Vector2 CelluleCreature = new Vector2(248, 228);
        // Les Créatures réduisent d'elles-mêmes leur grille et leur vitrine.
        // Non étirée, la grille de 3 rangées est la hauteur utile : compte tenu
        // du pied de 190px et du sommet de 100px. On en retire la demi-case du
        // bas, qui resterait coupée par le bord, puis on reprend la case entière
        // au-dessus. Le sommet est ce même bord moins ce pied, qui ferait
        // chevaucher un pied plus long encore. Les Objets gardent leur grille
        // de trois rangées non coupée.
        public static readonly Vector2 FenetreCreatures = new Vector2(1096,
            Mathf.Min(100 + 3 * (CelluleCreature.y + 16) - 16,
                1080 - NavBasseY - NavBasse.y * 0.5f - 16 - 190));
        // Collection du joueur : une seule zone d'affichage, plus de panneau
        // parallèle de filtres ni de onglets qui expliquent le même contenu.
        public static readonly Vector2 VitrineCollectionCentre = new Vector2(330, 490);
        /// <summary>
        /// This is the single showcase of the player collection, with its centre on the line above.
        /// </summary>
        public static readonly Vector2 VitrineCollection = new Vector2(560, 624);
        public static readonly Vector2 EquipementCentre = new Vector2(340, 236);
        public static readonly Vector2 EquipementCarte = new Vector2(576, 184);
        /// <summary>
        /// The height follows the hub bottom: BasDuContenuDuHub (947) - 150 = 797. Moving the
        /// bottom navigation therefore resizes this panel as well.
        /// </summary>
        public static readonly Vector2 PanneauCollection = new Vector2(1210, BasDuContenuDuHub - 150);
        public static readonly Vector2 OngletsCollection = new Vector2(920, 66);
        /// <summary>
        /// The item cell and gap feed FenetreCollection: five columns of 222 with four gaps of 13
        /// make 1162.
        /// </summary>
        public static readonly Vector2 CelluleObjet = new Vector2(222, 238);
        /// <summary>
        /// The x gap goes between columns and the y gap between rows. Each is counted once fewer
        /// than its cells.
        /// </summary>
        public static readonly Vector2 GrilleEcartObjets = new Vector2(13, 18);

        // Largeur choisie à case et écart fixes : cinq colonnes et deux
        // rangées, plus 28px pour les pastilles et l'affichage.
        public static readonly Vector2 FenetreCollection = new Vector2(
            5 * CelluleObjet.x + 4 * GrilleEcartObjets.x,
            28 + 2 * (CelluleObjet.y + GrilleEcartObjets.y) - GrilleEcartObjets.y);

        /// <summary>
        /// FenetreCollection works out to 5 * 222 + 4 * 13 = 1162 wide and 28 + 2 * (238 + 18) - 18
        /// = 522 high. PanneauCollection.y is 947 - 150 = 797. The pagination therefore centres at
        /// (200 + 522 + 797) / 2 = 759.5. Changing the cell size, the gap or the hub bottom moves
        /// it.
        /// </summary>
        public static readonly float PaginationCollectionY =
            (200f + FenetreCollection.y + PanneauCollection.y) * 0.5f;

        // ----- Progression -----
        // Chaque case est juste assez large pour ses contenus les plus longs.
        public static readonly Vector2 CasePagination = new Vector2(48, 44);
        /// <summary>
        /// The season cartouche height also sets CourantY: 40 + 184 + 16 = 240.
        /// </summary>
        public static readonly Vector2 CartoucheSaison = new Vector2(824, 184);
        // Distance entre deux centres de palier.
        public static readonly float CourantY = 40 + CartoucheSaison.y + 16;
        /// <summary>
        /// The label width feeds FenetrePaliersGauche. Widening it shifts the whole tier window
        /// right.
        /// </summary>
        public static readonly Vector2 EtiquettePiste = new Vector2(150, 250);
        // La piste Premium garde la teinte violette dans l'enveloppe narrée :
        // posée dans le logo, elle descendrait sous les 4,5:1 que la teinte
        // foncée fait valoir. La Fausse piste reçoit la même enveloppe mais
        // garde sa teinte or, qui passe là et fait son gain crédible.
        public static readonly Vector2 EtiquettePistePremium = new Vector2(150, 248);
        /// <summary>
        /// The tier window starts to the right of the track label: 40 + 150 + 8 = 198.
        /// FenetrePaliers then takes whole 150px columns from here up to 1404.5: floor(1206.5 /
        /// 150) = 8 columns, so 1200px.
        /// </summary>
        public static readonly float FenetrePaliersGauche = 40 + EtiquettePiste.x + 8;
        // Multiples de cinq paliers avant le troncage à huit paliers entiers.
        // La piste Premium démarre au cinquième palier, elle tient pour la
        // durée complète de la saison.
        // Une grille de cinq ressemblait à deux blocs de quatre trop serrés ;
        // quatre colonnes donnent huit paliers simples par ligne. La saison de
        // soixante-quinze paliers tient en sept rangées exactes, sans demi-ligne ;
        // les adaptations à vingt paliers ou plus gardent l'axiome en huit, pour
        // ne pas changer de mode de lecture selon la durée de l'événement.
        public static readonly Vector2 FenetrePaliers = new Vector2(
            Mathf.Floor((1404.5f - FenetrePaliersGauche) / 150) * 150, 594);

        /// <summary>
        /// The centre x is 198 + 1200 / 2 = 798, at a fixed y of 599. It must come after
        /// FenetrePaliers, which it reads.
        /// </summary>
        public static readonly Vector2 FenetrePaliersCentre = new Vector2(
            FenetrePaliersGauche + FenetrePaliers.x * 0.5f, 599);

        /// <summary>
        /// Half this width feeds DetailX.
        /// </summary>
        public static readonly Vector2 Pagination = new Vector2(390, 45);
        // La pagination vit dans le bas dégagé du Menu Sélection, sans la deuxième
        // pilule sous la vitrine. On garde le centre précédent, plafonné au-dessus
        // de la ligne de No et sans descendre sous la pilule inférieure.
        public static readonly float PaginationY = Mathf.Min(
            (FenetrePaliersCentre.y + FenetrePaliers.y * 0.5f + NavBasseHaut) * 0.5f,
            BasDuContenuDuHub - Pagination.y * 0.5f);
        // Le détail commence au bord droit de la pagination, contenu dans la
        // moitié la plus étroite de la vitrine. Son bord droit s'aligne sur la
        // fin de la piste Clair, bord droit du rectangle sombre des paliers.
        // Les deux moitiés sont séparées de 12px. La fin du récit reste une
        // exigence publiée : la moitié du détail la consomme.
        public static readonly float DetailX = 820 + Pagination.x * 0.5f + 12;
        /// <summary>
        /// DetailX is 820 + 390 / 2 + 12 = 1027, so the detail is 1400.5 - 1027 = 373.5 wide.
        /// Widening Pagination narrows the detail one pixel for each two pixels of pagination.
        /// </summary>
        public static readonly float DetailLargeur = 1400.5f - DetailX;

        // L'onglet distinct garde la moitié droite, comme Détail.
        // D'une colonne de chaque piste ; ajusté à l'état de la saison.
        public static readonly Vector2 PanneauPremium = new Vector2(475, 721);
        // La zone du bas scelle l'offre sur le langage de l'action
        // principale : un seul palier sombre à la mesure du Panneau de
        // Préparation, hauteur 67px. Les deux contenus du seul état ouvert
        // ici, la saison active, partagent ce palier.
        // Le bloc d'action reste ancré 12px au-dessus du bord bas du panneau.
        public static readonly float PremiumObtenirY = PanneauPremium.y - 12 - 45;
        /// <summary>
        /// This deliberately shares the y of the obtain block: 721 - 12 - 45 = 664. The active
        /// state and the purchase state therefore sit on the same line.
        /// </summary>
        public static readonly float PremiumActifY = PremiumObtenirY;
        /// <summary>
        /// This is a square premium showcase.
        /// </summary>
        public static readonly Vector2 VitrinePremium = new Vector2(352, 352);
        public static readonly Vector2 AbsenceSaison = new Vector2(500, 180);
        /// <summary>
        /// This is the same 594 height as FenetrePaliers, so a column fills the window's height.
        /// </summary>
        public static readonly Vector2 ColonnePalier = new Vector2(144, 594);
        // Le palier de piste gratuite tient dans la poigne, jamais au-delà.
        public static readonly Vector2 CartePalierClaire = new Vector2(136, 248);
        /// <summary>
        /// This is the current tier card, 8px larger on each side than CartePalierClaire.
        /// </summary>
        public static readonly Vector2 CartePalierCourante = new Vector2(144, 256);
        // Une case par chip, assez large pour le plus long : 100 Energies.
        // Bords utiles des cases de chips.
        public static readonly Vector2 ChipNumero = new Vector2(151, 48);

        // Le titre inspire l'univers, il ne parle pas de monnaie.
        // Il occupe toute la hauteur utile de la boutique.
        // Le titre partage l'axe très haut de FenetreBoutique.
        public static readonly float TitreBoutiqueHaut = BasDeLaCarteProfil +
            (180f - BasDeLaCarteProfil - DisqueTitreSousCarte) * 0.5f;

        // Le Menu Boutique reprend une aire voisine du Menu Collection, sans la
        // copier trois lignes exactes : Centre, Aide et Essayage gardent des
        // hauteurs plus libres.
        // Bords utiles de la vitrine interne.
        public static readonly Vector2 VitrineBoutique = new Vector2(1416, 764);
        /// <summary>
        /// This is the grid gap inside the shop showcase.
        /// </summary>
        public static readonly Vector2 GrilleEcartBoutique = new Vector2(16, 24);
        /// <summary>
        /// This has the same 764 height as VitrineBoutique, so the try-on panel aligns with the
        /// showcase.
        /// </summary>
        public static readonly Vector2 Essayage = new Vector2(388, 764);
        public static readonly Vector2 SceneEssayage = new Vector2(300, 280);
        /// <summary>
        /// This is the item sheet modal, with its info card and 3D zone set side by side inside it.
        /// </summary>
        public static readonly Vector2 ModaleFiche = new Vector2(1466, 748);
        public static readonly Vector2 FicheCarteInfo = new Vector2(723, 688);
        public static readonly Vector2 FicheZone3D = new Vector2(656, 688);
        public static readonly Vector2 SceneFiche = new Vector2(620, 400);
        public static readonly Vector2 VisuelFiche = new Vector2(490, 500);
        public static readonly Vector2 FicheEclatCreature = new Vector2(190, 120);
        public static readonly Vector2 FactureMiniature = new Vector2(232, 232);
        /// <summary>
        /// This is the celebration panel. Its scene and visual fit inside it.
        /// </summary>
        public static readonly Vector2 PanneauCelebration = new Vector2(1118, 912);
        public static readonly Vector2 SceneCelebration = new Vector2(700, 380);
        public static readonly Vector2 VisuelCelebration = new Vector2(480, 480);
        /// <summary>
        /// This is the top-up title plate. RechargePlaquePied is its footer.
        /// </summary>
        public static readonly Vector2 RechargePlaqueTitre = new Vector2(1040, 100);
        // Le stepper du temps dur le résumé de jetons derrière lui.
        public static readonly Vector2 VitrineRecharge = new Vector2(1600, 552);
        /// <summary>
        /// This is the ground shadow under a pile.
        /// </summary>
        public static readonly Vector2 OmbreSolTas = new Vector2(240, 56);
        // Turquoise retiré : ces deux-là ne sont utilisés ici que debout.
        // Le résumé porte une couleur de son drapeau, comme toute la
        // maquette de blanc, pas la Teinte qui ferait valoir son bord de dix
        // pour cent avec le même contour que l'enveloppe.
        public static readonly Color CarteRechargeHaut = Hex("#FFFFFF", 0.75f);
        /// <summary>
        /// The card goes from 75% white at the top to 61% at the bottom.
        /// </summary>
        public static readonly Color CarteRechargeBas = Hex("#FFFFFF", 0.61f);
        // Les jetons n'ont pas de couleur monnaie : la carte est le repère.
        public static readonly Vector2 RechargePlaquePied = new Vector2(1264, 104);
        // Voile des états immersifs, à Encre du PC réduite à 45 %.
        public static readonly Color Voile = Hex("#14225F", 0.45f);

        // Fond crème net pour les panneaux du flux réseau et de matchmaking.
        public static readonly Color VoileClairTeinte = Hex("#FBF8F0");

        // ----- modales -----
        public static readonly Color DangerBord = Hex("#C4303C");

        // Galeries immersives du handoff : Modale pleine est ancrée sur
        // Modale/Galerie, pas au centre de l'écran. L'aperçu occupe 300px
        // de haut. Centre ne reporte pas la largeur de l'en-tête : les cartes
        // elles-mêmes sont butées à 483px ; le visuel d'un émoji est à 530px,
        // tandis que les scènes 3D gardent leur limite haute de 660px.
        public static readonly Vector2 ModalePleine = new Vector2(1840, 1016);
        /// <summary>
        /// These are sizes inside the full modal of 1840 x 1016.
        /// </summary>
        public static readonly Vector2 VitrineJeton = new Vector2(300, 320);
        public static readonly Vector2 VueGalerieCarte = new Vector2(760, 640);
        public static readonly Vector2 VueGalerieScene = new Vector2(660, 520);
        public static readonly Vector2 VueGalerieInfo = new Vector2(641, 648);

        // Code et clavier.
        public static readonly Vector2 CaseCode = new Vector2(138, 132);
        /// <summary>
        /// The modal code box is a smaller variant of CaseCode.
        /// </summary>
        public static readonly Vector2 CaseCodeModale = new Vector2(110, 108);
        // Le bouton d'action courant du haut.
        public static readonly Vector2 CtaCode = new Vector2(500, 90);
        /// <summary>
        /// The key size feeds ToucheSpecialeLargeur.
        /// </summary>
        public static readonly Vector2 Touche = new Vector2(80, 72);
        /// <summary>
        /// This is two keys plus one 8px gap: 2 * 80 + 8 = 168. It lines up with two ordinary keys
        /// in the row below.
        /// </summary>
        public static readonly float ToucheSpecialeLargeur = Touche.x * 2 + 8;
        public static readonly Vector2 SceneTitre = new Vector2(400, 520);
        public static readonly Vector2 JaugeChargement = new Vector2(400, 12);
        // L'onboarding conserve l'action large de l'état commun (clic 2) et
        // un mot hurlé ; la vedette plus haute que large est latérale.
        public static readonly Vector2 OnboardingCta = new Vector2(656, 120);
        /// <summary>
        /// This is the silhouette tint of onboarding.
        /// </summary>
        public static readonly Color OnboardingSilhouette = Hex("#BFC9EA");
        public static readonly Vector2 PlaqueOnboarding = new Vector2(1144, 144);
        public static readonly Vector2 OnboardingVedette = new Vector2(208, 192);

        /// <summary>
        /// These two form a top-to-bottom gradient for showcase cards, at 94% and 95% alpha.
        /// </summary>
        public static readonly Color CarteVitrineHaut = Hex("#FBFAFF", 0.94f);
        public static readonly Color CarteVitrineBas = Hex("#F3F2F8", 0.95f);
        /// <summary>
        /// This is a nearly opaque white border at 96% alpha.
        /// </summary>
        public static readonly Color LisereBlanc = Hex("#FFFFFF", 0.96f);
        /// <summary>
        /// EncartFond and EncartBord are the fill and border pair of an inset.
        /// </summary>
        public static readonly Color EncartFond = Hex("#F7F8FE", 0.95f);
        public static readonly Color EncartBord = Hex("#DCE1F8");
        public static readonly Color CadreVitrineFond = Hex("#EDEFFA", 0.82f);
        /// <summary>
        /// This is the outer rim of the main call to action.
        /// </summary>
        public static readonly Color CtaLisereExterne = Hex("#F9D4A6");
        // L'ombre doit suivre la vue de trois quarts : elle est épaisse au
        // côté que la lumière ne frappe pas, là où elle basculerait sur la
        // main en ne gardant qu'un ton peu dense. Marge floue du Panneau :
        // huit recettes du mockup, bord dix pour cent.
        public static readonly Color OmbreDoree = Hex("#A8641E", 0.38f);

        // Les mêmes hauteurs servent aux deux états, seuls les rangs varient :
        // courante 205px, claires 125px, et étranglée comme l'isolée sobre.
        // Un seul mode est sélectionné à la fois. Le mockup ne remet donc à
        // 15px que la largeur restante du panneau Créature quand il porte deux
        // modes. Une seule colonne revient à la carte isolée sobre. Le clip
        // irait jusqu'à 15px de large, mais la sélection, lue en couleur, et
        // la modale lui laissent pour état minimal 25px, taille du clavier.
        public static readonly Vector2 PlotPalier = new Vector2(473, 67);
        /// <summary>
        /// These are the chip sizes: inline, column and compact column.
        /// </summary>
        public static readonly Vector2 ChipJeton = new Vector2(168, 56);
        public static readonly Vector2 ChipJetonColonne = new Vector2(160, 120);
        /// <summary>
        /// This is the compact version of ChipJetonColonne, 136 x 85 against 160 x 120.
        /// </summary>
        public static readonly Vector2 ChipJetonColonneCompact = new Vector2(136, 85);
        public static readonly Vector2 SceneCreation = new Vector2(560, 400);

        // ----- mesures du panneau de forge -----
        public static readonly Vector2 PlaquePalierCreation = new Vector2(200, 56);

        // ----- mesures du Menu Forge -----
        public static readonly Vector2 Paliers = new Vector2(480, 56);
        /// <summary>
        /// These are the forge menu boxes. CartoucheForge is the tallest.
        /// </summary>
        public static readonly Vector2 PanneauForge = new Vector2(944, 310);
        public static readonly Vector2 PlotJaugeForge = new Vector2(394, 96);
        public static readonly Vector2 CartoucheForge = new Vector2(900, 832);
        public static readonly Vector2 SceneForgeEcran = new Vector2(480, 370);

        // 16px entre la note au-dessous du haut et le bouton : moitié de
        // l'écart 32px entre le bouton et le bas, pour que la pile soit
        // centrée dans l'emplacement disponible. Le Menu Sélection rétablit
        // le même composant, donc le même empilement, au-dessus de ce bas.
        public static readonly float ForgeBoutonY = 760;
        /// <summary>
        /// The note sits below the button: 760 + 48 + 12 + 12 = 832. Moving ForgeBoutonY moves the
        /// note by the same amount.
        /// </summary>
        public static readonly float ForgeNoteY = ForgeBoutonY + 48 + 12 + 12;
        public static readonly Vector2 SceneForge = new Vector2(480, 400);
        /// <summary>
        /// This is the forge progress gauge, 16px thick.
        /// </summary>
        public static readonly Vector2 JaugeForge = new Vector2(600, 16);

        // ----- mesures de la révélation -----
        public static readonly Vector2 SceneRevelation = new Vector2(520, 340);
        /// <summary>
        /// This is the reveal plate under SceneRevelation.
        /// </summary>
        public static readonly Vector2 PlaqueRevelation = new Vector2(620, 88);

        // ----- mesures de la Galerie de forge -----
        public static readonly Vector2 OngletsGalerie = new Vector2(420, 64);
        /// <summary>
        /// These are the gallery controls and panel.
        /// </summary>
        public static readonly Vector2 RechercheGalerie = new Vector2(468, 77);
        public static readonly Vector2 PanneauGalerie = new Vector2(1256, 566);
        public static readonly Vector2 CarteSelectionGalerie = new Vector2(433, 593);
        public static readonly Vector2 EtatVideGalerie = new Vector2(640, 400);

        // ----- mesures du Détail de forge -----
        public static readonly Vector2 CarteEnTeteDetail = new Vector2(916, 106);
        /// <summary>
        /// The detail scene fits inside the detail card, 680 x 620 within 760 x 700.
        /// </summary>
        public static readonly Vector2 DetailCarte = new Vector2(760, 700);
        public static readonly Vector2 DetailScene = new Vector2(680, 620);
        public static readonly Vector2 DetailPlaque = new Vector2(325, 85);

        // ----- mesures des Défis quotidiens -----
        public static readonly Vector2 OngletsDefis = new Vector2(760, 92);

        // Défis groupés en quatre lignes exactes entre le scellé transparent
        // du haut et le panneau d'essayage.
        public static readonly float PanneauDefisBas = 908;
        /// <summary>
        /// The usable height is 908 - 419 - 48 - 48 = 393. That is split into four rows: 393 / 4 =
        /// 98.25. The result is then snapped down to a multiple of 4: 98.25 / 4 = 24.56, floored to
        /// 24, times 4 gives 96. Four rows of 96 take 384, so the rows never overrun
        /// PanneauDefisBas. Raising 419 or either 48 shrinks every row at once.
        /// </summary>
        public static readonly Vector2 LigneDefi = new Vector2(1392, Mathf.Floor((PanneauDefisBas - 419 - 48 - 48) / 4 / 4) * 4);
        /// <summary>
        /// ChipXP is read by BoutonSucces further down.
        /// </summary>
        public static readonly Vector2 ChipXP = new Vector2(180, 56);
        public static readonly Vector2 BoutonDefi = new Vector2(210, 56);
        public static readonly Vector2 SceneDefis = new Vector2(300, 420);
        /// <summary>
        /// This is the offset of the challenges scene.
        /// </summary>
        public static readonly Vector2 SceneDefisCentre = new Vector2(200, 392);

        // ----- mesures du Succès -----
        public static readonly Vector2 GrilleSuccesEcart = new Vector2(24, 24);

        // Quatre colonnes exactes entre les deux rails, largeur coupée à un
        // multiple de 4.
        public static readonly float TuileSuccesLargeur = Mathf.Floor((1546 - 3 * GrilleSuccesEcart.x) / 4 / 4) * 4;
        /// <summary>
        /// With TuileSuccesLargeur at 368, since (1546 - 3 * 24) / 4 = 368.5, then / 4 and floored
        /// gives 92, times 4 is 368, the button width is 368 - 32 - 180 - 12 = 144. It reads
        /// ChipXP, so ChipXP must stay declared above this line: static readonly initializers run
        /// in textual order, and a field that sits lower still reads as zero here.
        /// </summary>
        public static readonly Vector2 BoutonSucces = new Vector2(TuileSuccesLargeur - 32 - ChipXP.x - 12, 56);
        /// <summary>
        /// The five achievement categories take the pale accents from UI2Clair.Accents. Each
        /// category keeps a distinct pale tone.
        /// </summary>
        public static readonly Color CategorieCombat = UI2Clair.Accents.CorailPale;
        public static readonly Color CategorieDefense = UI2Clair.Accents.CyanPale;
        public static readonly Color CategorieMaitrise = UI2Clair.Accents.LavandePale;
        public static readonly Color CategorieJardin = UI2Clair.Accents.MenthePale;
        public static readonly Color CategorieCollection = UI2Clair.Accents.OrangePale;

        // Mesures des pages lues du Journal.
        public static readonly Vector2 PageContenu = new Vector2(376, 320);
        // Un reste de titre tronqué ou un dernier paragraphe grimpent jusqu'au diagramme.
        // 104px donne deux rangées exactes au texte 28px sans l'occulter.
        public static readonly Vector2 PageTexte = new Vector2(360, 104);
        /// <summary>
        /// This is a key plate.
        /// </summary>
        public static readonly Vector2 PlaqueTouche = new Vector2(300, 70);
        public static readonly Vector2 PanneauReplays = new Vector2(1632, 722);
        public static readonly Vector2 EtatVideProgression = new Vector2(640, 400);
        /// <summary>
        /// Succes is the base for SuccesPale and RangEmeraude. SuccesTexte is its darker text
        /// shade.
        /// </summary>
        public static readonly Color Succes = Hex("#1FA366");
        /// <summary>
        /// This is derived from Succes, so it must stay below it.
        /// </summary>
        public static readonly Color SuccesPale = Pale(Succes);

        // ----- mesures du lien d'Envoi -----
        public static readonly Vector2 PanneauSocial = new Vector2(704, 844);
        // Un peu plus haut que les cibles compactes, dans les 48px PC utiles.
        // Le champ de nom est le seul panneau non modal de l'accueil en ligne ;
        // l'indication et le bouton doivent donc y tenir avant le clavier.
        public static readonly Vector2 RailSocialEntree = new Vector2(96, 88);
        /// <summary>
        /// These are the sizes of the social column.
        /// </summary>
        public static readonly Vector2 EtatVideColonne = new Vector2(512, 320);
        public static readonly Vector2 LigneAmi = new Vector2(536, 96);
        public static readonly Vector2 Toast = new Vector2(420, 128);
        public static readonly Vector2 OngletsCourrier = new Vector2(1328, 80);
        /// <summary>
        /// The mail window height feeds CourrierSqueletteHaut.
        /// </summary>
        public static readonly Vector2 FenetreCourrier = new Vector2(1328, 544);
        /// <summary>
        /// 544 - 16 - 240 = 288. The empty state below reads this value: its height is 288 - 48 +
        /// 104 = 344.
        /// </summary>
        public static readonly float CourrierSqueletteHaut = FenetreCourrier.y - 16 - 240;
        public static readonly Vector2 CourrierEtatVide =
            new Vector2(EtatVideProgression.x, CourrierSqueletteHaut - 48 + 104);

        // Le Profil conserve 100px de marge latérale sur la vitrine Collection.
        public static readonly Vector2 VitrineProfil = new Vector2(604, 736);
        /// <summary>
        /// This is the profile scene inside VitrineProfil.
        /// </summary>
        public static readonly Vector2 SceneProfil = new Vector2(496, 400);

        // Composition fixe du profil non ouvert : une carte carrée de stats,
        // 36px de part et d'autre du centre. Centrer vitrine et carte donne,
        // sur le Menu Profil seul, les 48px du handoff : trois retraits de
        // 24px. Les deux surfaces partagent l'axe, la carte vit dans la
        // vitrine. L'écart entre titre et carte garde les 24px mesurés : la
        // mise en page commune du panneau la règle entre les bords, mais elle
        // saute à son écart d'un ancrage central quand les bords ne tombent
        // pas sur une ligne de la grille.
        public static readonly Vector2 CarteStats = new Vector2(552.5f, 342);

        // L'Historique récent du panneau d'inspection est plus serré que les
        // matchs complets du Replay Import : il porte quatre lignes et reste
        // anonyme dans un panneau déjà chargé.
        public static readonly Vector2 LigneHistorique = new Vector2(1053, 48);
        /// <summary>
        /// This is the inspect scene.
        /// </summary>
        public static readonly Vector2 SceneInspect = new Vector2(392, 360);

        // ----- rangs du Podium -----
        public static readonly Color RangFeuille = UI2Clair.Accents.Menthe;
        /// <summary>
        /// Podium ranks reuse accent colours: Feuille is Menthe, Corail is Corail and Jade is Cyan.
        /// Emeraude reuses Succes, Maitre Lavande and Legende Primaire.
        /// </summary>
        public static readonly Color RangCorail = UI2Clair.Accents.Corail;
        public static readonly Color RangJade = UI2Clair.Accents.Cyan;
        public static readonly Color RangEmeraude = Succes;
        public static readonly Color RangMaitre = UI2Clair.Accents.Lavande;
        /// <summary>
        /// Legende shares Primaire with RangS. The top rank of both ladders is therefore the same
        /// yellow.
        /// </summary>
        public static readonly Color RangLegende = Primaire;

        // Masque de gré et limite latérale : 816px, soit deux cercles plus
        // une marge de 48px, boîte unique après cumul de décimales.

        // Carte de conseil n'a pas de halo. Les cases vides du Podium
        // portent deux traits discrets, la présence déclarée porte un franc.
        public static readonly Vector2 NoteModes = new Vector2(816, 48);

        // Carte de mode fixe sous Classement / Mes résultats, pour que la grille de preview reste immobile entre Duos,
        // Trios et les onglets Équipes. Un seul onglet plein est conservé, parce que deux pilules de premier niveau pour l'équipe
        // se concurrenceraient : Mes résultats reste l'état sombre, Classement l'état clair du couple. Le couple d'états est la largeur du rail,
        // tronqué à 16px, moins les 24px d'icône et 12px d'intervalles. Le verrou du mode utilise déjà la même recette que Premium.
        public static readonly Vector2 CarteMode = new Vector2(404, 656);
        /// <summary>
        /// These are the ranking tabs.
        /// </summary>
        public static readonly Vector2 OngletsClassement = new Vector2(700, 66);

        // Rail Nom, Énergie et liste de cinq joueurs, à l'unisson du
        // Tableau, sans l'affichage du seuil de passage. Mon rang prend le
        // gabarit de la ligne du Tableau pour que La chaîne descende sous
        // moi sans se décaler.
        public static readonly Vector2 CarteMonRang = new Vector2(464, 565);

        // Le scellé accueille le gabarit transparent de l'offensive. L'onglet Mes résultats n'affiche pas
        // le score de bien, mais garde le panneau haut en verre.
        public static readonly Vector2 SceneRang = new Vector2(280, 280);
        // L'onglet exact partage le gabarit de l'offensive. Quand il n'y a pas de Bien, la silhouette reste
        // silencieuse ; un paradis actif reprend alors la même chaîne de montées que la piste des contributions.
        public static readonly Vector2 JaugeRang = new Vector2(416, 16);

        // Tableau des meilleurs : rail un peu moins large que la part du
        // profil, plus étroit que la rangée en deux blocs qu'il porte parfois.
        public static readonly Vector2 PanneauTop10 = new Vector2(1176, 643);
        // Première ligne sous le titre du Tableau, lignes 104px jusqu'au
        // cinquième, au plus haut du Préparation.
        // Cinquième ligne du conteneur, sous la quatrième d'offset -360.
        // La ligne prend toute la largeur du rail moins les 12px qui
        // ménagent un filet jusqu'au bord clair, comme le podium.
        public static readonly Vector2 LigneClassement = new Vector2(PanneauTop10.x - 24, 52);

        // Mesures de l'accueil du match.
        // Le titre héroïque est un composant de panneau transparent. Sa marge
        // haute de 72px dégage encore le scellé accueilli sous 92px d'entrée.
        public static readonly float ReadyTitreDescente = 104;
        /// <summary>
        /// The accept button and LancerDuos share the 569 width.
        /// </summary>
        public static readonly Vector2 ReadyAccepter = new Vector2(569, 125);
        /// <summary>
        /// Team colours are aliases of the podium ranks. Changing a rank colour also recolours its
        /// team: Corail, Jade for Sarcelle, and Feuille for Fougere.
        /// </summary>
        public static readonly Color EquipeCorail = RangCorail;
        public static readonly Color EquipeSarcelle = RangJade;
        public static readonly Color EquipeFougere = RangFeuille;
        // Siège de l'escouade de Salon individuel, fidèle au
        // Normal de salon : 228 x 362 ; le cadre ne prend pas la teinte de
        // disponibilité, seulement la place libre.
        public static readonly Vector2 SiegeDeSalon = new Vector2(228, 362);
        // Trio du Salon est lu comme un équipier du mode Trios
        // (280 x 280). Les mesures du Normal de salon restent le patron de
        // sa place libre partagée.
        public static readonly Vector2 SiegeDeSalonEquipe = new Vector2(240, 280);
        // Siège d'un duo au Classement du mode Duos : 220 x 321 (ligne 1356),
        // arène ombrée dessous dans la même largeur, lueur qui déborde.
        public static readonly Vector2 SiegeDuos = new Vector2(220, 321);

        // Siège du mode Trios (ligne 1798) : 200 x 375, nom et énergie
        // sous l'arène 200 x 191.
        public static readonly Vector2 SiegeTrios = new Vector2(200, 375);
        /// <summary>
        /// This is the Trios title card.
        /// </summary>
        public static readonly Vector2 CarteTitreTrios = new Vector2(815, 70);
        // Le seul panneau gris de la page, 480 x 216 : le récit de la
        // relation en tuiles dans des capsules claires d'ombre.
        public static readonly Vector2 PanneauDuosMesure = new Vector2(489, 216);
        // Panneau de Préparation de l'escouade Trios, à l'unisson du panneau
        // de Préparation du mode Malavisé, le mode dont l'escouade est la
        // plus voisine. Écart identique des deux côtés dans le 1656px du
        // conteneur (ligne 1273, panneau selon/1272 Duo situé, cartes
        // totales).
        public static readonly Vector2 ColonneTrios = new Vector2(311, 533);
        /// <summary>
        /// LancerDuos has the same 569 width as ReadyAccepter.
        /// </summary>
        public static readonly Vector2 LancerDuos = new Vector2(569, 114);

        // Lancement du mode Trios (ligne 1778).
        public static readonly Vector2 LancerTrios = new Vector2(552, 98);

        // Panneau Attente des modes à salon équipe (ligne 1272, Trios
        // 1657 x 536 ; section du handoff avec boutons, la seule
        // de l'onglet). Le regard s'arrête sur l'escouade : titre puis
        // sièges, sans le chat, qui porte la commande et vit à gauche,
        // au pas de l'escouade.
        // Le conteneur de 1656px hérite de l'état Non prêt, même hauteur
        // que le Panneau Premium aligné sur sa ligne de force (ligne 1656).
        public static readonly Vector2 ColonneSalon = new Vector2(320, 656);

        // Panneau Duo retaillé sur son escouade : 480 x 168
        public static readonly Vector2 PanneauDuos = new Vector2(480, 168);

        // Arène normale de l'escouade Trios du Salon (ligne 1876),
        // modèle du spectateur 288 x 162. L'arène hôte garde la vignette du
        // joueur local ; seule l'icône de cœur sur l'onglet signale l'hôte.
        public static readonly Vector2 VignetteArene = new Vector2(288, 162);

        // Bord du chat du Salon (ligne 1384). La tuile sous la frange
        // dépasse cette valeur, à égalité avec l'arène d'un écouteur dans
        // les escouades du PC.
        public static readonly Vector2 TuileChatSalon = new Vector2(92, 142);
        // La grandeur du Panneau d'aide du Chat de Salon tombe à 102px du
        // bord bas.
        public static readonly float ChatSalonBas = 102;
        // Le panneau du chat au Menu Salon garde 400px en mesure natif.
        // Sa hauteur est fixe, et l'ouverture libre est placée avant les
        // départs et l'enregistrement de ce dernier.
        public static readonly Vector2 ChatSalonMesure = new Vector2(400, 240);
        // Le panneau du chat dans l'escouade Trios garde les 400px du Duo et
        // prend la hauteur du rang à trois messages.
        // Trois messages achèvent la portion autorisée entre Attente et le bas du chat.
        public static readonly float ChatSalonTroisMessages = 216;
        // Panneau de Préparation du Rejoindre : 560 x 560 à la racine,
        // Préparation qu'un code à chiffre repousse au seuil, faute de
        // matière à courir. Les éléments mesurables restent les modèles de
        // l'hôte : carte du bas 1023 x 791 (le handoff dit 774, pour une
        // escouade Duo), signalétique d'un relais client pur 1159 x 116.
        public static readonly Vector2 SceneRejoindre = new Vector2(560, 560);
        /// <summary>
        /// This keeps the 560 height of SceneRejoindre at a narrower 380.
        /// </summary>
        public static readonly Vector2 SceneRejoindreCentre = new Vector2(380, 560);
        public static readonly Vector2 CarteRejoindre = new Vector2(1023, 791);
        /// <summary>
        /// RefusRejoindreMesure is a second measurement, at 470 x 66.
        /// </summary>
        public static readonly Vector2 RefusRejoindre = new Vector2(475, 58);
        public static readonly Vector2 ModaleSalon = new Vector2(1589, 737);
        /// <summary>
        /// TuileAreneMesure and GrilleArenesEcartMesure are a second measurement of the arena grid.
        /// </summary>
        public static readonly Vector2 TuileArene = new Vector2(216, 166);
        // Grille normale des arènes (ligne 1901) : cinq tuiles intérieures
        // rapportées à la largeur surfacique, écartées de 36px.
        public static readonly Vector2 GrilleArenesEcart = new Vector2(36, 79);
        /// <summary>
        /// This is the salon panel height together with the apply button and the notice reserve.
        /// </summary>
        public static readonly float SalonPanneauxHauteur = 607;
        public static readonly Vector2 SalonAppliquer = new Vector2(333, 81);
        public static readonly float SalonAvisReserve = 90;
        // Panneau de Préparation d'un écran d'attente immersif (480 px de
        // haut au Panneau Grand de l'Accueil), à égalité sur le panneau de
        // stepper du Salon. Les choix du salon tiennent dans la marge audible.
        public static readonly Vector2 DeblocageScene = new Vector2(520, 368);
        // L'équipement ne réserve plus l'escouade seule (560 x 280) encore
        // occupée au Menu Créature par la plaque de titre seule. Le parchemin
        // garde 112px de haut : le panneau prend dix pour cent de surface
        // crème, comptés debout. Le haut de la vitrine lui laisse 16px
        // auniformes avec la plaque, respecté par sa hauteur de cinq
        // traits (65px) sous les 416.
        public static readonly Vector2 DeblocageEquiper = new Vector2(464, 112);
        /// <summary>
        /// This is the square mascot of the unlock screen.
        /// </summary>
        public static readonly Vector2 DeblocageMascotte = new Vector2(224, 224);

        // Le décor abritant la carte du combat garde un cube de vitrine.
        // Le message est en tour : la ligne du bas tient la rangée des
        // instructions contextuelles, elle ne le partage plus.
        public static readonly Vector2 PresentationCarte = new Vector2(1650, 740);
        /// <summary>
        /// This is the countdown pill.
        /// </summary>
        public static readonly Vector2 ReboursPilule = new Vector2(296, 112);
        // ----- mesures de l'écran de la manche -----
        public static readonly Vector2 PresentationListe = new Vector2(1596, 368);
        // Même dalle que les pilules de préparation pour garder la bande ferme.
        public static readonly Vector2 BandeauPreparation = new Vector2(1512, 104);
        /// <summary>
        /// The thumbnail has the same 368 height as PresentationListe.
        /// </summary>
        public static readonly Vector2 PresentationVignette = new Vector2(256, 368);
        /// <summary>
        /// This is a chip under a thumbnail.
        /// </summary>
        public static readonly Vector2 VignetteChip = new Vector2(200, 48);
        // Le duel porte les quatre points à mi-barre (default_duel).
        // La rangée défilante 1560 x 54 aux huit joueurs d'un de huit reposant sur un panneau de 1656.
        // Panneau Réponse des modes de salon (ligne 1655, last_scaled_pc :
        // 1368 x 640 debout), la liste Bien/À revoir des deux
        // cartes avant le tableau moitié-moitié.
        public static readonly Vector2 ResumePanneau = new Vector2(1368, 640);
        /// <summary>
        /// These sit inside ResumePanneau, which is 1368 wide. A row is 1312 wide, leaving 56.
        /// </summary>
        public static readonly Vector2 ResumeEtatVide = new Vector2(720, 160);
        /// <summary>
        /// This is one summary row.
        /// </summary>
        public static readonly Vector2 ResumeRangee = new Vector2(1312, 58);

        // Dénouement Mode Malavisé : le cartouche blanc entre le jeu et
        // la plaque grise. Le cadre est un floral sombre, la couronne de
        // laurier seule en or, sur trois niveaux de ton marron.
        // La formule du bréviaire du 22 mars (ligne 688) : 1000 crème au
        // titre et en vert menthe au froid, 900 chaud, blanc gras debout.
        // Le cartouche garde l'oreille d'un bruit décrété entendu et
        // descend à 128, aplomb 40 : la densité du bréviaire efface les
        // deux lignes du verdict sous 128 et elle est ancrée au debout.
        public static readonly Vector2 VictoireCartouche = new Vector2(896, 128);
        /// <summary>
        /// This is a laurel branch beside the victory cartouche.
        /// </summary>
        public static readonly Vector2 VictoireRameau = new Vector2(72, 96);
        // Verdict au-dessous du cartouche, à l'huile 40 du bréviaire (le
        // handoff dit 36, domaine de la ligne du bas).
        public static readonly Vector2 VictoireVerdict = new Vector2(1200, 40);

        // Les piédestaux d'or, d'argent et de cuivre portent 176, 144 et
        // 112 de haut.
        public static readonly Vector2 Podium = new Vector2(1224, 576);
        /// <summary>
        /// This is the name plate on the podium.
        /// </summary>
        public static readonly Vector2 PlaqueNomPodium = new Vector2(236, 44);

        // Chaque case porte un socle distinct du blason : blanc d'Enveloppe,
        // bord de Contour, base du fond opaque avec le même rebord de 16px
        // que les huit autres plaques honorées.
        public static readonly Vector2 PlaqueScorePodium = new Vector2(172, 36);
        /// <summary>
        /// Index 0 is the tallest plinth and index 2 the lowest: 176, 144, 112. Each step is 32px.
        /// Code that reads the array by placement relies on this order.
        /// </summary>
        public static readonly float[] SoclePodiumHauteur = { 176, 144, 112 };
        /// <summary>
        /// This is the team victory cartouche, 176 high.
        /// </summary>
        public static readonly Vector2 VictoireEquipeCartouche = new Vector2(760, 176);
        // Aplombs sous les 176 du cartouche, blasons sous le verdict.
        public static readonly Vector2 VictoireEquipeVerdict = new Vector2(1200, 48);


        /// <summary>
        /// This is a score row.
        /// </summary>
        public static readonly Vector2 ScoreLigne = new Vector2(1352, 88);
        /// <summary>
        /// This is the XP reward panel. RecompensesPanneauFil keeps its 992 width.
        /// </summary>
        public static readonly Vector2 RecompensesPanneauXp = new Vector2(992, 432);

        // Le panneau de récompense accueille la main comptée, 416 x 480
        // (ligne 1945, ratio mock 0,7679 appliqué debout).
        public static readonly Vector2 RecompensesPanneauMonnaies = new Vector2(416, 480);

        // Le panneau des récompenses du Fil ressemble au panneau XP par son
        // format demi-carré. Sa hauteur part de la valeur publiée 264
        // (= 40 + 176 + 16 + 32).
        public static readonly Vector2 RecompensesPanneauFil = new Vector2(992, 264);

        // Médaille large dans sa première carte sombre du Panneau de récompense.
        // Centre de la première carte sombre du Panneau de récompense (0 px, 92 px).
        // Plus l'estampe descend, plus le haut et les bords du blason crème dépassent en léger relief.
        // Libellé de la médaille sous sa gemme.
        public static readonly Vector2 RecompensesSceneCentre = new Vector2(192, 224);
        /// <summary>
        /// This is the star offset from the scene centre.
        /// </summary>
        public static readonly Vector2 RecompensesEtoileDecalage = new Vector2(96, 88);

        // Aplomb de 320px au-dessus du milieu du panneau ; le panneau du
        // Salon a la même tenue, sans descriptif, à la hauteur du Lancer.
        public static readonly Vector2 PiluleGain = new Vector2(320, 96);

        // Rectangle crème individuel d'une dépense (1005, 250), demi-taille Résultat.
        // Deux chips de 160 x 120 occupent une pilule de 352px, laissant 16px de marge sous le panneau parent.
        public static readonly Vector2 TuileMonnaie = new Vector2(352, 110);
        // Trait sous le titre contenant XP. Le conteneur des devises reste un panneau crème et ne reçoit pas ce trait.
        public static readonly Vector2 LigneRecuClaire = new Vector2(928, 36);
        /// <summary>
        /// This is the continue button of the rewards screen.
        /// </summary>
        public static readonly Vector2 RecompensesContinuer = new Vector2(360, 144);

        // ----- jauges de l'annonce de rang et de la préparation -----
        public static readonly Vector2 RecompensesMascotteGauche = new Vector2(128, 208);

        // Forge animée à gauche du Panneau Victoire à balance fixe de deux pastilles : 176 de large,
        // ratio 0,7679 appliqué debout comme pour les Créatures de
        // profil. Son bord droit vit 80px de gris (ligne 1041), son rang
        // le centre sur la rangée de départ, 1201 + 76 = 1277.
        public static readonly Vector2 RecompensesMascotteDroite = new Vector2(176, 300);
        /// <summary>
        /// This is a row for one player of a match.
        /// </summary>
        public static readonly Vector2 LigneJoueurDePartie = new Vector2(416, 64);

        // ----- Vue P2 et Résultat -----
        public static readonly Vector2 SceneDeManchePosition = new Vector2(160, -56);

        // ----- Toasts et info-bulles -----
        public static readonly Vector2 ToastGenerique = new Vector2(560, 88);
        /// <summary>
        /// These are the loading window and the generic empty state.
        /// </summary>
        public static readonly Vector2 ChargementFenetre = new Vector2(320, 224);
        public static readonly Vector2 EtatVide = new Vector2(560, 320);

        // Aplat Encre du PC, le trait maquette d'une grande séparation modale.
        public static readonly Color SeparateurModaleTrait = Encre;

        // ----- couleurs d'état transverses -----
        // Sert aux inscriptions verrouillées, désactivées ou confirmées sur
        // les matières claires.
        public static readonly Color TeinteFoncee = Hex("#A7B5D8");
        /// <summary>
        /// Keycap fill and text are the Encre and Blanc values.
        /// </summary>
        public static readonly Color KeycapFond = Encre;
        public static readonly Color KeycapTexte = Blanc;
        // Valeurs Encre de Maintenance, Surface atténuée 60 pour cent et teinte de Teinte à 6 pour cent.
        public static readonly Color ContourFond = Hex("#FFFFFF", 0.6f);
        /// <summary>
        /// This is white at 55% alpha.
        /// </summary>
        public static readonly Color CarteInterieureFond = Hex("#FFFFFF", 0.55f);
        /// <summary>
        /// This is Teinte at 6% alpha. Only the opacity differs from Teinte, so the hue follows any
        /// change to Teinte.
        /// </summary>
        public static readonly Color ZoneVitrineFond =
            new Color(Teinte.r, Teinte.g, Teinte.b, 0.06f);
        // La vue de boutique utilise le Voile atténué et l'enveloppe
        // comme limite locale. Les deux boîtes matchent les fonds publiés sans changer la hiérarchie du Menu Collection.
        // Jeton de texte de l'état disponible.
        public static readonly Color ZoneVitrineLisere = Hex("#FFFFFF", 0.55f);

        // Ce fond est choisi mais trop proche du fond du thème, il cède.
        public static readonly Color CtaLevre = Hex("#E3AC48", 1f);

        // ----- mesures de la modale de renommage -----
        public static readonly Vector2 RenommageBouton = new Vector2(336, 80);
        // Cinq zones spéciales en unités de touche, d'Espace Maj OK Option à Option Clavier.
        // Les boutons usuels gardaient un commutateur de 20px ; la case de
        // choix d'un clavier iPad n'en prenait que huit. On mesure donc la
        // case du réveil tactile, puis l'on donne la même épaisseur et le
        // même trait au commutateur sobre : le binaire n'aurait sinon pas le
        // même poids que l'éveil. Le bord, et non le carton tout seul,
        // l'affirme sur crème en Encre de Maintenance.
        // Clavier et planches exactement portées par le mockup validé de la modale.
        public static readonly float[] ClavierSpeciales = { 226, 208, 253, 204, 222 };

        // Planche grise de la galerie de caractères : douze cases de
        // 28 x 28 avec quatre unités d'écart, cinq caractères visibles.
        public static readonly Vector2 PlancheCase = new Vector2(280, 120);
        /// <summary>
        /// This is an opaque white halo.
        /// </summary>
        public static readonly Color HaloTexte = Hex("#FFFFFF");

        // Action tertiaire du panneau Accueil, sous le CTA principal et centrée sur l'écran.
        public static readonly Vector2 CtaLierUnCompte = new Vector2(600, 90);
        /// <summary>
        /// This is a gradient from a light blue top to a near-white bottom.
        /// </summary>
        public static readonly Color ZoneDouceHaut = Hex("#D6E5FC");
        public static readonly Color ZoneDouceBas = Hex("#F2F3FA");

        // ----- couleurs de la confirmation modale -----
        public static readonly Color DangerContourFond = Hex("#FDEDF0");
        public static readonly Color DangerContourBord = Hex("#F3BBC2");

        // Danger mêlé au fond du contour à 24 pour cent.
        public static readonly Color JaugeDeMaintien = new Color(
            Mathf.Lerp(DangerContourFond.r, Danger.r, 0.24f),
            Mathf.Lerp(DangerContourFond.g, Danger.g, 0.24f),
            Mathf.Lerp(DangerContourFond.b, Danger.b, 0.24f));

        // Teinte à 30 pour cent au-dessus de la surface.
        public static readonly Color CarteRechargeInterieureFond =
            new Color(Teinte.r, Teinte.g, Teinte.b, 0.3f);
        /// <summary>
        /// There are five spark offsets, relative to the celebration centre. All y values are
        /// negative, so every spark sits on the same vertical side of the centre.
        /// </summary>
        public static readonly Vector2[] CelebrationEtincelles =
        {
            new Vector2(-200, -380),
            new Vector2(200, -355),
            new Vector2(310, -275),
            new Vector2(205, -505),
            new Vector2(-340, -525),
        };

        // ----- couleurs du stepper -----
        // Même surface atténuée sans contour.
        public static readonly Color SurfaceModaleLegere =
            Hex("#FFFFFF", 0.36f);

        // La célébration brise le faisceau par des retraits plus amples et une silhouette plus haute que large.
        public static readonly float CelebrationCabochonSous = 58f;

        // ----- couleurs communes des briques de navigation -----
        public static readonly Color ContourVerreFond = Hex("#FFFFFF", 0.72f);

        // Piste morte de préparation : titre taupe 18px, silhouette comaillée.
        public static readonly Color PlaqueSocialeFond = Hex("#E9ECF4");
        /// <summary>
        /// This is the fill and border of the social plate.
        /// </summary>
        public static readonly Color PlaqueSocialeBord = Hex("#C9CFDB");
        /// <summary>
        /// This is white at 88% alpha.
        /// </summary>
        public static readonly Color SurfaceLaiteuse = Hex("#FFFFFF", 0.88f);
        /// <summary>
        /// This is the ring size of the Ready burst.
        /// </summary>
        public static readonly Vector2 ReadyEclatAnneau = new Vector2(180, 20);
        /// <summary>
        /// This is the warm fill of a ready seat.
        /// </summary>
        public static readonly Color SiegePretFond = Hex("#FFFBF0");

        // Trou du joueur de Duo et emplacement libre du registre élastique : panneau pâle à bord retenu ; seule la teinte porte l'état.
        public static readonly Color SiegeAttenteFond = Hex("#F3F6FC");
        /// <summary>
        /// This is the border of a waiting seat. Only the tint carries the state.
        /// </summary>
        public static readonly Color SiegeAttenteBord = Hex("#B8C4E0");

        // Ligne surfacée du mode Trios : vignette et choix, à
        // l'unisson d'un panneau de préparation. Les 48px du panneau du
        // handoff deviennent des caches de 24px, toutes cibles à 48px et plus, une fois
        // érigée debout.
        public static readonly Vector2 TuileDeMode = new Vector2(84, 69);
        /// <summary>
        /// This is measured beside SiegeDuos. The Mesure version is 28px shorter, 293 against 321.
        /// </summary>
        public static readonly Vector2 SiegeDuosMesure = new Vector2(220, 293);

        // L'hôte peut remettre une équipe dont nul ne veut. la petite
        // tête du pair porte un garrot barré jusqu'à ce que le joueur s'y
        // prête ; le pair, lui, est gelé sur place et daté.
        public static readonly Vector2 PanneauDuosMode = new Vector2(489, 202);
        /// <summary>
        /// This is a measured variant of LancerDuos, 570 x 104 against 569 x 114.
        /// </summary>
        public static readonly Vector2 LancerDuosMesure = new Vector2(570, 104);

        // ----- mesures Duos à deux -----
        // Le relais du panneau élastique se maintient au Menu Créature.
        public static readonly Vector2 ChevronsEchange = new Vector2(48, 34);

        // Bannière à sceau en lei de lune : la pilule Contour Premium derrière et
        // le sceau Créature Bleu devant, les deux canaux à l'alpha 0,18 ;
        // au centre, volontairement, supérieur au reste.
        public static readonly Vector2 BanniereTriosPilule = new Vector2(433, 57);
        /// <summary>
        /// This is measured beside ColonneTrios: 314 x 537 against 311 x 533.
        /// </summary>
        public static readonly Vector2 ColonneTriosMesure = new Vector2(314, 537);
        /// <summary>
        /// This is the tab inside a Trios column.
        /// </summary>
        public static readonly Vector2 ColonneTriosOnglet = new Vector2(180, 128);

        // Le clavier physique du salon a un plafond propre, plus serré que le
        // Panneau Grand : 320 par 624 hors ombre en mesure natif au PC.
        // 320 par 624, réservation ombre comprise.
        public static readonly Vector2 ColonneSalonMesure = new Vector2(320, 624);
        // Enveloppe des écrans Duos et Trios.
        // L'escouade du Mode Classement reprend le langage de la Bienvenue sans changer son aité.
        public static readonly Color SiegeOccupeCreme = Hex("#FAF6EE");
        /// <summary>
        /// This is the darker text shade of Succes.
        /// </summary>
        public static readonly Color SuccesTexte = Hex("#157A4C");
        public static readonly Vector2 VignetteAreneTrios = new Vector2(280, 140);
        public static readonly Color OrBlason = Hex("#F2A93B");
        /// <summary>
        /// This is measured beside RefusRejoindre: 470 x 66 against 475 x 58.
        /// </summary>
        public static readonly Vector2 RefusRejoindreMesure = new Vector2(470, 66);
        public static readonly Vector2 SalonStepper = new Vector2(285, 50);
        // Grille 2x2 et descriptif de la mission à trois.
        // Grille normale du Choix des Arènes (1109 par 386) et descriptif du
        // stepper partagé, cinq lignes.
        public static readonly Vector2 TuileAreneMesure = new Vector2(231, 230);
        /// <summary>
        /// This is the measured arena gap, narrower than GrilleArenesEcart's 36 x 79.
        /// </summary>
        public static readonly Vector2 GrilleArenesEcartMesure = new Vector2(21, 17);
        public static readonly Vector2 VignetteAreneMesure = new Vector2(213, 170);
        /// <summary>
        /// These are the salon toggle and the Trios mode tile.
        /// </summary>
        public static readonly Vector2 SalonToggle = new Vector2(88, 42);
        public static readonly Vector2 TuileDeModeTrios = new Vector2(86, 69);
        public static readonly Vector2 AjouterBotPlein = new Vector2(176, 36);
        /// <summary>
        /// These are the invite buttons.
        /// </summary>
        public static readonly Vector2 InviterAmis = new Vector2(314, 66);

        // Inspection publique dense : un couple de largeurs donne huit
        // lignes DÉFIS, SUCCÈS et CLASS. Onze lignes aschent six succès
        // sous des en-têtes en huit points et n'ont pas été retenues.
        public static readonly Vector2 InspectHistorique = new Vector2(1056, 448);
        /// <summary>
        /// These are the social boxes: title, achievements, empty states and add button.
        /// </summary>
        public static readonly Vector2 SocialTitreBoite = new Vector2(1200, 112);
        public static readonly Vector2 SuccesFantomeCarte = new Vector2(272, 300);
        public static readonly Vector2 SuccesVideBoite = new Vector2(520, 460);
        public static readonly Vector2 SocialAjouter = new Vector2(328, 80);
        public static readonly Vector2 SocialReplaysVide = new Vector2(1120, 368);
        public static readonly Vector2 SocialTitreSucces = new Vector2(640, 112);

        // Savaté de moyenne saison, sur le panneau de 1272px,
        // seule intrusion de la grille entre les onglets 336 par 16 et la liste
        // 380.
        public static readonly Vector2 ProfilCadre = new Vector2(520, 480);
        /// <summary>
        /// This is the empty history box.
        /// </summary>
        public static readonly Vector2 HistoriqueVideBoite = new Vector2(1000, 240);

        // ----- couleurs de la ligne d'onglets -----
        // Distincts du cas général pour que le décor masqué du panneau n'atteigne pas les témoins ; l'onglet inactif les reprend.
        public static readonly Color FiletSocial = new Color(TeinteBord.r,
            TeinteBord.g, TeinteBord.b, 0.45f);
        /// <summary>
        /// This is the warm fill of the delete notice.
        /// </summary>
        public static readonly Color SupprAvisFond = Hex("#FDF2D8");

        // Haut lunaire et bas crème de la Pilule du Temps de
        // préparation (119→111), détachés du jeton et de la prime : le repère
        // reste du pâle Premium, la lueur d'une pilule Menthe semblable mais
        // moitié moins forte. La pastille, elle, est de plein Premium en
        // médaillon (012C).
        public static readonly Color PiluleDePartieHaut = Hex("#FFFFFF", 0.95f);
        /// <summary>
        /// The game pill goes from 95% white to 82%, with a 42% white glow.
        /// </summary>
        public static readonly Color PiluleDePartieBas = Hex("#FFFFFF", 0.82f);
        /// <summary>
        /// This is a white glow at 42% alpha.
        /// </summary>
        public static readonly Color PiluleDePartieReflet = Hex("#FFFFFF", 0.42f);
    }
}
