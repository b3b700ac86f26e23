using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le transposeur de mise en page : il prend les boites fixees sur l'image de reference
    /// du profil et pose chaque element a sa place en fonction du support reel.
    /// </summary>
    public static class UI2MiseEnPageDuProfil
    {
        /// <summary>Nombre de paliers de l'echelle figurative (Q2).</summary>
        public const int Paliers = 6;
        /// <summary>Nombre d'onglets principaux.</summary>
        public const int Onglets = 3;
        /// <summary>Nombre de modes du Top (Annuel, Mensuel, Hebdomadaire).</summary>
        public const int Modes = 3;

        /// <summary>Toutes les boites de la page, deja transposees sur CET ecran.</summary>
        public struct Page
        {
            public bool telephone;
            public Rect zone;

            public Rect retour;
            public Rect toucherRetour;
            public Rect toucheAvant;
            public Rect carte;
            public Rect personnaliser;
            public Rect toucherPersonnaliser;

            public Rect creature;
            /// <summary>Les pieds du corps : la ligne d'appui sur l'ile.</summary>
            public Vector2 pieds;
            public Rect statistiques;
            public Rect ligneClasse;

            public Rect historique;
            /// <summary>La bordure basse de l'ile, au-dessus de l'historique.</summary>
            public float basMaxDeLIle;
            public Rect fenetreHistorique;
            public Rect[] rangeesHistorique;

            public Rect heros;
            public Rect emblemeHeros;
            public Rect jaugeHeros;

            public Rect railEchelle;
            public Rect[] paliers;

            public Rect bande;

            public Rect top;
            public Rect enTeteTop;
            public Rect capitalesTop;
            public Rect fenetreTop;
            public Rect maLigne;
            public Rect[] rangeesTop;

            public Rect saison;
            public Rect carteRecompense;
            public Rect toucherEnSavoirPlus;

            public Rect panneauSucces;
            public Rect teteSucces;
            public Rect grille;
        }

        /// <summary>La page entiere sur cet ecran.</summary>
        public static Page Calculer(Rect zone, bool telephone)
        {
            UI2Clair.Profil9.Profil p = telephone ? UI2Clair.Profil9.Telephone : UI2Clair.Profil9.Pc;
            // On a phone the reference boxes are used as measured, with no shift; on PC every box
            // is moved by the offset between the real zone's top-left corner and the reference
            // zone's, so the layout keeps its size and only slides.
            Vector2 d = telephone
                ? Vector2.zero
                : new Vector2(zone.xMin - p.zone.x, zone.yMin - p.zone.y);

            Page page = new Page();
            page.telephone = telephone;
            // On a phone the page zone is the reference zone itself, not the zone passed in.
            page.zone = telephone ? MinMax(p.zone) : zone;

            page.retour = B(p.retour, d);
            // The touch area keeps the back button's width but grows to the profile's touch height
            // around its centre; a taller button is left as drawn.
            page.toucherRetour = Toucher(page.retour, p.toucher);
            page.toucheAvant = telephone
                ? Rect.zero
                : Carre(new Vector2(p.toucheAvant.x + d.x, p.toucheAvant.y + d.y), p.tailleDeTouche);
            page.carte = B(p.carte, d);
            page.personnaliser = B(p.personnaliser, d);
            page.toucherPersonnaliser = Toucher(page.personnaliser, p.toucher);

            page.creature = B(p.creature, d);
            page.pieds = new Vector2(page.creature.center.x, page.creature.yMax);
            page.statistiques = B(p.statistiques, d);
            page.ligneClasse = B(p.ligneClasse, d);

            page.historique = B(p.historique, d);
            // The island's lower border sits a fixed 24 units above the history box, so it moves
            // with the history when the page is shifted.
            page.basMaxDeLIle = page.historique.yMin - 24f; // mesure : transposee avec le reste
            page.rangeesHistorique = new Rect[p.rangeesHistorique];
            Rect rh = B(p.rangeeHistorique, d);
            for (int i = 0; i < page.rangeesHistorique.Length; i++)
            {
                // Each row is the first row moved down by one step per index, e.g. with a step of
                // 40 the third row (i = 2) sits 80 below the first.
                page.rangeesHistorique[i] = Decaler(rh, p.pasHistorique * i);
            }
            // The window spans from the first row's top to the last row's bottom; it assumes at
            // least one history row, since an empty array would index -1 and throw.
            page.fenetreHistorique = Rect.MinMaxRect(rh.xMin, rh.yMin, rh.xMax, page.rangeesHistorique[page.rangeesHistorique.Length - 1].yMax);

            page.heros = B(p.heros, d);
            page.emblemeHeros = Carre(new Vector2(p.emblemeHeros.x + d.x, p.emblemeHeros.y + d.y), p.tailleEmblemeHeros);
            page.jaugeHeros = B(p.jaugeHeros, d);

            page.railEchelle = B(p.railEchelle, d);
            page.paliers = new Rect[Paliers];
            for (int i = 0; i < Paliers; i++)
            {
                // Rungs are squares centred along one horizontal line, one ladder step apart, e.g.
                // with a step of 100 the sixth rung's centre is 500 to the right of the first.
                page.paliers[i] = Carre(
                    new Vector2(p.premierPalier.x + d.x + p.pasEchelle * i, p.premierPalier.y + d.y),
                    p.tailleEchelle);
            }

            // A band whose right edge is not past its left edge is treated as absent and gives an
            // empty rectangle.
            page.bande = p.bande.z > p.bande.x ? B(p.bande, d) : Rect.zero;

            page.top = B(p.top, d);
            page.enTeteTop = B(p.enTeteTop, d);
            page.capitalesTop = B(p.capitalesTop, d);
            page.fenetreTop = B(p.fenetreTop, d);
            page.maLigne = B(p.maLigne, d);
            // Sur l'ecran etroit le Top compte une rangee de plus, soumise a la meme regle
            // que les autres.
            int rangsTop = p.rangeesTop + (telephone ? 1 : 0);
            page.rangeesTop = new Rect[rangsTop];
            for (int i = 0; i < rangsTop; i++)
            {
                // Top rows are rebuilt from the shifted window rather than shifted themselves,
                // each exactly one step tall and as wide as the window, so rows touch without
                // gaps.
                float y0 = page.fenetreTop.yMin + p.pasTop * i;
                page.rangeesTop[i] = Rect.MinMaxRect(page.fenetreTop.xMin, y0, page.fenetreTop.xMax, y0 + p.pasTop);
            }

            page.saison = B(p.saison, d);
            page.carteRecompense = B(p.carteRecompense, d);
            // The "learn more" touch square is placed from the unshifted reference values, which
            // is only right because phones use no shift; on PC it is always empty.
            page.toucherEnSavoirPlus = telephone
                ? Rect.MinMaxRect(
                    p.enSavoirPlus.x,
                    // La touche suit le bouton, sans sortir du bas de la saison.
                    Mathf.Min(p.enSavoirPlus.y - p.toucher * 0.5f, page.saison.yMax - p.toucher),
                    p.enSavoirPlus.x + p.toucher,
                    Mathf.Min(p.enSavoirPlus.y + p.toucher * 0.5f, page.saison.yMax))
                : Rect.zero;

            page.panneauSucces = B(p.panneauSucces, d);
            page.teteSucces = B(p.teteSucces, d);
            page.grille = B(p.grille, d);
            return page;
        }

        /// <summary>
        /// Pose les onglets a partir des largeurs des textes que l'appelant a mesurees.
        /// La premiere case commence a ongletX0 et les autres la suivent, sur la rangee
        /// unique. Hors telephone, renvoie aussi la touche qui suit la derniere case.
        /// </summary>
        public static Rect[] PoserLesOnglets(float[] largeursMesurees, bool telephone, out Rect toucheApres)
        {
            UI2Clair.Profil9.Profil p = telephone ? UI2Clair.Profil9.Telephone : UI2Clair.Profil9.Pc;
            Rect[] onglets = new Rect[largeursMesurees != null ? largeursMesurees.Length : 0];
            float x = p.ongletX0;
            for (int i = 0; i < onglets.Length; i++)
            {
                // Negative measured widths are clamped to zero so a bad measure cannot flip a tab;
                // a null width array gives no tabs.
                onglets[i] = Rect.MinMaxRect(x, p.rangeeY0, x + Mathf.Max(0f, largeursMesurees[i]), p.rangeeY1);
                // The next tab starts one tab gap after this one's right edge.
                x = onglets[i].xMax + p.ecartOnglets;
            }
            // Apres la derniere case, centree sur la rangee.
            toucheApres = telephone || onglets.Length == 0
                ? Rect.zero
                : Carre(new Vector2(onglets[onglets.Length - 1].xMax + p.ecartOnglets + p.tailleDeTouche * 0.5f,
                    (p.rangeeY0 + p.rangeeY1) * 0.5f), p.tailleDeTouche);
            return onglets;
        }

        /// <summary>La zone a toucher d'une boite, a la hauteur de touche du support.</summary>
        public static Rect ToucherDe(Rect boite, bool telephone)
        {
            UI2Clair.Profil9.Profil p = telephone ? UI2Clair.Profil9.Telephone : UI2Clair.Profil9.Pc;
            return Toucher(boite, p.toucher);
        }

        /// <summary>
        /// Les modes du Top : un par texte, en cases egales quand la ligne a ses colonnes,
        /// sinon alignes a droite, serres d'abord.
        /// </summary>
        public static Rect[] PoserLesModes(float[] largeursDuTexte, bool telephone)
        {
            UI2Clair.Profil9.Profil p = telephone ? UI2Clair.Profil9.Telephone : UI2Clair.Profil9.Pc;
            int n = largeursDuTexte != null ? largeursDuTexte.Length : 0;
            Rect[] modes = new Rect[n];
            // A positive left column start switches to equal cells; zero or less means the row has
            // no fixed columns.
            if (p.modesX0 > 0f && n > 0)
            {
                // Cases de largeur egale : la ligne occupe toujours la meme bande, le haut du
                // panneau n'a pas a bouger d'un mode a l'autre.
                float l = (p.modesX1 - p.modesX0 - p.ecartModes * (n - 1)) / n;
                for (int i = 0; i < n; i++)
                {
                    float x = p.modesX0 + i * (l + p.ecartModes);
                    modes[i] = Rect.MinMaxRect(x, p.modesY0, x + l, p.modesY1);
                }
                return modes;
            }
            // Aucune colonne fixee pour cette ligne : alignement a droite.
            float droite = p.modesX1;
            // Laid out from the last mode leftwards so the row stays flush with the right edge
            // whatever the text widths.
            for (int i = n - 1; i >= 0; i--)
            {
                // Each mode is its text width plus padding on both sides.
                float l = Mathf.Max(0f, largeursDuTexte[i]) + 2f * p.rembourrageMode;
                modes[i] = Rect.MinMaxRect(droite - l, p.modesY0, droite, p.modesY1);
                droite = modes[i].xMin - p.ecartModes;
            }
            return modes;
        }

        /// <summary>
        /// Vrai quand le premier mode ne passe pas sous le bord gauche du panneau.
        /// </summary>
        public static bool LesModesTiennent(Rect[] modes, float bordGauche)
        {
            // Checks only the leftmost mode, which is enough because right-aligned modes are
            // placed from right to left; the 0.01 slack absorbs float rounding.
            return modes == null || modes.Length == 0 || modes[0].xMin >= bordGauche - 0.01f;
        }

        /// <summary>La carte de succes i, posees deux par rangee.</summary>
        public static Rect CarteDeSucces(int index, bool telephone, Rect zone)
        {
            UI2Clair.Profil9.Profil p = telephone ? UI2Clair.Profil9.Telephone : UI2Clair.Profil9.Pc;
            Vector2 d = telephone
                ? Vector2.zero
                : new Vector2(zone.xMin - p.zone.x, zone.yMin - p.zone.y);
            Rect premiere = B(p.premiereCarteDeSucces, d);
            // Even indices go in the left column, odd in the right; each pair of cards goes down
            // by one step, e.g. index 5 is column 1, row 2.
            int colonne = index % 2;
            int ligne = index / 2;
            float x = premiere.xMin + colonne * (premiere.width + p.gouttiereSucces);
            float y = premiere.yMin + ligne * p.pasSucces;
            return Rect.MinMaxRect(x, y, x + premiere.width, y + premiere.height);
        }

        /// <summary>
        /// La zone de la carte qui prend les clics : la carte, retraits du profil appliques.
        /// </summary>
        public static Rect ReclamerDansLaCarte(Rect carte, bool telephone)
        {
            UI2Clair.Profil9.Profil p = telephone ? UI2Clair.Profil9.Telephone : UI2Clair.Profil9.Pc;
            Vector4 r = p.reclamerDansLaCarte;
            // The fourth inset is measured down from the card's top, not in from its bottom, so it
            // sets the clickable area's height.
            return Rect.MinMaxRect(carte.xMin + r.x, carte.yMin + r.y, carte.xMax - r.z, carte.yMin + r.w);
        }

        /// <summary>
        /// La tranche coloree d'une rangee du Top : la rangee, retiree en haut et en bas.
        /// </summary>
        public static Rect DessinDeRangeeTop(Rect cible, bool telephone)
        {
            UI2Clair.Profil9.Profil p = telephone ? UI2Clair.Profil9.Telephone : UI2Clair.Profil9.Pc;
            float t = p.retraitRangeeTop;
            return Rect.MinMaxRect(cible.xMin, cible.yMin + t, cible.xMax, cible.yMax - t);
        }

        /// <summary>Le disque du personnage dans son embleme, sans bord (P.15).</summary>
        public static Rect DisqueCourant(Rect embleme, bool telephone)
        {
            UI2Clair.Profil9.Profil p = telephone ? UI2Clair.Profil9.Telephone : UI2Clair.Profil9.Pc;
            float t = p.disqueCourant;
            // A zero or negative disc size gives no disc.
            return t > 0f ? Carre(embleme.center, t) : Rect.zero;
        }

        /// <summary>L'axe X du pion courant du heros sur l'echelle.</summary>
        public static float PositionSurLEchelle(Page page, int indice, float partVersLeSuivant)
        {
            // A negative index or a page without rungs puts the piece at the start of the rail.
            if (indice < 0 || page.paliers == null || page.paliers.Length == 0)
            {
                return page.railEchelle.xMin;
            }
            // Indices past the last rung stay on the last rung; the share towards the next rung is
            // clamped to 0..1 and ignored on the last rung.
            indice = Mathf.Min(indice, page.paliers.Length - 1);
            float x = page.paliers[indice].center.x;
            if (indice + 1 < page.paliers.Length)
            {
                x += Mathf.Clamp01(partVersLeSuivant) * (page.paliers[indice + 1].center.x - x);
            }
            // The piece never goes past the rail's right end.
            return Mathf.Min(x, page.railEchelle.xMax);
        }

        /// <summary>
        /// La boite du "Toi" : centree sur centreX, gardee dans la largeur du heros, a la
        /// hauteur de bulle du profil.
        /// </summary>
        public static Rect BulleToi(Page page, float centreX, float largeur, bool telephone)
        {
            UI2Clair.Profil9.Profil p = telephone ? UI2Clair.Profil9.Telephone : UI2Clair.Profil9.Pc;
            // The offset between the hero box's real and reference top is used to shift the
            // bubble's reference heights.
            float bas = page.heros.yMin - p.heros.y;
            // The bubble is kept inside the hero's width; if it is wider than the hero, Clamp
            // gives the hero's left edge.
            float x = Mathf.Clamp(centreX - largeur * 0.5f, page.heros.xMin, page.heros.xMax - largeur);
            return Rect.MinMaxRect(x, p.bulleY0 + bas, x + largeur, p.bulleY1 + bas);
        }

        private static Rect MinMax(Vector4 v)
        {
            return Rect.MinMaxRect(v.x, v.y, v.z, v.w);
        }

        private static Rect B(Vector4 v, Vector2 d)
        {
            // An all-zero reference box means the element is absent and stays empty instead of
            // being moved by the shift.
            return v == Vector4.zero ? Rect.zero : Rect.MinMaxRect(v.x + d.x, v.y + d.y, v.z + d.x, v.w + d.y);
        }

        private static Rect Decaler(Rect r, float dy)
        {
            return new Rect(r.x, r.y + dy, r.width, r.height);
        }

        private static Rect Carre(Vector2 centre, float taille)
        {
            return taille > 0f ? new Rect(centre.x - taille * 0.5f, centre.y - taille * 0.5f, taille, taille) : Rect.zero;
        }

        /// <summary>Ce qu'on TOUCHE d'un bouton qu'on DESSINE plus bas que le pouce.</summary>
        private static Rect Toucher(Rect r, float hauteur)
        {
            // Boxes with no width, or already at least as tall as the touch height, are returned
            // unchanged.
            if (r.width <= 0f || hauteur <= r.height)
            {
                return r;
            }
            float y = r.center.y;
            return Rect.MinMaxRect(r.xMin, y - hauteur * 0.5f, r.xMax, y + hauteur * 0.5f);
        }
    }
}
