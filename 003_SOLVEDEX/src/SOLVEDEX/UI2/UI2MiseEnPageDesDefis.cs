using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La mise en page des <i>Défis</i> en figures pures — aucun composant : des rectangles
    /// en coordonnées locales de la zone UI2, calculés à partir du profil PC ou téléphone.
    /// </summary>
    public static class UI2MiseEnPageDesDefis
    {
        /// <summary>Le nombre de cartes « Les autres défis » posées par la page.</summary>
        public const int CartesAutres = 2;

        /// <summary>
        /// La page, dans les coordonnées locales de la zone UI2. Sur le PC les boîtes du
        /// profil sont décalées de la position de la zone ; sur le téléphone elles sont
        /// prises telles quelles.
        /// </summary>
        public struct Page
        {
            public bool telephone;
            /// <summary>La page entière, en coordonnées locales de la zone.</summary>
            public Rect zone;
            public Rect retour;
            public Rect toucherRetour;
            public Rect toucheAvant;
            public Vector2 minuteur;
            public Rect teteDuPanneau;
            public Rect panneauDefis;
            /// <summary>Du haut du panneau des défis jusque sous la ligne d'expiration.</summary>
            public Rect panneauRetour;
            public Rect[] rangees;
            public float titreAutresY;
            public Rect[] cartesAutres;
            /// <summary>Vrai quand la dernière carte des autres défis dépasse le bas utile.</summary>
            public bool defile;
            public Rect passe;
            public Rect carteProchainObjet;
            public Rect voirLePasse;
            public Rect toucherVoirLePasse;
            /// <summary>Sept cases égales.</summary>
            public Rect[] jours;
            /// <summary>La case de réclamation de chaque jour.</summary>
            public Rect[] reclamerDesJours;
            public Vector2 expiration;
        }

        /// <summary>
        /// Calcule la page pour la zone donnée et le nombre de défis servis (de 1 à 4 rangées).
        /// </summary>
        public static Page Calculer(Rect zone, bool telephone, int defisServis = 3)
        {
            UI2Clair.Defis9.Profil p = telephone ? UI2Clair.Defis9.Telephone : UI2Clair.Defis9.Pc;
            // Le PC place ses boîtes par marges dans le croquis : on les ramène dans la zone.
            Vector2 dec = telephone
                ? Vector2.zero
                : new Vector2(zone.xMin - p.zone.x, zone.yMin - p.zone.y);
            Page pg = new Page();
            pg.telephone = telephone;
            // On the phone the page rectangle comes from the profile and the given zone is
            // ignored.
            pg.zone = telephone
                ? Rect.MinMaxRect(p.zone.x, p.zone.y, p.zone.z, p.zone.w)
                : zone;
            pg.retour = B(p.retour, dec);
            pg.toucherRetour = Toucher(pg.retour, p.toucher);
            pg.toucheAvant = B(p.toucheAvant, dec);
            // A zero timer position means absent and stays zero instead of being shifted.
            pg.minuteur = p.minuteur == Vector2.zero ? Vector2.zero : p.minuteur + dec;
            pg.teteDuPanneau = B(p.teteDuPanneau, dec);
            pg.panneauDefis = B(p.panneauDefis, dec);
            // Clamped to 1..4, so zero served still lays one row and the index n - 1 below is
            // valid.
            int n = Mathf.Clamp(defisServis, 1, 4);
            Rect premiere = B(p.premiereRangee, dec);
            pg.rangees = new Rect[n];
            for (int i = 0; i < n; i++)
            {
                pg.rangees[i] = new Rect(premiere.x, premiere.y + p.pasRangees * i, premiere.width, premiere.height);
            }
            // Le titre et les cartes des autres défis se calent sous la dernière rangée servie.
            float basDesRangees = pg.rangees[n - 1].yMax;
            pg.titreAutresY = basDesRangees + p.titreAutresSousLaRangee;
            pg.cartesAutres = new Rect[CartesAutres];
            for (int i = 0; i < CartesAutres; i++)
            {
                float y = basDesRangees + p.cartesAutresSousLaRangee + p.pasCartesAutres * i;
                pg.cartesAutres[i] = Rect.MinMaxRect(premiere.xMin, y, premiere.xMax, y + p.hauteurCarteAutre);
            }
            // Half a unit of tolerance keeps rounding from turning on scrolling.
            pg.defile = pg.cartesAutres[CartesAutres - 1].yMax > p.basUtile + dec.y + 0.5f;
            pg.passe = B(p.passe, dec);
            pg.carteProchainObjet = B(p.carteProchainObjet, dec);
            pg.voirLePasse = B(p.voirLePasse, dec);
            pg.toucherVoirLePasse = Toucher(pg.voirLePasse, p.toucher);
            // Sept cases de jour égales, à écart égal, sur la largeur du panneau moins ses marges.
            Rect premierJour = B(p.premierJour, dec);
            // The inset from the panel's left to the first day is used again on the right side.
            float insetPanneau = premierJour.xMin - pg.panneauDefis.xMin;
            // Gap is the sketch step minus the sketch width of the first day.
            float ecart = p.pasJours - (p.premierJour.z - p.premierJour.x);
            // Example: panel 700, inset 20, gap 10 gives (700 - 40 - 60) / 7, about 85.71 per day.
            float largeurJour = (pg.panneauDefis.width - 2f * insetPanneau - ecart * 6f) / 7f;
            pg.jours = new Rect[7];
            pg.reclamerDesJours = new Rect[7];
            for (int i = 0; i < 7; i++)
            {
                pg.jours[i] = new Rect(premierJour.x + (largeurJour + ecart) * i, premierJour.y,
                    largeurJour, premierJour.height);
                // The claim box is inset by reclamerDuJour.x on both sides; its top and bottom
                // come from the profile with only the vertical shift.
                pg.reclamerDesJours[i] = Rect.MinMaxRect(
                    pg.jours[i].xMin + p.reclamerDuJour.x, p.reclamerDuJour.y + dec.y,
                    pg.jours[i].xMax - p.reclamerDuJour.x, p.reclamerDuJour.w + dec.y);
            }
            pg.expiration = p.expiration + dec;
            // Le panneau de la série descend du haut du panneau des défis jusque sous l'expiration.
            pg.panneauRetour = Rect.MinMaxRect(pg.panneauDefis.xMin, pg.panneauDefis.yMin,
                pg.panneauDefis.xMax, pg.expiration.y + p.basDuRetour);
            return pg;
        }

        /// <summary>
        /// Pose les onglets des cadences côte à côte selon leurs largeurs mesurées ; sur le PC,
        /// rend aussi la touche qui les suit.
        /// </summary>
        public static Rect[] PoserLesCadences(float[] largeursMesurees, bool telephone,
            out Rect toucheApres)
        {
            UI2Clair.Defis9.Profil p = telephone ? UI2Clair.Defis9.Telephone : UI2Clair.Defis9.Pc;
            Rect[] onglets = new Rect[largeursMesurees != null ? largeursMesurees.Length : 0];
            float x = p.ongletX0;
            for (int i = 0; i < onglets.Length; i++)
            {
                // Negative measured widths clamp to zero width.
                onglets[i] = Rect.MinMaxRect(x, p.rangeeY0, x + Mathf.Max(0f, largeursMesurees[i]), p.rangeeY1);
                x = onglets[i].xMax + p.ecartOnglets;
            }
            // The phone, or no tabs, gives Rect.zero for the trailing key.
            toucheApres = telephone || onglets.Length == 0
                ? Rect.zero
                : Rect.MinMaxRect(x, p.rangeeY0, x + p.tailleDeTouche, p.rangeeY1);
            return onglets;
        }

        /// <summary>La zone de toucher d'une boîte, étirée en hauteur jusqu'à la taille de
        /// toucher du profil, autour de son centre.</summary>
        public static Rect ToucherDe(Rect boite, bool telephone)
        {
            return Toucher(boite, (telephone ? UI2Clair.Defis9.Telephone : UI2Clair.Defis9.Pc).toucher);
        }

        /// <summary>La place de l'anneau, centrée verticalement sur la rangée.</summary>
        public static Rect AnneauDeLaRangee(Rect rangee, bool telephone)
        {
            UI2Clair.Defis9.Profil p = telephone ? UI2Clair.Defis9.Telephone : UI2Clair.Defis9.Pc;
            return new Rect(rangee.xMin + p.anneauX - p.anneau * 0.5f,
                rangee.center.y - p.anneau * 0.5f, p.anneau, p.anneau);
        }

        /// <summary>La place de la jauge de la rangée, relative à son centre vertical.</summary>
        public static Rect JaugeDeLaRangee(Rect rangee, bool telephone)
        {
            UI2Clair.Defis9.Profil p = telephone ? UI2Clair.Defis9.Telephone : UI2Clair.Defis9.Pc;
            float c = rangee.center.y;
            return Rect.MinMaxRect(rangee.xMin + p.texteX, c + p.jaugeDessusC,
                rangee.xMin + p.jaugeX1, c + p.jaugeDessousC);
        }

        /// <summary>Une zone en quatre nombres du croquis, décalée ; une zone absente (tous à
        /// zéro) donne <c>Rect.zero</c>.</summary>
        private static Rect B(Vector4 v, Vector2 d)
        {
            // All four at zero means absent and stays Rect.zero rather than being shifted.
            return v == Vector4.zero ? Rect.zero : Rect.MinMaxRect(v.x + d.x, v.y + d.y, v.z + d.x, v.w + d.y);
        }

        /// <summary>Le centre est conservé : seule la hauteur grandit.</summary>
        private static Rect Toucher(Rect r, float hauteur)
        {
            // Zero-width boxes or ones already tall enough return unchanged. Example: height 30
            // with touch 44 grows 7 above and below.
            if (r.width <= 0f || hauteur <= r.height)
            {
                return r;
            }
            float c = r.center.y;
            return Rect.MinMaxRect(r.xMin, c - hauteur * 0.5f, r.xMax, c + hauteur * 0.5f);
        }
    }
}
