using System;

namespace SOLVEDEX.UI2
{
    /// <summary>Ce que la vitrine dit du habillage du personnage.</summary>
    public static class UI2AccordDeVitrine
    {
        public enum Vitrine
        {
            Chargement = 0,
            Assemblage = 1,
            Prete = 2,
            Erreur = 3,
            Piece = 4
        }

        /// <summary>Delai maxi de montage sur le patron (secondes).</summary>
        public const double AssemblageMaxiSecondes = 45.0;

        /// <summary>Delai maxi de demarrage (secondes).</summary>
        public const double DemarrageMaxiSecondes = 30.0;

        /// <summary>Seuil (heures) d'une echeance proche.</summary>
        public const double HeuresDEcheanceProche = 48.0;

        /// <summary>Ce que dit la vitrine selon le paquet, l'empreinte
        /// posee et les delais d'attente.</summary>
        public static Vitrine EtatDeLaVitrine(
            string attendu, string pose,
            UI2PaquetsDePersonnage.Etat etatDuPaquet,
            string empreintePosee, string empreinteServie,
            bool montageEnVol,
            double attenteDepuis, double pretDepuis, double maintenant)
        {
            // Without an expected outfit or a served fingerprint nothing can be matched, so this
            // is an error.
            if (string.IsNullOrEmpty(attendu) || string.IsNullOrEmpty(empreinteServie))
            {
                return Vitrine.Erreur;
            }
            bool meme = string.Equals(empreintePosee, empreinteServie,
                StringComparison.OrdinalIgnoreCase);
            // Ready needs both the expected outfit in place and the placed fingerprint equal to
            // the served one, compared without case; this check comes before package state so a
            // stale Refused state cannot hide a finished outfit.
            if (string.Equals(pose, attendu, StringComparison.OrdinalIgnoreCase) && meme)
            {
                return Vitrine.Prete;
            }
            if (etatDuPaquet == UI2PaquetsDePersonnage.Etat.Refuse)
            {
                return Vitrine.Erreur;
            }
            if (etatDuPaquet == UI2PaquetsDePersonnage.Etat.EnCours)
            {
                return Vitrine.Chargement;
            }
            // Pret cote catalogue, pose pas encore a l'empreinte servie.
            if (etatDuPaquet == UI2PaquetsDePersonnage.Etat.Pret && !meme)
            {
                return Vitrine.Erreur;
            }
            if (etatDuPaquet == UI2PaquetsDePersonnage.Etat.Pret)
            {
                // Le paquet est la mais le habillage ne prend pas : c'est
                // l'assemblage du patron, pas le telechargement.
                double maxi = montageEnVol ? 90.0 : AssemblageMaxiSecondes;
                return pretDepuis >= 0.0 && maintenant - pretDepuis >= maxi
                    ? Vitrine.Erreur : Vitrine.Assemblage;
            }
            // Any other package state falls back to the start timeout; a negative attenteDepuis
            // disables it.
            if (attenteDepuis >= 0.0 && maintenant - attenteDepuis >= DemarrageMaxiSecondes)
            {
                return Vitrine.Erreur;
            }
            return Vitrine.Chargement;
        }

        /// <summary>Heures restantes avant l'echeance d'un exemplaire,
        /// amendement compris. NaN pour un exemplaire qui ne nomme pas son
        /// echeance.</summary>
        public static double HeuresRestantes(UI2Creation.Dossier cible, double maintenantUnix)
        {
            if (cible == null || !cible.instantane.servi)
            {
                return double.NaN;
            }
            DateTime echeance;
            // The amendment's deadline takes precedence when both the amendment and its deadline
            // are served.
            if (cible.instantane.accord.servi && cible.instantane.accord.echeanceServie)
            {
                echeance = cible.instantane.accord.echeance;
            }
            else if (cible.instantane.echeanceServie)
            {
                echeance = cible.instantane.echeance;
            }
            else
            {
                return double.NaN;
            }
            // A non-UTC deadline is relabelled as UTC, not converted, so its clock value is read
            // as UTC.
            if (echeance.Kind != DateTimeKind.Utc)
            {
                echeance = DateTime.SpecifyKind(echeance, DateTimeKind.Utc);
            }
            // This is seconds left, not now. For example, a deadline at Unix 180000 with
            // maintenantUnix 7200 gives 172800 s, or 48 hours, and past deadlines come out
            // negative.
            double maintenant = (echeance - new DateTime(1970, 1, 1, 0, 0, 0,
                DateTimeKind.Utc)).TotalSeconds - maintenantUnix;
            return maintenant / 3600.0;
        }

        /// <summary>Terme du panonceau d'un ecart du contrat. Tout ecart
        /// sans terme precis est un ecart inconnu.</summary>
        public static string TermeDeLEcart(UI2CreationContrat.Ecart ecart)
        {
            switch (ecart)
            {
                case UI2CreationContrat.Ecart.DosRepeteLeDevant:
                    return "ui2_fa_ecart_dos";
                case UI2CreationContrat.Ecart.CouleurDifferente:
                    return "ui2_fa_ecart_couleur";
                case UI2CreationContrat.Ecart.DosDeLaPiece:
                    return "ui2_fa_ecart_dos_piece";
                case UI2CreationContrat.Ecart.SurfaceDeLaPiece:
                    return "ui2_fa_ecart_surface";
                default:
                    return "ui2_fa_ecart_inconnu";
            }
        }
    }

    public static class UI2RappelDAvis
    {
        public static bool RappelerSiNecessaire()
        {
            return false;
        }
    }
} // namespace SOLVEDEX.UI2
