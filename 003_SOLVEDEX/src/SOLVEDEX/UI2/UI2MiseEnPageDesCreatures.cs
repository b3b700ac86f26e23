/*
 * Computes, without drawing anything, the rectangles of three creature screens: a page with a left
 * rail, a creature scene and a panel holding a card grid; a detail sheet with four outfit cells;
 * and a gallery with sorts and filters. Each screen has a desktop path and a phone path. The
 * desktop path derives everything from the given zone with fixed pixel sizes. The phone path
 * copies or combines values from the UI2Clair.Creatures8.Telephone profile. CalculerFiche reads a
 * Page, so the page is computed first, and the shared helpers at the end stack rows, fit the grid
 * and size buttons, treating yMin as the top.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le calcul pur des trois écrans des créatures : la page des créatures,
    /// la fiche de la créature et la galerie des créatures populaires, à
    /// l'ordinateur comme au téléphone.
    /// </summary>
    public static class UI2MiseEnPageDesCreatures
    {
        /// <summary>
        /// Every rectangle of the creatures page. A field that one path does not set keeps its
        /// default: the phone path leaves both touch bands at zero and sets choisir to Rect.zero,
        /// while the desktop path leaves titrePremiereVisite and rechercheCourte at zero.
        /// </summary>
        public struct Page
        {
            // ---- Le rail ---------------------------------------------------

            public UI2Clair.Creatures8.Variante variante;
            public bool telephone;
            public Rect zone;
            public Rect rail;

            /// <summary>
            /// Bands 48 high, one above the first rail entry and one below the last; only the
            /// desktop path fills them.
            /// </summary>
            public Rect bandeToucheAvant;
            public Rect bandeToucheApres;

            /// <summary>
            /// Always four category entries and two door entries, stacked in that order with a
            /// wider gap between the two groups.
            /// </summary>
            public Rect[] categories;
            public Rect[] portes;

            // ---- La scène derrière le panneau ------------------------------

            public Rect scene;

            /// <summary>
            /// Le rang des pieds.
            /// </summary>
            public Vector2 pieds;

            /// <summary>
            /// Creature height in pixels; on desktop it is at least 475, even when the frame asks
            /// for less.
            /// </summary>
            public float hauteurCreature;

            /// <summary>
            /// Top of the creature, measured up from the feet: feet at 900 with a height of 500
            /// give 400. It equals creature.yMin on both paths.
            /// </summary>
            public float SommetCreature
            {
                get
                {
                    return pieds.y - hauteurCreature;
                }
            }

            public Rect creature;
            public Rect plaque;

            // ---- Le panneau ------------------------------------------------

            public Rect panneau;
            public Rect tete;
            public Rect recherche;
            /// <summary>
            /// Hit area of the search field. On desktop it is the same rect as recherche; on phone
            /// it is grown to the profile's touch height.
            /// </summary>
            public Rect toucherRecherche;
            public Rect titrePremiereVisite;
            public Rect rechercheCourte;

            // ---- La grille -------------------------------------------------

            public Rect fenetreGrille;
            /// <summary>
            /// Column count and card size come from PoserLaGrille on desktop and straight from the
            /// profile on phone.
            /// </summary>
            public int colonnes;
            public Vector2 carte;
            public float gouttiereGrille;
            public float ecartRangees;

            public float hauteurEnTeteDeSection;

            // ---- Le pied de page -------------------------------------------

            public Rect ficheCourte;
            public Rect choisir;
            public Rect voirLaFiche;
            /// <summary>
            /// Text anchor points, not rectangles. On desktop they sit 50 and 94 below the band
            /// top; on phone they sit at 33% and 70% of the band height.
            /// </summary>
            public Vector2 nomFiche;
            public Vector2 origineFiche;
        }

        /// <summary>
        /// Detail sheet rectangles. cases, zonesObjet and ajuster are parallel arrays of four, one
        /// entry per outfit cell. lienRetour and rangeeCreation stay zero when their row is not
        /// requested, and the phone path never sets lienRetour.
        /// </summary>
        public struct Fiche
        {
            public bool telephone;
            public Rect panneau;
            public Rect lienRetour;
            public Rect nom;
            public Rect origine;
            public Rect rangeeCreation;
            public Rect titreTenue;
            public Rect[] cases;
            public Rect[] zonesObjet;
            public Rect[] ajuster;
            public Rect choisir;
        }

        /// <summary>
        /// Gallery rectangles, laid out like the page but with sorts and filters in the rail and no
        /// scene.
        /// </summary>
        public struct Galerie
        {
            public UI2Clair.Creatures8.Variante variante;
            public bool telephone;
            public Rect zone;
            public Rect rail;
            public Rect bandeToucheAvant;
            public Rect bandeToucheApres;
            /// <summary>
            /// On desktop, one sort for a non-popular gallery and two for a popular one. On phone,
            /// zero or two, placed in the search band instead of the rail.
            /// </summary>
            public Rect[] tris;
            public Rect[] filtres;
            public Rect panneau;
            public Rect tete;
            public Rect recherche;
            public Rect toucherRecherche;
            public Rect titre;
            public Rect lienRetour;
            /// <summary>
            /// Touch areas of the sorts; only the phone path sets them, so they stay null on
            /// desktop.
            /// </summary>
            public Rect[] toucherTris;
            /// <summary>
            /// On phone, the search stretched to the window's left edge over the place of the
            /// sorts; on desktop, the same rect as recherche.
            /// </summary>
            public Rect rechercheLongue;
            public Rect fenetreGrille;
            public int colonnes;
            public Vector2 carte;
            public float gouttiereGrille;
            public float ecartRangees;
            /// <summary>
            /// Pagination sits under the grid on desktop and at the right end of the search band on
            /// phone.
            /// </summary>
            public Rect piedDePagination;
            public Rect fiche;
            public Rect voir;
            /// <summary>Le signalement, à gauche du voir.</summary>
            public Rect signaler;
            public Vector2 typeFiche;
            public Vector2 parFiche;
        }

        /// <summary>
        /// Fractions of the sheet height where the phone paths put the name and the origin. For a
        /// band 120 high they fall 39.6 and 84 below its top.
        /// </summary>
        const float PartDuNom = 0.33f;
        const float PartDeLOrigine = 0.7f;

        // ====================================================================
        //  La page des créatures
        // ====================================================================

        public static Page Calculer(UI2Clair.Creatures8.Cadre cadre)
        {
            return Calculer(cadre.zone, cadre.hauteurCreatureEcrin, cadre.variante);
        }

        public static Page Calculer(Rect zone, float hauteurCreatureEcrin,
            UI2Clair.Creatures8.Variante variante)
        {
            float x0 = zone.xMin;
            float y0 = zone.yMin;
            float x1 = zone.xMax;
            float y1 = zone.yMax;

            Page p = new Page();
            p.variante = variante;
            p.telephone = false;
            p.zone = zone;

            // The creature is at least 475 high, and the scene width follows from that height. 475
            // gives round(437), clamped up to 460; 560 gives 515; from 587 up the width is capped
            // at 540.
            float hauteur = Mathf.Max(475f, hauteurCreatureEcrin);
            float largeur = LargeurDeScene(hauteur);

            p.hauteurCreature = hauteur;

            float sceneX0 = x0 + 280f + 24f;
            p.scene = Rect.MinMaxRect(sceneX0, y0, sceneX0 + largeur, y1);
            p.pieds = new Vector2(sceneX0 + largeur * 0.5f, y1 - 120f);
            p.creature = Rect.MinMaxRect(sceneX0, p.pieds.y - hauteur, sceneX0 + largeur, p.pieds.y);
            // The credit plaque is sized for a 144-wide text, which PlaqueAutour widens to its 200
            // minimum.
            p.plaque = PlaqueAutour(p.pieds.x, y1, 144f);

            // The panel follows the scene after another 24 gap. It stops 166 above the bottom,
            // leaving 24 free above the 142-high short sheet band in the same column.
            float panneauX0 = sceneX0 + largeur + 24f;
            p.panneau = Rect.MinMaxRect(panneauX0, y0, x1, y1 - 142f - 24f);

            p.ficheCourte = Rect.MinMaxRect(panneauX0, y1 - 142f, x1, y1);

            p.categories = new Rect[4];
            p.portes = new Rect[2];

            // HauteurDuRail(4, 2) = 136 + 6 * 76 + 24 = 616, and the loops below fill exactly
            // that: top band 20..68, categories stepping 76 from 68 to 372, a 24 gap, doors from
            // 396 to 548, bottom band 548..596, then 20 free to 616. Changing a step or a count
            // here without changing HauteurDuRail puts the rail box out of step with its entries.
            float hauteurDuRail = HauteurDuRail(4, 2);

            p.rail = Rect.MinMaxRect(x0, y0, x0 + 280f, y0 + hauteurDuRail);

            float premiereY = y0 + 20f;
            p.bandeToucheAvant = Rect.MinMaxRect(x0, premiereY, x0 + 280f, premiereY + 48f);
            premiereY += 48f;

            for (int i = 0; i < p.categories.Length; i++)
            {
                // Each entry takes the pas that starts at premiereY, so premiereY must advance by
                // exactly 76 after it.
                p.categories[i] = EntreeDansLePas(x0, premiereY);
                premiereY += 76f;
            }

            // The 24 gap between categories and doors, also counted in HauteurDuRail.
            premiereY += 24f;

            for (int i = 0; i < p.portes.Length; i++)
            {
                p.portes[i] = EntreeDansLePas(x0, premiereY);
                premiereY += 76f;
            }

            p.bandeToucheApres = Rect.MinMaxRect(x0, premiereY, x0 + 280f, premiereY + 48f);

            p.tete = Rect.MinMaxRect(panneauX0, y0 + 16f, x1, y0 + 80f);
            // The search field is 400 wide, ends 20 in from the right edge and is centred in the
            // 64-high head. On desktop its touch area is the field itself.
            p.recherche = RechercheDansLaTete(p.tete, x1);
            p.toucherRecherche = p.recherche;

            // La carte : 176 le minimum, 12 la gouttière, et autant de
            // colonnes que l'espace disponible le permet.
            PoserLaGrille(
                panneauX0, x1, p.tete.yMax + 12f, p.panneau.yMax - 12f,
                out p.fenetreGrille, out p.colonnes, out p.carte);

            // These spacings repeat the 12 gutter that PoserLaGrille uses to compute card widths,
            // so the two must change together.
            p.gouttiereGrille = 12f;
            p.ecartRangees = 12f;
            p.hauteurEnTeteDeSection = 40f;

            // The choose button is 320 by 80, sits 24 in from the right edge and is centred in the
            // short sheet. The view-sheet button ends 16 to its left and, for a 156-wide text,
            // takes SecondaireAGauche's 220 minimum width.
            float milieuDuPied = p.ficheCourte.center.y;
            p.choisir = Rect.MinMaxRect(x1 - 24f - 320f, milieuDuPied - 40f, x1 - 24f, milieuDuPied + 40f);
            p.voirLaFiche = SecondaireAGauche(p.choisir.xMin - 16f, milieuDuPied, 156f);

            p.nomFiche = new Vector2(panneauX0 + 28f, p.ficheCourte.yMin + 50f);
            p.origineFiche = new Vector2(panneauX0 + 28f, p.ficheCourte.yMin + 94f);

            return p;
        }

        public static Page CalculerTelephone()
        {
            // Nothing here is derived from a zone. Every coordinate is read from the phone
            // profile, whose Vector4 values are (xMin, yMin, xMax, yMax), or combined from it.
            UI2Clair.Creatures8.Profil profil = UI2Clair.Creatures8.Telephone;

            Page p = new Page();
            p.variante = UI2Clair.Creatures8.Variante.Rail;
            p.telephone = true;
            p.zone = MinMax(profil.zoneSure);
            p.rail = MinMax(profil.rail);
            p.categories = new Rect[4];
            p.portes = new Rect[2];

            float timide = profil.railPremiereY;

            // Entries span the rail width less 12 on each side and step by railPas from
            // railPremiereY.
            for (int i = 0; i < p.categories.Length; i++)
            {
                p.categories[i] = Rect.MinMaxRect(
                    profil.rail.x + 12f, timide,
                    profil.rail.z - 12f, timide + profil.railHauteurEntree);
                timide += profil.railPas;
            }

            // After the loop, timide is one pas past the last category's top. Taking back the
            // slack railPas - railHauteurEntree moves it to that entry's bottom, and adding
            // railJour opens the gap. With a pas of 60, entries 52 high and a last category at
            // 300, timide goes 360, then 352, then 352 + railJour.
            timide += profil.railJour - (profil.railPas - profil.railHauteurEntree);

            for (int i = 0; i < p.portes.Length; i++)
            {
                p.portes[i] = Rect.MinMaxRect(
                    profil.rail.x + 12f, timide,
                    profil.rail.z - 12f, timide + profil.railHauteurEntree);
                timide += profil.railPas;
            }

            p.hauteurCreature = profil.hauteurCreature;
            // The scene spans the rail's full height, and the creature box stands on piedsY
            // between the scene's two edges.
            p.scene = Rect.MinMaxRect(profil.sceneX0, profil.rail.y, profil.sceneX1, profil.rail.w);
            p.pieds = new Vector2(profil.creatureX, profil.piedsY);
            p.creature = Rect.MinMaxRect(profil.sceneX0, profil.piedsY - profil.hauteurCreature,
                profil.sceneX1, profil.piedsY);
            p.plaque = MinMax(profil.plaque);
            p.panneau = MinMax(profil.panneau);
            p.recherche = MinMax(profil.recherche);
            // The head takes the panel's width and the search field's height.
            p.tete = Rect.MinMaxRect(profil.panneau.x, profil.recherche.y, profil.panneau.z,
                profil.recherche.w);
            // Agrandir grows the search vertically to the profile's touch height when it is
            // shorter, keeping it centred.
            p.toucherRecherche = Agrandir(p.recherche, profil.toucherRecherche);
            p.titrePremiereVisite = MinMax(profil.titrePremiereVisite);
            p.rechercheCourte = MinMax(profil.rechercheCourte);
            p.fenetreGrille = MinMax(profil.fenetreGrille);
            p.colonnes = profil.colonnes;
            p.carte = profil.carte;
            p.gouttiereGrille = profil.gouttiere;
            p.ecartRangees = profil.gouttiere;
            p.hauteurEnTeteDeSection = profil.hauteurEnTeteDeSection;
            p.ficheCourte = MinMax(profil.ficheCourte);
            // The phone page has no choose button.
            p.choisir = Rect.zero;
            p.voirLaFiche = MinMax(profil.voirLaFiche);
            p.nomFiche = new Vector2(profil.nomFicheX,
                p.ficheCourte.yMin + p.ficheCourte.height * PartDuNom);
            p.origineFiche = new Vector2(profil.nomFicheX,
                p.ficheCourte.yMin + p.ficheCourte.height * PartDeLOrigine);

            return p;
        }

        // ====================================================================
        //  La fiche de la créature
        // ====================================================================

        public static Fiche CalculerFiche(Page page, bool lienRetour, bool creation)
        {
            // On phone the sheet ignores the page and lienRetour and comes wholly from the
            // profile.
            if (page.telephone)
            {
                return CalculerFicheTelephone(creation);
            }

            Fiche f = new Fiche();
            f.telephone = false;

            // La section va du bord gauche du panneau au bord droit de la
            // zone, du haut en bas.
            f.panneau = Rect.MinMaxRect(page.panneau.xMin, page.zone.yMin,
                page.zone.xMax, page.zone.yMax);

            // The content sits 28 inside the panel. haut is the running top that each row below
            // moves down, so the rows must be placed in this order.
            float gauche = f.panneau.xMin + 28f;
            float droite = f.panneau.xMax - 28f;
            float haut = f.panneau.yMin + 28f;

            // The optional back link is 220 by 48 and is followed by a 16 gap.
            if (lienRetour)
            {
                f.lienRetour = Rect.MinMaxRect(gauche, haut, gauche + 220f, haut + 48f);
                haut = f.lienRetour.yMax + 16f;
            }

            // Ligne gives each row ceil(1.2 * size). The name at 44 takes 53, then 8; the origin
            // at 29.75 takes 36, then 16; the outfit title below at 27.25 takes 33, then 12.
            f.nom = Ligne(gauche, droite, ref haut, 44f, 8f);
            f.origine = Ligne(gauche, droite, ref haut, 29.75f, 16f);

            // The creation row, 56 high, is added only when requested; otherwise haut goes
            // straight on to the outfit title.
            if (creation)
            {
                f.rangeeCreation = Rect.MinMaxRect(gauche, haut, droite, haut + 56f);
                haut = f.rangeeCreation.yMax + 16f;
            }

            f.titreTenue = Ligne(gauche, droite, ref haut, 27.25f, 12f);

            // Le choix en bas à droite. Les quatre cases s'étalent sur deux
            // colonnes et deux rangées, dans la hauteur qui reste au-dessus
            // du choix.
            float basDuPanneau = f.panneau.yMax - 28f;
            f.choisir = Rect.MinMaxRect(droite - 320f, basDuPanneau - 80f, droite, basDuPanneau);

            int colonnes = 2;
            // Ceiling division: four cells over two columns give (4 + 1) / 2 = 2 rows.
            int rangees = (4 + colonnes - 1) / colonnes;
            // Cells share the width, and the height between haut and 24 above the choose button,
            // each less one 12 gutter. With 800 of width and 400 of free height, each cell is 394
            // by 194.
            float largeurDeCase = (droite - gauche - (colonnes - 1) * 12f) / colonnes;
            float hauteurDeCase = (f.choisir.yMin - 24f - haut - (rangees - 1) * 12f) / rangees;

            f.cases = new Rect[4];
            f.zonesObjet = new Rect[4];
            f.ajuster = new Rect[4];

            float cote = 16f;

            for (int i = 0; i < 4; i++)
            {
                // Index i runs left to right, then down: 0 and 1 on the first row, 2 and 3 on the
                // second.
                float x = gauche + (i % colonnes) * (largeurDeCase + 12f);
                float y = haut + (i / colonnes) * (hauteurDeCase + 12f);

                f.cases[i] = Rect.MinMaxRect(x, y, x + largeurDeCase, y + hauteurDeCase);

                // L'espace de l'objet a cent quatre-vingt-seize pixels de
                // large dans le retrait de la case ; l'ajusteur à sa droite,
                // en bas.
                f.zonesObjet[i] = Rect.MinMaxRect(x + cote, y + cote,
                    x + cote + 196f, y + hauteurDeCase - cote);

                // The adjuster ends 16 inside the cell's right edge, so its width is the cell
                // width less 244 (a 394-wide cell gives 150), and it is 48 high.
                float gaucheDAjuster = f.zonesObjet[i].xMax + cote;

                f.ajuster[i] = Rect.MinMaxRect(gaucheDAjuster,
                    y + hauteurDeCase - cote - 48f,
                    x + largeurDeCase - cote, y + hauteurDeCase - cote);
            }

            return f;
        }

        public static Fiche CalculerFicheTelephone(bool creation)
        {
            UI2Clair.Creatures8.Profil profil = UI2Clair.Creatures8.Telephone;

            Fiche f = new Fiche();
            f.telephone = true;
            f.panneau = MinMax(profil.panneauFiche);

            // retraitFiche insets the content and also sets how far the choose button sits above
            // the panel bottom. Every row here is followed by the same 8 gap.
            float retrait = profil.retraitFiche;
            float gauche = f.panneau.xMin + retrait;
            float droite = f.panneau.xMax - retrait;
            float haut = f.panneau.yMin + retrait;
            const float ecart = 8f;

            f.nom = Ligne(gauche, droite, ref haut, profil.corpsNomDeFiche, ecart);
            f.origine = Ligne(gauche, droite, ref haut, profil.corpsOrigineDeFiche, ecart);

            if (creation)
            {
                f.rangeeCreation = Rect.MinMaxRect(gauche, haut, droite,
                    haut + profil.hauteurRangeeCreation);
                haut = f.rangeeCreation.yMax + ecart;
            }

            f.titreTenue = Ligne(gauche, droite, ref haut, profil.corpsTitreTenue, ecart);

            // Les quatre cases sur deux colonnes, chacune avec son espace de
            // l'objet et son ajusteur en haut à droite.
            f.cases = new Rect[4];
            f.zonesObjet = new Rect[4];
            f.ajuster = new Rect[4];

            for (int i = 0; i < 4; i++)
            {
                // The cell order is the same as on desktop, but cells have the profile's fixed
                // size instead of sharing the free height.
                int colonne = i % 2;
                int rangee = i / 2;

                float x = gauche + colonne * (profil.caseDeTenue.x + profil.ecartCases);
                float y = haut + rangee * (profil.caseDeTenue.y + profil.ecartCases);

                f.cases[i] = Rect.MinMaxRect(x, y, x + profil.caseDeTenue.x,
                    y + profil.caseDeTenue.y);

                // Le titre de la case a la hauteur d'une ligne de corps, avant
                // que commence l'espace de l'objet.
                float bas = y + Mathf.Ceil(profil.texteMin * 1.2f);

                // The object area runs the cell's width less the adjuster diameter, so it ends
                // where the adjuster square begins. Its height comes from the profile, not from
                // the cell.
                f.zonesObjet[i] = Rect.MinMaxRect(x, bas,
                    x + profil.caseDeTenue.x - profil.diametreAjuster, bas + profil.hauteurZoneObjet);

                f.ajuster[i] = Rect.MinMaxRect(
                    x + profil.caseDeTenue.x - profil.diametreAjuster, y,
                    x + profil.caseDeTenue.x, y + profil.diametreAjuster);
            }

            // The choose button is placed from the panel bottom, not from the rows, so it does not
            // move when the creation row is added.
            float bas2 = f.panneau.yMax - profil.retraitFiche;
            f.choisir = Rect.MinMaxRect(droite - profil.largeurChoisir,
                bas2 - profil.hauteurChoisir, droite, bas2);

            return f;
        }

        // ====================================================================
        //  La galerie des créatures populaires et la recherche
        // ====================================================================

        public static Galerie CalculerGalerie(UI2Clair.Creatures8.Cadre cadre, bool populaires)
        {
            return CalculerGalerie(cadre.zone, cadre.variante, populaires);
        }

        public static Galerie CalculerGalerie(Rect zone, UI2Clair.Creatures8.Variante variante,
            bool populaires)
        {
            float x0 = zone.xMin;
            float y0 = zone.yMin;
            float x1 = zone.xMax;
            float y1 = zone.yMax;

            Galerie g = new Galerie();
            g.variante = variante;
            g.telephone = false;
            g.zone = zone;

            // The rail height is sized from the sort and filter counts with the page's formula.
            // With two sorts and three filters it is 136 + 5 * 76 + 24 = 540.
            int nombreDeTris = populaires ? 2 : 1;
            g.tris = new Rect[nombreDeTris];
            g.filtres = new Rect[UI2Galerie.Filtres.Length];

            float hauteurDuRail = HauteurDuRail(nombreDeTris, g.filtres.Length);
            g.rail = Rect.MinMaxRect(x0, y0, x0 + 280f, y0 + hauteurDuRail);

            float premiereY = y0 + 20f;
            g.bandeToucheAvant = Rect.MinMaxRect(x0, premiereY, x0 + 280f, premiereY + 48f);
            premiereY += 48f;

            // The stepping is the same as the page rail: 76 per entry and a 24 gap between sorts
            // and filters.
            for (int i = 0; i < nombreDeTris; i++)
            {
                g.tris[i] = EntreeDansLePas(x0, premiereY);
                premiereY += 76f;
            }

            premiereY += 24f;

            for (int i = 0; i < g.filtres.Length; i++)
            {
                g.filtres[i] = EntreeDansLePas(x0, premiereY);
                premiereY += 76f;
            }

            g.bandeToucheApres = Rect.MinMaxRect(x0, premiereY, x0 + 280f, premiereY + 48f);

            // With no scene, the panel starts right after the rail and its 24 gap; its bottom and
            // the 142 sheet band match the page.
            float panneauX0 = x0 + 280f + 24f;
            g.panneau = Rect.MinMaxRect(panneauX0, y0, x1, y1 - 142f - 24f);
            g.tete = Rect.MinMaxRect(panneauX0, y0 + 16f, x1, y0 + 80f);

            g.recherche = RechercheDansLaTete(g.tete, x1);
            g.toucherRecherche = g.recherche;
            // On desktop the short, long and touch search rectangles are one and the same.
            g.rechercheLongue = g.recherche;

            float milieuDeLaTete = g.tete.center.y;
            // The back link, 220 by 48, sits 20 into the panel and is centred on the head. The
            // title fills the space from 12 after the link to 24 before the search.
            g.lienRetour = Rect.MinMaxRect(panneauX0 + 20f, milieuDeLaTete - 24f,
                panneauX0 + 20f + 220f, milieuDeLaTete + 24f);
            g.titre = Rect.MinMaxRect(g.lienRetour.xMax + 12f, g.tete.yMin,
                g.recherche.xMin - 24f, g.tete.yMax);

            // Le pied de pagination au bas du panneau, sous la grille.
            float basDuPanneau = g.panneau.yMax - 12f;
            g.piedDePagination = Rect.MinMaxRect(panneauX0 + 20f, basDuPanneau - 48f,
                x1 - 20f, basDuPanneau);

            // The grid runs from 12 below the head down to the pagination's top, and the
            // pagination itself ends 12 above the panel bottom.
            PoserLaGrille(panneauX0, x1, g.tete.yMax + 12f, g.piedDePagination.yMin,
                out g.fenetreGrille, out g.colonnes, out g.carte);

            g.gouttiereGrille = 12f;
            g.ecartRangees = 12f;

            // La fiche tient la bande sous le panneau, jusqu'au bord droit.
            g.fiche = Rect.MinMaxRect(panneauX0, y1 - 142f, x1, y1);

            float milieuDeLaFiche = g.fiche.center.y;
            // The view and report buttons take the same sizes and places as the page's choose and
            // view-sheet buttons.
            g.voir = Rect.MinMaxRect(x1 - 24f - 320f, milieuDeLaFiche - 40f,
                x1 - 24f, milieuDeLaFiche + 40f);
            g.signaler = SecondaireAGauche(g.voir.xMin - 16f, milieuDeLaFiche, 156f);

            g.typeFiche = new Vector2(panneauX0 + 28f, g.fiche.yMin + 50f);
            g.parFiche = new Vector2(panneauX0 + 28f, g.fiche.yMin + 94f);

            return g;
        }

        public static Galerie CalculerGalerieTelephone(bool populaires)
        {
            // Only the filters go in the phone rail. Sorts, search and pagination share the band
            // at the search field's height.
            UI2Clair.Creatures8.Profil profil = UI2Clair.Creatures8.Telephone;

            Galerie g = new Galerie();
            g.variante = UI2Clair.Creatures8.Variante.Rail;
            g.telephone = true;
            g.zone = MinMax(profil.zoneSure);
            g.filtres = new Rect[UI2Galerie.Filtres.Length];

            g.rail = MinMax(profil.rail);

            float premiereY = profil.railPremiereY;

            for (int i = 0; i < g.filtres.Length; i++)
            {
                g.filtres[i] = Rect.MinMaxRect(
                    profil.rail.x + 12f, premiereY,
                    profil.rail.z - 12f, premiereY + profil.railHauteurEntree);
                premiereY += profil.railPas;
            }

            g.panneau = MinMax(profil.panneauGalerie);
            g.tete = Rect.MinMaxRect(profil.panneauGalerie.x, profil.recherche.y,
                profil.panneauGalerie.z, profil.recherche.w);

            // La bande de la recherche porte les tris, la recherche et, à
            // droite, la pagination.
            float gaucheFenetre = profil.fenetreGalerie.x;
            float droiteFenetre = profil.fenetreGalerie.z;
            float hauteDeLaBande = profil.recherche.y;
            float basDeLaBande = profil.recherche.w;

            // Pagination takes the right end of the window span, and the search ends one gutter
            // before it.
            g.piedDePagination = Rect.MinMaxRect(
                droiteFenetre - profil.largeurPaginationGalerie, hauteDeLaBande,
                droiteFenetre, basDeLaBande);

            float finDuTitre = g.piedDePagination.xMin - profil.gouttiere;
            // Two sorts for a popular gallery and none otherwise, unlike the single sort on
            // desktop.
            int tris = populaires ? 2 : 0;

            g.tris = new Rect[tris];
            g.toucherTris = new Rect[tris];

            // x walks rightwards: each sort is largeurTriGalerie wide and the next item starts one
            // gutter after it. With the window at 16, sorts 100 wide and a gutter of 8, the sorts
            // take 16..116 and 124..224, and the search starts at 232.
            float x = gaucheFenetre;

            for (int i = 0; i < tris; i++)
            {
                g.tris[i] = Rect.MinMaxRect(x, hauteDeLaBande, x + profil.largeurTriGalerie,
                    basDeLaBande);
                g.toucherTris[i] = Agrandir(g.tris[i], profil.toucherRecherche);
                x = g.tris[i].xMax + profil.gouttiere;
            }

            // The search fills what is left up to finDuTitre. The long search starts at the
            // window's left edge, so it also covers the place of the sorts.
            g.recherche = Rect.MinMaxRect(x, hauteDeLaBande, finDuTitre, basDeLaBande);
            g.rechercheLongue = Rect.MinMaxRect(gaucheFenetre, hauteDeLaBande, finDuTitre, basDeLaBande);
            g.toucherRecherche = Agrandir(g.recherche, profil.toucherRecherche);

            g.fenetreGrille = MinMax(profil.fenetreGalerie);
            g.colonnes = profil.colonnesGalerie;
            g.carte = profil.carteGalerie;
            g.gouttiereGrille = profil.gouttiere;
            g.ecartRangees = profil.gouttiere;

            g.fiche = MinMax(profil.ficheGalerie);
            g.voir = MinMax(profil.voirGalerie);
            g.signaler = MinMax(profil.signalerGalerie);

            // The text anchors sit 28 in from the sheet's left, at the PartDuNom and
            // PartDeLOrigine fractions of its height.
            g.typeFiche = new Vector2(g.fiche.xMin + 28f,
                g.fiche.yMin + g.fiche.height * PartDuNom);
            g.parFiche = new Vector2(g.fiche.xMin + 28f,
                g.fiche.yMin + g.fiche.height * PartDeLOrigine);

            return g;
        }

        // ====================================================================
        //  Ce qui sert aux trois
        // ====================================================================

        public static float LargeurDeScene(float hauteurCreature)
        {
            // The value is rounded before it is clamped: 0.92 * 550 gives 506, while 0.92 * 600 =
            // 552 is capped at 540.
            return Mathf.Clamp(Mathf.Round(0.92f * hauteurCreature), 460f, 540f);
        }

        /// <summary>
        /// Une entrée du rail, deux pixels sous le début de son pas.
        /// </summary>
        static Rect EntreeDansLePas(float x0, float yDuPas)
        {
            // The entry is 256 wide, 12 in from the rail's left, and 72 high inside a 76 pas,
            // leaving 2 above and 2 below.
            float timide = yDuPas + 2f;
            return Rect.MinMaxRect(x0 + 12f, timide, x0 + 12f + 256f, timide + 72f);
        }

        public static float HauteurDuRail(int avant, int apres)
        {
            // The 136 covers the 20 top margin, the two 48 bands and the 20 bottom margin. Each
            // entry adds a 76 pas, and the 24 is the gap between the two groups.
            return 136f + (avant + apres) * 76f + 24f;
        }

        static Rect RechercheDansLaTete(Rect tete, float x1)
        {
            float milieu = tete.center.y;
            float droite = x1 - 20f;
            return Rect.MinMaxRect(droite - 400f, milieu - 24f, droite, milieu + 24f);
        }

        static void PoserLaGrille(float xp0, float x1, float haut, float bas,
            out Rect fenetre, out int colonnes, out Vector2 carte)
        {
            // La fenêtre est la largeur du panneau moins vingt de chaque
            // côté ; la carte a en hauteur 1,15 fois sa largeur.
            fenetre = Rect.MinMaxRect(xp0 + 20f, haut, x1 - 20f, bas);

            // ColonnesPour gets the window width, the 176 minimum card width and the 12 gutter.
            // The card width is the space left after the gutters, shared and floored, and its
            // height is 1.15 times that, rounded. With an 800 window and four columns: floor(764 /
            // 4) = 191 wide and round(219.65) = 220 high.
            float largeur = fenetre.width;
            colonnes = UI2GrilleToutVoir.ColonnesPour(largeur, 176f, 12f);

            float largeurDeCarte = Mathf.Floor((largeur - (colonnes - 1) * 12f) / colonnes);
            carte = new Vector2(largeurDeCarte, Mathf.RoundToInt(largeurDeCarte * 1.15f));
        }

        static Rect Ligne(float gauche, float droite, ref float y, float corps, float ecartApres)
        {
            // The height is 1.2 times the type size, rounded up. y moves past the row and its gap,
            // so successive calls stack rows downward.
            float hauteur = Mathf.Ceil(corps * 1.2f);
            Rect r = Rect.MinMaxRect(gauche, y, droite, y + hauteur);
            y = r.yMax + ecartApres;
            return r;
        }

        static Rect Agrandir(Rect r, float hauteurMin)
        {
            // The rect only grows, with half the shortfall added above and half below; the width
            // never changes. A 40-high rect with a minimum of 48 gains 4 on each side, while a
            // 60-high one stays as it is.
            float aAjouter = Mathf.Max(0f, hauteurMin - r.height) * 0.5f;
            return Rect.MinMaxRect(r.xMin, r.yMin - aAjouter, r.xMax, r.yMax + aAjouter);
        }

        public static Rect PlaqueAutour(float centreX, float y1, float largeurDuTexte)
        {
            // La plaque entoure le texte du crédit : deux cents de large au
            // moins, vingt-huit de marge de part et d'autre, de
            // quatre-vingt-seize à quarante-quatre au-dessus du bord.
            float largeur = Mathf.Max(200f, largeurDuTexte + 56f);
            // A 144 text gives the 200 minimum and a 300 text gives 356, always centred on
            // centreX.
            return Rect.MinMaxRect(
                centreX - largeur * 0.5f, y1 - 96f,
                centreX + largeur * 0.5f, y1 - 44f);
        }

        public static Rect SecondaireAGauche(float droite, float milieu, float largeurDuTexte)
        {
            // La largeur du texte plus soixante-quatre, avec un minimum de
            // deux cent vingt ; cinquante-six de haut.
            float largeur = Mathf.Max(220f, largeurDuTexte + 64f);
            // A 156 text gives the 220 minimum and a 200 text gives 264; the button ends at droite
            // and is centred on milieu.
            return Rect.MinMaxRect(droite - largeur, milieu - 28f, droite, milieu + 28f);
        }

        public static void InterieurDeCarte(Vector2 carte, out Rect art, out Rect blocTexte,
            out Rect coche, out Rect pointNouvelle)
        {
            // Le bloc du texte, soixante-douze de haut, à douze pixels du bas
            // et des côtés ; l'art au-dessus, à huit pixels des côtés.
            float largeur = carte.x;
            // The rectangles are local to the card, with its top-left at (0, 0). For a 191 by 220
            // card, the text block spans 12..179 across and 136..208 down, the art spans 8..183
            // across and 0..136 down, the 28-square check mark spans 153..181 by 10..38, and the
            // dot spans 12..24.
            float yBas = carte.y - 12f;

            blocTexte = Rect.MinMaxRect(12f, yBas - 72f, largeur - 12f, yBas);
            art = Rect.MinMaxRect(8f, 0f, largeur - 8f, blocTexte.yMin);

            coche = Rect.MinMaxRect(largeur - 10f - 28f, 10f, largeur - 10f, 38f);
            pointNouvelle = Rect.MinMaxRect(12f, 12f, 24f, 24f);
        }

        public static void InterieurDeCarteTelephone(out Rect art, out Rect blocTexte,
            out Rect coche, out Rect pointNouvelle)
        {
            // L'art centré en haut de la carte, le bloc du texte dessous, la
            // coche au coin haut droit et le point au coin haut gauche.
            UI2Clair.Creatures8.Profil profil = UI2Clair.Creatures8.Telephone;
            float largeur = profil.carte.x;
            float hauteur = profil.carte.y;

            // One inset sets the art's top and both of its sides, so the art sits as far from the
            // top as from each side. The text block keeps those sides and ends half an inset above
            // the card bottom. A 160-wide card with 120-wide art gives an inset of 20.
            float retrait = (largeur - profil.artDeCarte.x) * 0.5f;

            art = Rect.MinMaxRect(retrait, retrait,
                retrait + profil.artDeCarte.x, retrait + profil.artDeCarte.y);
            blocTexte = Rect.MinMaxRect(retrait, art.yMax, largeur - retrait,
                hauteur - retrait * 0.5f);

            // The check mark and the dot share retraitCoche as their inset, from the top-right and
            // top-left corners.
            coche = Rect.MinMaxRect(largeur - profil.retraitCoche - profil.tailleCoche,
                profil.retraitCoche, largeur - profil.retraitCoche,
                profil.retraitCoche + profil.tailleCoche);
            pointNouvelle = Rect.MinMaxRect(profil.retraitCoche, profil.retraitCoche,
                profil.retraitCoche + profil.diametrePointNouvelle,
                profil.retraitCoche + profil.diametrePointNouvelle);
        }

        static Rect MinMax(Vector4 v)
        {
            // The Vector4 is read as (xMin, yMin, xMax, yMax), not as a position and a size.
            return Rect.MinMaxRect(v.x, v.y, v.z, v.w);
        }
    }
}
