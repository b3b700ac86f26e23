using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Façade du domaine servi Prestige + Passe de saison : paliers, récompenses,
    /// défis et succès. Les réclamations servies sont ordonnées au serveur ; sans
    /// état servi, un repli de démonstration est rendu.
    /// </summary>
    public static class UI2Progression
    {
        #region Prestige servi

        /// <summary>Tag de diagnostic des paliers de Prestige du serveur.</summary>
        public const string PrestigeServeurTag = "UI2_PASSE_PRESTIGE_SERVEUR";

        /// <summary>Raison de refus locale : le XP n'a pas encore atteint le palier.</summary>
        public const string RaisonPrestigeNonAtteint = "prestige_not_reached";

        /// <summary>Raison de refus locale : le palier n'identifie pas un palier servi.</summary>
        public const string RaisonPrestigeInconnu = "unknown_prestige_level";

        /// <summary>Code serveur : aucune saison active.</summary>
        public const string RaisonAucuneSaison = "no_active_season";

        /// <summary>Capacité UI2 du passe de saison.</summary>
        public const string CapabilitePasse = "season_pass";

        /// <summary>Capacité UI2 de l'achat du passe premium.</summary>
        public const string CapabilitePassePremium = "season_pass_premium";

        public const int XpParPalier = 2400;
        public const int XpDeDepartDansLePalier = 1250;
        public const int PalierDeDepart = 12;
        public const int PremierPalierDeLaPageNominale = 10;
        public const int PaliersParPage = 5;
        public const int DernierPalierDeLaPageNominale = 14;
        public const string PageChangeeTag = "UI2_PASSE_PAGE";
        public const string PageSaturneeTag = "UI2_PASSE_PAGE_SATUREE";
        public const int PaliersDeLaSaisonDeDemonstration = 30;
        public const string TermeSansSaison = "ui2_saison_aucune";
        public const string OctroiRefuseTag = "UI2_PASSE_OCTROI_REFUSE";
        public const string PasseServeurTag = "UI2_PASSE_SERVEUR";
        public const string DefiServeurTag = "UI2_DEFI_SERVEUR";

        /// <summary>
        /// Les paliers de Prestige tels que servis dans l'état (en cours, atteints,
        /// déjà réclamés). Vide avant le 1er snapshot ou si le Prestige n'est pas
        /// servi.
        /// </summary>
        public static System.Collections.Generic.IList<PalierDePrestige> PaliersDePrestige
        {
            get
            {
                UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;

                if (snapshot == null || !snapshot.PrestigeServi)
                {
                    // Returns an empty list rather than null, so callers can read Count with no
                    // snapshot.
                    return System.Array.Empty<PalierDePrestige>();
                }

                return snapshot.Prestige;
            }
        }

        /// <summary>
        /// L'XP de saison servi par le fournisseur ; 0 sans fournisseur ni état.
        /// </summary>
        public static int XpDeSaisonServie
        {
            get
            {
                ResumePasse passe;

                if (Fournisseur == null || !Fournisseur.TryLirePasse(out passe))
                {
                    return 0;
                }

                return passe.xp;
            }
        }

        /// <summary>
        /// Le motif par lequel le serveur refuserait de verser ce palier : présumé,
        /// l'état servi peut avoir changé d'ici sa réponse. Vide si le versement
        /// est demandable ; le refus tombe côté serveur sinon.
        /// </summary>
        public static string JugerLePrestige(PalierDePrestige palier)
        {
            // Levels below 1 cannot be served levels. The checks run in order: unknown level,
            // already claimed, then not reached.
            if (palier.niveau < 1)
            {
                return RaisonPrestigeInconnu;
            }

            if (palier.reclame)
            {
                return "already_claimed";
            }

            if (!palier.atteint)
            {
                return RaisonPrestigeNonAtteint;
            }

            return string.Empty;
        }

        /// <summary>
        /// Demande au serveur de verser ce palier de Prestige.
        /// </summary>
        public static void DemanderLePrestige(PalierDePrestige palier,
            System.Action<VerdictDePalier> fini)
        {
            string present = JugerLePrestige(palier);
            if (!string.IsNullOrEmpty(present))
            {
                // A local refusal is not retryable; only a missing client gives a retryable
                // verdict.
                RendrePrestige(fini, VerdictDePalier.Refus(present, false));
                return;
            }

            UI2BackendClient client = UI2BackendClient.Courant;

            if (client == null)
            {
                Debug.LogWarning("[BBBUI2] UI2_PASSE_PRESTIGE_SERVEUR niveau="
                    + palier.niveau + " raison=aucun-client"
                    + " consequence=aucune-reclamation");
                RendrePrestige(fini, VerdictDePalier.Refus(RaisonPasseHorsLigne, true));
                return;
            }

            client.ReclamerUnPrestige(palier.niveau, fini);
        }

        static void RendrePrestige(System.Action<VerdictDePalier> fini,
            VerdictDePalier verdict)
        {
            if (fini != null)
            {
                fini(verdict);
            }
        }

        #endregion

        #region Passe de saison servie

        /// <summary>
        /// Fournisseur posé par la branche backend ; null = images de développement.
        /// </summary>
        public static IUI2ProgressionProvider Fournisseur
        {
            get;
            private set;
        }

        /// <summary>
        /// Pose le fournisseur (appelée par la branche backend UI2 ; null = retour
        /// aux images de développement).
        /// </summary>
        public static void Installer(IUI2ProgressionProvider fournisseur)
        {
            Fournisseur = fournisseur;
        }

        static bool TryLirePasse(out ResumePasse passe)
        {
            passe = default(ResumePasse);
            // Served state counts only if it has at least one tier and a non-negative current
            // tier; otherwise every caller falls back to the demo values or to zero.
            return Fournisseur != null
                && Fournisseur.TryLirePasse(out passe)
                && passe.totalPaliers > 0
                && passe.palierCourant >= 0;
        }

        /// <summary>
        /// Vrai si la saison servie est celle nommée dans une réponse du serveur :
        /// aucun état servi, un état chargé pour une autre saison ou une identité
        /// qui diffère font qu'une réponse ne s'applique pas.
        /// </summary>
        public static bool EstLaSaisonServie(string saisonId)
        {
            string servie = SaisonServieId;
            // An empty served identity never matches, so with no served state every reply is
            // ignored. Only the incoming id is trimmed; SaisonServieId is already trimmed.
            return servie.Length > 0
                && !string.IsNullOrWhiteSpace(saisonId)
                && string.Equals(servie, saisonId.Trim(),
                    System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Premier palier de la page de 5 affichée. Au départ : 10 (la page
        /// centrée sur le palier courant 12).
        /// </summary>
        public static int PremierPalierVisible
        {
            get
            {
                return premierPalierAffiche;
            }
        }

        /// <summary>
        /// Dernier palier de la page de 5 affichée.
        /// </summary>
        public static int DernierPalierVisible
        {
            get
            {
                return premierPalierAffiche + PaliersParPage - 1;
            }
        }

        /// <summary>
        /// Premier palier accessible en défilement, borne basse fixe : le palier 1.
        /// </summary>
        public static int PremierPalierMini
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Premier palier maximal atteignable en défilement : la dernière page
        /// complète de la saison servie. Demo sans état serveur : 26 (la page
        /// 26..30 de la saison de référence).
        /// </summary>
        public static int PremierPalierMaxi
        {
            get
            {
                // The last full page starts 4 tiers before the end: with 30 tiers, 30 - 5 + 1 =
                // 26. With fewer than 5 tiers, or 0 with no data, the result stays at tier 1.
                return Mathf.Max(PremierPalierMini, PalierMaxDeSaison - PaliersParPage + 1);
            }
        }

        /// <summary>
        /// Vrai si la page affichée peut reculer d'un cran.
        /// </summary>
        public static bool PeutReculerDePage
        {
            get
            {
                return premierPalierAffiche > PremierPalierMini;
            }
        }

        /// <summary>
        /// Vrai si la page affichée peut avancer d'un cran.
        /// </summary>
        public static bool PeutAvancerDePage
        {
            get
            {
                return premierPalierAffiche < PremierPalierMaxi;
            }
        }

        /// <summary>
        /// Déplace la page affichée de autant de fois 5 paliers (négatif : vers les
        /// paliers faibles), bornée dans [PremierPalierMini, PremierPalierMaxi].
        /// </summary>
        /// <returns>Vrai si la page a effectivement changé.</returns>
        public static bool DecalerLaPage(int pages)
        {
            int precedent = premierPalierAffiche;

            // The clamp stops the page at either end, so a request for several pages that
            // overshoots the end lands on the last page instead of being refused.
            premierPalierAffiche = Mathf.Clamp(premierPalierAffiche + pages * PaliersParPage,
                PremierPalierMini, PremierPalierMaxi);

            // Returns false and logs nothing when the clamp leaves the page where it was, for
            // example when asking for the next page while already on the last one.
            if (premierPalierAffiche == precedent)
            {
                return false;
            }

            Debug.Log("[BBBUI2] UI2_PASSE_PAGE de=" + precedent + " a=" + premierPalierAffiche
                + " fenetre=" + premierPalierAffiche + ".." + DernierPalierVisible);
            return true;
        }

        /// <summary>
        /// Revient à la page centrée sur le palier courant du joueur.
        /// </summary>
        public static void RevenirALaPageDuJoueur()
        {
            ResumePasse passe;

            if (TryLirePasse(out passe))
            {
                // Centres the five-tier page on the current tier: (5 - 1) / 2 = 2 tiers before it.
                // Current tier 12 gives the page 10..14. The clamp keeps pages near the start or
                // end of the season full.
                premierPalierAffiche = Mathf.Clamp(passe.palierCourant - (PaliersParPage - 1) / 2,
                    PremierPalierMini, PremierPalierMaxi);
                return;
            }

            premierPalierAffiche = PremierPalierDeLaPageNominale;
        }

        /// <summary>
        /// Crédite localement de l'XP de saison (repli de démonstration). Refusé
        /// pour un montant nul ou négatif, ou sans données peuplées.
        /// </summary>
        public static bool CrediterDeLXpDeSaison(int montant)
        {
            if (montant <= 0 || !UI2Stubs.DonneesPeuplees)
            {
                return false;
            }

            int palierAvant = PalierCourant;
            xpGagnee += montant;

            Debug.Log("[BBBUI2] UI2_OCTROI xp=+" + montant + " palier=" + PalierCourant
                + " dansLePalier=" + XpDansLePalier + "/" + XpParPalier);

            if (PalierCourant > palierAvant)
            {
                Debug.Log("[BBBUI2] UI2_PASSE_PALIER_MONTE de=" + palierAvant
                    + " a=" + PalierCourant);
            }

            return true;
        }

        /// <summary>
        /// XP total de la demo de saison : 1250 XP de départ dans le palier
        /// + l'XP déjà octroyé localement.
        /// </summary>
        public static int XpDeSaison
        {
            get
            {
                if (!UI2Stubs.DonneesPeuplees)
                {
                    return 0;
                }

                return XpDeDepartDansLePalier + xpGagnee;
            }
        }

        static int xpGagnee;

        /// <summary>
        /// Palier courant : l'état servi s'il existe, sinon le palier 12 plus un
        /// palier tous les 2400 XP, plafonné au palier 14 (fin de la page nominale).
        /// </summary>
        public static int PalierCourant
        {
            get
            {
                ResumePasse passe;

                if (TryLirePasse(out passe))
                {
                    return passe.palierCourant;
                }

                if (!UI2Stubs.DonneesPeuplees)
                {
                    return 0;
                }

                // Demo fallback: 1250 starting XP gives 12 + 0 = 12; after crediting 1150 XP the
                // total is 2400, giving tier 13; at 4800 or more the tier would pass 14 and is
                // capped there.
                int palier = PalierDeDepart + (XpDeSaison / XpParPalier);
                return palier <= DernierPalierDeLaPageNominale
                    ? palier
                    : DernierPalierDeLaPageNominale;
            }
        }

        /// <summary>
        /// XP dans le palier courant, 0..2400. Au-delà du palier plafond le
        /// résidu du XP total est masqué : la jauge reste pleine.
        /// </summary>
        public static int XpDansLePalier
        {
            get
            {
                ResumePasse passe;

                if (TryLirePasse(out passe))
                {
                    return Mathf.Max(0, passe.xpDansLePalier);
                }

                if (!UI2Stubs.DonneesPeuplees)
                {
                    return 0;
                }

                // Repeats the tier computation from PalierCourant without the cap, so the
                // saturated case is detected before the modulo would show a partial gauge on the
                // capped tier. Example: 5000 XP gives 12 + 2 = 14, which is not over 14, so the
                // gauge shows 5000 % 2400 = 200.
                if (PalierDeDepart + (XpDeSaison / XpParPalier)
                    > DernierPalierDeLaPageNominale)
                {
                    Debug.LogWarning("[BBBUI2] UI2_PASSE_PAGE_SATUREE xp=" + XpDeSaison
                        + " palier=" + DernierPalierDeLaPageNominale
                        + " consequence=jauge-pleine (page de saison suivante inexistante)");
                    return XpParPalier;
                }

                // Example: 1250 XP gives 1250 of 2400 in the tier, about 0.52 of the gauge.
                return XpDeSaison % XpParPalier;
            }
        }

        /// <summary>
        /// XP nécessaires pour le palier suivant : l'état servi s'il existe, sinon
        /// 2400.
        /// </summary>
        public static int XpPourLePalier
        {
            get
            {
                ResumePasse passe;

                if (!TryLirePasse(out passe))
                {
                    return XpParPalier;
                }

                return Mathf.Max(0, passe.xpPourLePalier);
            }
        }

        /// <summary>
        /// Avancement du palier courant, 0..1 (jauge). Une borne servie à 0 donne 0.
        /// </summary>
        public static float ProgressionDuPalier
        {
            get
            {
                ResumePasse passe;

                if (TryLirePasse(out passe))
                {
                    // A served XP target of zero or less would divide by zero, so the gauge shows
                    // empty instead.
                    if (passe.xpPourLePalier <= 0)
                    {
                        return 0f;
                    }

                    return Mathf.Clamp01((float)passe.xpDansLePalier / passe.xpPourLePalier);
                }

                if (!UI2Stubs.DonneesPeuplees)
                {
                    return 0f;
                }

                return XpDansLePalier / (float)XpParPalier;
            }
        }

        /// <summary>
        /// Palier maximal de la saison servie ; 30 pour la démo, 0 sans état
        /// servi ni données peuplées.
        /// </summary>
        public static int PalierMaxDeSaison
        {
            get
            {
                ResumePasse passe;

                if (TryLirePasse(out passe))
                {
                    return passe.totalPaliers;
                }

                if (!UI2Stubs.DonneesPeuplees)
                {
                    return 0;
                }

                return PaliersDeLaSaisonDeDemonstration;
            }
        }

        /// <summary>
        /// Avancement de la saison entière, 0..1 (palier courant + fraction du
        /// palier en cours, rapportés au palier maximal).
        /// </summary>
        public static float ProgressionDeSaison
        {
            get
            {
                if (PalierMaxDeSaison <= 0)
                {
                    return 0f;
                }

                // Adds the fraction of the current tier to the tier number before dividing.
                // Example: demo tier 12 with gauge 0.52 over 30 tiers gives about 0.42.
                return Mathf.Clamp01((PalierCourant + ProgressionDuPalier) / PalierMaxDeSaison);
            }
        }

        /// <summary>
        /// Le nom de la saison servie, trimé ; vide sans état serveur ou quand
        /// aucune saison n'est en cours.
        /// </summary>
        public static string NomDeLaSaison
        {
            get
            {
                bool aucune;
                string nom;

                if (!TryLireLEtatDeSaison(out aucune, out nom) || aucune
                    || string.IsNullOrWhiteSpace(nom))
                {
                    return string.Empty;
                }

                return nom.Trim();
            }
        }

        static bool TryLireLEtatDeSaison(out bool aucuneSaisonEnCours, out string nom)
        {
            aucuneSaisonEnCours = false;
            nom = string.Empty;
            return Fournisseur != null
                && Fournisseur.TryLireLEtatDeSaison(out aucuneSaisonEnCours, out nom);
        }

        /// <summary>
        /// L'état du nom de saison : indisponible si le domaine l'est ou si rien
        /// n'est posé, en attente pendant le chargement, aucune saison si l'état
        /// le déclare, nommée sinon.
        /// </summary>
        public static EtatDuNomDeSaison EtatDuNom
        {
            get
            {
                if (UI2EtatsDeDomaine.Indisponible("season"))
                {
                    return EtatDuNomDeSaison.Indisponible;
                }

                if (UI2EtatsDeDomaine.EnChargement("season"))
                {
                    return EtatDuNomDeSaison.EnAttente;
                }

                bool aucune;
                string nom;

                if (!TryLireLEtatDeSaison(out aucune, out nom))
                {
                    return EtatDuNomDeSaison.Indisponible;
                }

                if (aucune)
                {
                    return EtatDuNomDeSaison.Aucune;
                }

                if (!string.IsNullOrWhiteSpace(nom))
                {
                    return EtatDuNomDeSaison.Nommee;
                }

                // L'état est posé sans nom ni indication "aucune saison".
                return EtatDuNomDeSaison.Indisponible;
            }
        }

        /// <summary>
        /// Le nom de la saison tel que l'écran l'affiche : le nom servi, le terme
        /// localisé "aucune saison", "…" en attente, "—" sinon.
        /// </summary>
        public static string NomDeLaSaisonAffiche
        {
            get
            {
                switch (EtatDuNom)
                {
                    case EtatDuNomDeSaison.Nommee:
                        return NomDeLaSaison;

                    case EtatDuNomDeSaison.Aucune:
                        return UI2Strings.Resolve(TermeSansSaison,
                            UI2Strings.CurrentLanguageCode(), string.Empty);

                    case EtatDuNomDeSaison.EnAttente:
                        return "…";

                    default:
                        return "—";
                }
            }
        }

        /// <summary>
        /// Jours restants avant la fin de la saison servie. Le repli local
        /// conserve le compte de la demo.
        /// </summary>
        public static int JoursRestants
        {
            get
            {
                ResumePasse passe;

                if (!TryLirePasse(out passe))
                {
                    if (!UI2Stubs.DonneesPeuplees)
                    {
                        return 0;
                    }

                    // The demo keeps a fixed count of 24 days.
                    return 24;
                }

                return passe.joursRestants;
            }
        }

        /// <summary>
        /// Prix du Pass Premium servi ; 0 sans état serveur.
        /// </summary>
        public static int PrixDuPassePremium
        {
            get
            {
                ResumePasse passe;

                if (!TryLirePasse(out passe))
                {
                    return 0;
                }

                return passe.prixPassePremium;
            }
        }

        /// <summary>
        /// Vrai si le joueur a déjà le Pass Premium de la saison servie (le contrat).
        /// </summary>
        public static bool PassePremiumPossede
        {
            get
            {
                ResumePasse passe;

                return TryLirePasse(out passe) && passe.passePremiumPossede;
            }
        }

        /// <summary>
        /// Vrai si le serveur ouvre l'achat du Pass Premium ; faux sans état serveur.
        /// </summary>
        public static bool AchatDuPasseOuvert
        {
            get
            {
                ResumePasse passe;

                return TryLirePasse(out passe) && passe.achatOuvert;
            }
        }

        /// <summary>
        /// Les paliers de la page affichée, dans l'ordre croissant. Sans état
        /// servi ni données peuplées, la liste reste vide.
        /// </summary>
        public static System.Collections.Generic.IList<int> PaliersVisibles
        {
            get
            {
                System.Collections.Generic.List<int> paliers =
                    new System.Collections.Generic.List<int>();

                ResumePasse passe;

                if (!TryLirePasse(out passe) && !UI2Stubs.DonneesPeuplees)
                {
                    return paliers;
                }

                for (int e = PremierPalierVisible; e <= DernierPalierVisible; e++)
                {
                    paliers.Add(e);
                }

                return paliers;
            }
        }

        /// <summary>
        /// État relatif du palier face au palier courant : passé, courant ou à venir.
        /// </summary>
        public static EtatDePalier EtatDu(int palier)
        {
            if (palier < PalierCourant)
            {
                return EtatDePalier.Passe;
            }

            if (palier == PalierCourant)
            {
                return EtatDePalier.Courant;
            }

            return EtatDePalier.AVenir;
        }

        /// <summary>
        /// Les deux colonnes visibles (piste Gratuite puis piste Premium), une case
        /// par palier visible. Vide sans état servi ni données peuplées.
        /// </summary>
        public static System.Collections.Generic.IList<Recompense> RecompensesVisibles
        {
            get
            {
                System.Collections.Generic.List<Recompense> cases =
                    new System.Collections.Generic.List<Recompense>();

                ResumePasse saisonServie;

                if (!TryLirePasse(out saisonServie) && !UI2Stubs.DonneesPeuplees)
                {
                    return cases;
                }

                System.Collections.Generic.IList<int> visibles = PaliersVisibles;

                for (int k = 0; k < visibles.Count; k++)
                {
                    cases.Add(RecompenseDe(Piste.Gratuite, visibles[k]));
                }

                for (int k = 0; k < visibles.Count; k++)
                {
                    cases.Add(RecompenseDe(Piste.Premium, visibles[k]));
                }

                return cases;
            }
        }

        /// <summary>
        /// La récompense d'une case : le contenu servi par le fournisseur s'il y en
        /// a un, sinon un repli de démonstration qui tourne sur 5 cases par piste.
        /// La dernière case gratuite est un aperçu non réclamable ; les cases
        /// Premium sont verrouillées tant que le passe n'est pas possédé.
        /// </summary>
        public static Recompense RecompenseDe(Piste piste, int palier)
        {
            Recompense recompenseServie;

            if (Fournisseur != null && Fournisseur.TryLireRecompense(piste, palier, out recompenseServie))
            {
                return recompenseServie;
            }

            // Maps any tier to 0..4 relative to tier 10, wrapping every 5 tiers; the added
            // PaliersParPage keeps the result non-negative for tiers below 10. Example: tier 12
            // gives 2, tier 9 gives ((-1 % 5) + 5) % 5 = 4, tier 1 gives 1.
            int type = ((palier - PremierPalierDeLaPageNominale) % PaliersParPage + PaliersParPage)
                % PaliersParPage;

            if (piste == Piste.Gratuite)
            {
                switch (type)
                {
                    case 0:
                        return Valeur(Orn(piste, palier, "ui2_passe_recompense_jeton", "x1",
                            "UI2_Orn_SceauTierB"), NatureDeValeur.JetonDeCreation, 1);
                    case 1:
                        return Valeur(Orn(piste, palier, "ui2_passe_recompense_or",
                            "200", "UI2_Ill_PileDePieces"), NatureDeValeur.Or, 200);
                    case 2:
                        return Valeur(new Recompense
                        {
                            piste = piste,
                            palier = palier,
                            support = Support.Creature3D,
                            reference = UI2Stubs.CreatureDuPasse,
                            terme = string.Empty,
                            repli = string.Empty
                        }, NatureDeValeur.Creature, 1);
                    case 3:
                        return Valeur(Cosmetique(piste, palier, "hat_viking"),
                            NatureDeValeur.Cosmetique, 1);
                    default:
                        return new Recompense
                        {
                            piste = piste,
                            palier = palier,
                            support = Support.Ornement,
                            reference = "UI2_Orn_Silhouette",
                            teaser = true,
                            nature = NatureDeValeur.Aucune,
                            quantite = 0,
                            terme = "ui2_passe_teaser",
                            repli = "TIER " + PalierMaxDeSaison
                        };
                }
            }

            switch (type)
            {
                case 0:
                    return Valeur(Cosmetique(piste, palier, "hat_wizard"),
                        NatureDeValeur.Cosmetique, 1);
                case 1:
                    // Cadre premium : l'ornement de l'avatar.
                    return Valeur(Orn(piste, palier, string.Empty, string.Empty,
                        "UI2_Orn_CadreAvatar"), NatureDeValeur.Cosmetique, 1);
                case 2:
                    // Même créature que la gratuite, verrouillée tant que premium absent.
                    return Valeur(new Recompense
                    {
                        piste = piste,
                        palier = palier,
                        support = Support.Creature3D,
                        reference = UI2Stubs.CreatureDuPasse,
                        verrouillee = !PassePremiumPossede,
                        terme = string.Empty,
                        repli = string.Empty
                    }, NatureDeValeur.Creature, 1);
                case 3:
                    return Valeur(Vignette(piste, palier, "UI2_Ill_BottesSkin"), NatureDeValeur.Cosmetique, 1);
                default:
                    return Valeur(Vignette(piste, palier, "UI2_Ill_TiareSkin"), NatureDeValeur.Cosmetique, 1);
            }
        }

        static Recompense Valeur(Recompense recompense, NatureDeValeur nature, int quantite)
        {
            recompense.nature = nature;
            recompense.quantite = quantite;
            return recompense;
        }

        static Recompense Orn(Piste piste, int palier, string terme, string repli, string piece)
        {
            return new Recompense
            {
                piste = piste,
                palier = palier,
                terme = terme,
                repli = repli,
                support = Support.Ornement,
                reference = piece,
                verrouillee = (piste == Piste.Premium) && !PassePremiumPossede
            };
        }

        static Recompense Vignette(Piste piste, int palier, string piece)
        {
            return new Recompense
            {
                piste = piste,
                palier = palier,
                terme = string.Empty,
                repli = string.Empty,
                support = Support.Vignette2D,
                reference = piece,
                verrouillee = (piste == Piste.Premium) && !PassePremiumPossede
            };
        }

        static Recompense Cosmetique(Piste piste, int palier, string clef)
        {
            return new Recompense
            {
                piste = piste,
                palier = palier,
                terme = string.Empty,
                repli = string.Empty,
                support = Support.Cosmetique3D,
                reference = clef,
                verrouillee = (piste == Piste.Premium) && !PassePremiumPossede
            };
        }

        /// <summary>
        /// L'état d'une case : verrouillée (premium), réclamée, encore hors
        /// de portée (palier non atteint) ou réclamable. Pour une récompense servie,
        /// l'état est rendu tel quel côté serveur plus le verrou premium.
        /// </summary>
        public static EtatDeRecompense EtatDe(Recompense recompense)
        {
            // For a served reward, the premium lock comes first and the other three states come
            // straight from the server's flags; the local claimed set and the current tier are not
            // consulted.
            if (recompense.autoritaire)
            {
                if (recompense.piste == Piste.Premium && !PassePremiumPossede)
                {
                    return EtatDeRecompense.PremiumRequis;
                }

                if (recompense.reclamee)
                {
                    return EtatDeRecompense.Reclamee;
                }

                if (!recompense.reclamable)
                {
                    return EtatDeRecompense.PalierNonAtteint;
                }

                return EtatDeRecompense.Reclamable;
            }

            if (recompense.teaser)
            {
                // Un aperçu n'est jamais réclamable.
                return EtatDeRecompense.PalierNonAtteint;
            }

            // For a local reward the order matters: the premium lock is checked before the tier,
            // so a locked premium reward on a tier already passed still shows as needing premium.
            if (recompense.piste == Piste.Premium && !PassePremiumPossede)
            {
                return EtatDeRecompense.PremiumRequis;
            }

            if (recompense.palier > PalierCourant)
            {
                return EtatDeRecompense.PalierNonAtteint;
            }

            if (!EstReclamee(recompense.piste, recompense.palier))
            {
                return EtatDeRecompense.Reclamable;
            }

            return EtatDeRecompense.Reclamee;
        }

        /// <summary>
        /// Le motif par lequel l'autorité refuserait de servir cette réclamation :
        /// présumé, l'état servi peut avoir changé d'ici sa réponse. Vide si la
        /// réclamation semble demandable ; le refus tombe côté serveur sinon.
        /// </summary>
        public static string JugerLaReclamation(Recompense recompense)
        {
            // Sans la capacité UI2 Passe, aucune réclamation n'est engagée ; le
            // motif est celui de la capacité.
            if (!UI2Capabilities.IsAvailable(CapabilitePasse))
            {
                return UI2Capabilities.ResolveReasonCode(CapabilitePasse);
            }

            // Checked before the served/local split, so a served premium reward is refused locally
            // when the pass is not owned, without contacting the server.
            if (recompense.piste == Piste.Premium && !PassePremiumPossede)
            {
                return "premium_required";
            }

            if (recompense.autoritaire)
            {
                if (recompense.reclamee)
                {
                    return "already_claimed";
                }

                if (!recompense.reclamable)
                {
                    return "tier_locked";
                }

                return string.Empty;
            }

            if (EstReclamee(recompense.piste, recompense.palier))
            {
                return "already_claimed";
            }

            if (recompense.teaser || recompense.palier > PalierCourant)
            {
                return "tier_locked";
            }

            // Only creature and cosmetic rewards need a reference to be granted; gold and tokens
            // are granted by quantity alone.
            if (recompense.nature == NatureDeValeur.Creature
                || recompense.nature == NatureDeValeur.Cosmetique)
            {
                if (string.IsNullOrEmpty(recompense.reference))
                {
                    return "content_missing";
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Applique l'octroi local d'une récompense selon sa nature. Les natures
        /// sans octroi branché ne revendiquent pas de fausse réussite.
        /// </summary>
        static bool Octroyer(Recompense recompense)
        {
            switch (recompense.nature)
            {
                case NatureDeValeur.Or:
                    return UI2Stubs.CrediterDeLOr(recompense.quantite);

                case NatureDeValeur.JetonDeCreation:
                    return UI2Stubs.CrediterDesJetonsDeCreation(0, recompense.quantite);

                case NatureDeValeur.XpDeSaison:
                    return CrediterDeLXpDeSaison(recompense.quantite);

                case NatureDeValeur.Cosmetique:
                    return UI2Stubs.AcquerirLeCosmetique(recompense.reference);

                case NatureDeValeur.Creature:
                    return UI2Stubs.OctroyerLaCreature(recompense.reference);

                // Natures with no grant wired up, including Aucune and CristalViolet, return false
                // so the claim is not recorded.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Enregistre la réclamation locale d'une récompense si elle est
        /// réclamable. Une récompense servie par le backend passe par
        /// <see cref="DemanderLaReclamation"/> : cette entrée locale ne la revendique
        /// jamais et refuse tout de suite.
        /// </summary>
        /// <returns>Vrai si la réclamation vient d'aboutir.</returns>
        public static bool Reclamer(Recompense recompense)
        {
            // A served reward is never granted locally here, even when it passes
            // JugerLaReclamation; its claim must go to the server.
            if (recompense.autoritaire)
            {
                Debug.LogWarning("[BBBUI2] UI2_PASSE_OCTROI_REFUSE piste=" + recompense.piste
                    + " palier=" + recompense.palier + " raison=recompense-servie"
                    + " consequence=aucun-octroi-local (le claim passe par DemanderLaReclamation)");
                return false;
            }

            if (!string.IsNullOrEmpty(JugerLaReclamation(recompense)))
            {
                return false;
            }

            // The reward is recorded as claimed only after the grant succeeds, so a failed grant
            // can be tried again.
            if (!Octroyer(recompense))
            {
                Debug.LogWarning("[BBBUI2] UI2_PASSE_OCTROI_REFUSE piste=" + recompense.piste
                    + " palier=" + recompense.palier + " nature=" + recompense.nature
                    + " reference=" + (string.IsNullOrEmpty(recompense.reference)
                        ? "(vide)" : recompense.reference)
                    + " consequence=rien-de-reclame");
                return false;
            }

            // The key combines track and tier, so the free and premium rewards of the same tier
            // are recorded separately.
            reclamees.Add(Clef(recompense.piste, recompense.palier));

            Debug.Log("[BBBUI2] UI2_PASSE_RECLAME piste=" + recompense.piste
                + " palier=" + recompense.palier + " support=" + recompense.support
                + " nature=" + recompense.nature + " quantite=" + recompense.quantite);
            return true;
        }

        /// <summary>
        /// L'identité de la saison servie, trimée ; vide sans état backend.
        /// </summary>
        public static string SaisonServieId
        {
            get
            {
                ResumePasse passe;

                if (!TryLirePasse(out passe) || string.IsNullOrWhiteSpace(passe.saisonId))
                {
                    return string.Empty;
                }

                return passe.saisonId.Trim();
            }
        }

        /// <summary>
        /// La raison locale d'un refus de claim, convertie du contrat. Inconnue = repli
        /// honnête, avec le code brut journalisé pour l'exploitation.
        /// </summary>
        public static string RaisonDuRefusDeClaim(long statut, string reasonCode,
            string detail)
        {
            string code = (reasonCode ?? string.Empty).Trim();

            switch (code.ToLowerInvariant())
            {
                case "tier_already_claimed":
                case "premium_entitlement_required":
                    // A premium entitlement refusal is reported as already claimed, the same as a
                    // tier that has already been claimed.
                    return "already_claimed";

                case "tier_not_reached":
                case "unknown_tier":
                    return "tier_locked";

                case RaisonAucuneSaison:
                    return "season_over";

                case "idempotency_key_conflict":
                case "invalid_idempotency_key":
                    return "boutique_conflit_de_geste";

                default:
                    Debug.LogWarning("[BBBUI2] UI2_PASSE_SERVEUR statut=" + statut
                        + " reason_code=" + (code.Length > 0 ? code : "(aucun)")
                        + " detail=" + (string.IsNullOrEmpty(detail) ? "(aucun)" : detail)
                        + " consequence=refus-non-compris");
                    return RaisonPasseRefusInconnu;
            }
        }

        /// <summary>
        /// La raison locale d'un refus d'achat, convertie du code du contrat puis,
        /// à défaut, des formulations connues du détail.
        /// </summary>
        public static string RaisonDuRefusDAchat(long statut, string reasonCode,
            string detail)
        {
            string code = (reasonCode ?? string.Empty).Trim();

            switch (code.ToLowerInvariant())
            {
                case "insufficient_balance":
                case "insufficient_funds":
                    return "insufficient_funds";

                case "season_not_started":
                case "season_purchase_closed":
                case "season_unknown":
                    return "season_over";
            }

            // Le détail porte la cause exacte quand le code est générique.
            string message = (detail ?? string.Empty).Trim();

            if (message.Length > 0)
            {
                // Used when the reason code is missing or not one of the known codes. The detail
                // texts are compared exactly and in full, except for the "Premium insuffisant:"
                // prefix.
                if (message.StartsWith("Premium insuffisant:",
                        System.StringComparison.Ordinal))
                {
                    return "insufficient_funds";
                }

                if (string.Equals(message, "Pass premium déjà acheté pour cette saison",
                    System.StringComparison.Ordinal))
                {
                    return "already_owned";
                }

                if (string.Equals(message, "Aucune saison active ou en période de grâce",
                        System.StringComparison.Ordinal)
                    || string.Equals(message, "season_not_started",
                        System.StringComparison.Ordinal)
                    || string.Equals(message, "season_purchase_closed",
                        System.StringComparison.Ordinal)
                    || string.Equals(message, "season_unknown",
                        System.StringComparison.Ordinal))
                {
                    return "season_over";
                }

                if (string.Equals(message, "Collision de clé d’idempotence pass",
                        System.StringComparison.Ordinal)
                    || string.Equals(message, "Clé d’idempotence obligatoire",
                        System.StringComparison.Ordinal)
                    || string.Equals(message, "Idempotency-Key obligatoire",
                        System.StringComparison.Ordinal))
                {
                    return "boutique_conflit_de_geste";
                }
            }

            Debug.LogWarning("[BBBUI2] UI2_PASSE_SERVEUR geste=achat statut=" + statut
                + " reason_code=" + (code.Length > 0 ? code : "(aucun)")
                + " detail=" + (message.Length > 0 ? message : "(aucun)")
                + " consequence=refus-non-compris");
            return RaisonPasseRefusInconnu;
        }

        /// <summary>
        /// La clef d'idempotence du claim d'un palier, assemblée depuis l'identité
        /// servie. Refusée quand la saison n'a pas d'identité servie ou que le
        /// palier en sort — rien n'est envoyé dans ce cas.
        /// </summary>
        public static bool TryClefDeClaim(int palier, out string clef, out string raison)
        {
            clef = string.Empty;
            raison = string.Empty;

            ResumePasse passe;

            if (!TryLirePasse(out passe) || string.IsNullOrWhiteSpace(passe.saisonId))
            {
                raison = "saison-sans-identite";
            }
            else if (palier < 1 || palier > passe.totalPaliers)
            {
                raison = "palier-hors-saison";
            }

            if (raison.Length > 0)
            {
                Debug.LogWarning("[BBBUI2] UI2_PASSE_SERVEUR palier=" + palier
                    + " raison=" + raison
                    + " consequence=aucune-clef (aucun claim envoye)");
                return false;
            }

            // The key depends on the season, the tier and whether premium is owned. Repeating the
            // same claim sends the same key, while a claim made after buying premium gets a new
            // one. Example: season id "S1" at tier 12 without premium gives
            // "solvedex-ui2-pass-S1-t12-libre".
            clef = "solvedex-ui2-pass-" + passe.saisonId.Trim() + "-t" + palier
                + (passe.passePremiumPossede ? "-prem" : "-libre");
            return true;
        }

        /// <summary>
        /// La clef d'idempotence de l'achat du passe premium, assemblée depuis
        /// l'identité servie. Refusée sans identité servie : rien n'est envoyé.
        /// </summary>
        public static bool TryClefDAchatDuPasse(out string clef, out string raison)
        {
            clef = string.Empty;
            raison = string.Empty;

            ResumePasse passe;

            if (!TryLirePasse(out passe) || string.IsNullOrWhiteSpace(passe.saisonId))
            {
                raison = "saison-sans-identite";
                Debug.LogWarning("[BBBUI2] UI2_PASSE_SERVEUR geste=achat raison=" + raison
                    + " consequence=aucune-clef (aucun achat envoye)");
                return false;
            }

            // One key per season, so a repeated purchase request for the same season sends the
            // same key.
            clef = "solvedex-ui2-pass-achat-" + passe.saisonId.Trim();
            return true;
        }

        /// <summary>
        /// Revendique une case : une récompense servie passe par le claim serveur ;
        /// une récompense locale est octroyée sur place. Le verdict revient au
        /// gestionnaire pour le message et le rafraîchissement d'état.
        /// </summary>
        public static void DemanderLaReclamation(Recompense recompense,
            System.Action<VerdictDePalier> fini)
        {
            string deja = JugerLaReclamation(recompense);

            if (!string.IsNullOrEmpty(deja))
            {
                Rendre(fini, VerdictDePalier.Refus(deja, false));
                return;
            }

            // Only local rewards are granted here. Served rewards continue below and need a client
            // and an idempotency key before anything is sent.
            if (!recompense.autoritaire)
            {
                // A failed local grant is returned as a non-retryable refusal with the code
                // "capability_unknown".
                bool ok = Reclamer(recompense);
                Rendre(fini, ok
                    ? VerdictDePalier.Succes("claimed", string.Empty, false)
                    : VerdictDePalier.Refus("capability_unknown", false));
                return;
            }

            UI2BackendClient client = UI2BackendClient.Courant;

            // The only refusal marked retryable: the request can be made again once a client
            // exists.
            if (client == null)
            {
                Debug.LogWarning("[BBBUI2] UI2_PASSE_SERVEUR palier=" + recompense.palier
                    + " raison=aucun-client"
                    + " consequence=aucune-reclamation");
                Rendre(fini, VerdictDePalier.Refus(RaisonPasseHorsLigne, true));
                return;
            }

            string clef;
            string raison;

            if (!TryClefDeClaim(recompense.palier, out clef, out raison))
            {
                Rendre(fini, VerdictDePalier.Refus(RaisonPasseRefusInconnu, false));
                return;
            }

            client.ReclamerUnPalier(recompense.palier, clef, fini);
        }

        /// <summary>
        /// Demande l'achat du Pass Premium de la saison servie, après contrôle de
        /// l'autorisation de la garde d'achat. Déléguée à
        /// <see cref="UI2BackendClient.AcheterLePassePremium"/> avec la clef
        /// d'idempotence de la saison.
        /// </summary>
        public static void DemanderLAchatDuPasse(UI2GardeDAchat.Autorisation autorisation,
            System.Action<VerdictDAchatDuPasse> fini)
        {
            // The purchase guard is checked before anything else, so a refused authorisation never
            // reaches the server.
            string refus = UI2GardeDAchat.RefusPourLePasse(autorisation);

            if (!string.IsNullOrEmpty(refus))
            {
                Debug.LogWarning("[BBBUI2] UI2_PASSE_SERVEUR geste=achat raison=" + refus
                    + " consequence=aucun-achat (l'autorisation de la garde ne couvre"
                    + " pas le passe servi)");
                RendreLAchat(fini, VerdictDAchatDuPasse.Refus(refus, false));
                return;
            }

            string deja = JugerLAchatDuPasse();

            if (!string.IsNullOrEmpty(deja))
            {
                RendreLAchat(fini, VerdictDAchatDuPasse.Refus(deja, false));
                return;
            }

            UI2BackendClient client = UI2BackendClient.Courant;

            if (client == null)
            {
                Debug.LogWarning("[BBBUI2] UI2_PASSE_SERVEUR geste=achat raison=aucun-client"
                    + " consequence=aucun-achat");
                RendreLAchat(fini, VerdictDAchatDuPasse.Refus(RaisonPasseHorsLigne, true));
                return;
            }

            string clef;
            string raison;

            if (!TryClefDAchatDuPasse(out clef, out raison))
            {
                RendreLAchat(fini, VerdictDAchatDuPasse.Refus(RaisonPasseRefusInconnu, false));
                return;
            }

            // The season id is read again here, after the key was built from that same served
            // state.
            client.AcheterLePassePremium(clef, SaisonServieId, fini);
        }

        /// <summary>
        /// Le motif par lequel l'autorité refuserait l'achat : présumé, l'état
        /// servi peut avoir changé d'ici sa réponse. Vide si l'achat semble
        /// demandable ; le refus tombe côté serveur sinon.
        /// </summary>
        public static string JugerLAchatDuPasse()
        {
            // Ownership is checked before the capability, so an owned pass is reported as
            // "already_owned" even when the capability is off.
            if (PassePremiumPossede)
            {
                return "already_owned";
            }

            if (!UI2Capabilities.IsAvailable(CapabilitePassePremium))
            {
                return UI2Capabilities.ResolveReasonCode(CapabilitePassePremium);
            }

            ResumePasse passe;

            // A price of zero or less counts as an offline pass, so no purchase can be requested.
            if (!TryLirePasse(out passe) || passe.prixPassePremium <= 0)
            {
                // Pas de contrat servi ou pas de prix : aucun achat.
                return RaisonPasseHorsLigne;
            }

            return string.Empty;
        }

        static void Rendre(System.Action<VerdictDePalier> fini, VerdictDePalier verdict)
        {
            if (fini != null)
            {
                fini(verdict);
            }
        }

        static void RendreLAchat(System.Action<VerdictDAchatDuPasse> fini,
            VerdictDAchatDuPasse verdict)
        {
            if (fini != null)
            {
                fini(verdict);
            }
        }

        /// <summary>
        /// Vrai si cette case de piste a déjà été réclamée localement.
        /// </summary>
        public static bool EstReclamee(Piste piste, int palier)
        {
            return reclamees.Contains(Clef(piste, palier));
        }

        static string Clef(Piste piste, int palier)
        {
            return ((int)piste) + ":" + palier;
        }

        /// <summary>
        /// Starts on the page 10..14 of demo tier 12, matching PremierPalierDeLaPageNominale.
        /// </summary>
        static int premierPalierAffiche = 10;

        static readonly System.Collections.Generic.HashSet<string> reclamees =
            new System.Collections.Generic.HashSet<string>();

        #endregion

        #region Défis de mêlée

        /// <summary>
        /// Fenêtre d'un ensemble de défis : quotidiens, hebdomadaires ou liés à la saison.
        /// </summary>
        public enum Cadence
        {
            Quotidien,
            Hebdomadaire,
            Saison
        }

        /// <summary>
        /// Un défi et sa progression ; autoritaire quand il est servi par le backend.
        /// </summary>
        public struct Defi
        {
            public string clef;
            public string periode;
            public string terme;
            public string repli;
            public string icone;
            public int courant;
            public int cible;
            public string metrique;
            public int xp;
            public int baps;
            public int credits;
            public int jetons;
            public bool verseAutomatiquement;
            public bool autoritaire;
            public bool complete;
            public bool reclame;
            public bool reclamable;
        }

        /// <summary>
        /// L'état d'un défi : en cours, terminé mais pas encore réclamé, ou réclamé.
        /// </summary>
        public enum EtatDeDefi
        {
            EnCours,
            Reclamable,
            Reclame
        }

        static readonly System.Collections.Generic.HashSet<string> defisReclames =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Les défis d'une cadence, dans l'ordre à rendre. Serveur d'abord ;
        /// repli local : les défis de démo quotidiens et hebdomadaires, aucun
        /// défi de saison. Une réponse serveur null = repli local.
        /// </summary>
        public static System.Collections.Generic.IList<Defi> Defis(Cadence cadence)
        {
            System.Collections.Generic.IList<Defi> servis;

            // A provider that returns null is treated as not serving anything, and the demo
            // challenges are used instead.
            if (Fournisseur != null
                && Fournisseur.TryLireDefis(cadence, out servis)
                && servis != null)
            {
                return servis;
            }

            System.Collections.Generic.List<Defi> defis = new System.Collections.Generic.List<Defi>();

            if (!UI2Stubs.DonneesPeuplees)
            {
                return defis;
            }

            if (cadence == Cadence.Quotidien)
            {
                defis.Add(D("play3", "ui2_defi_jouer", "PLAY 3 MATCHES", "UI2_Ico_Epees", 2, 3, 250));
                defis.Add(D("hit15", "ui2_defi_toucher", "HIT 15 OPPONENTS", "UI2_Ico_Cible", 9, 15, 250));
                defis.Add(D("win1", "ui2_defi_gagner", "WIN 1 RANKED MATCH", "UI2_Ico_Couronne", 1, 1, 250));
                defis.Add(D("catch10", "ui2_defi_rattraper", "CATCH 10 DISCS", "UI2_Ico_Boomerang", 10, 10, 250));
                return defis;
            }

            if (cadence == Cadence.Saison)
            {
                // Les défis de saison demeurent réservés aux réponses autoritaires.
                return defis;
            }

            defis.Add(D("play25", "ui2_defi_jouer_semaine", "PLAY 25 MATCHES", "UI2_Ico_Epees", 11, 25, 900));
            defis.Add(D("podium5", "ui2_defi_podium", "FINISH TOP 3 FIVE TIMES", "UI2_Ico_Couronne", 5, 5, 900));
            defis.Add(D("streak3", "ui2_defi_serie", "WIN 3 IN A ROW", "UI2_Ico_Cible", 1, 3, 900));
            return defis;
        }

        static Defi D(string clef, string terme, string repli, string icone, int courant, int cible, int xp)
        {
            return new Defi
            {
                clef = clef,
                terme = terme,
                repli = repli,
                icone = icone,
                courant = courant,
                cible = cible,
                xp = xp
            };
        }

        /// <summary>
        /// L'état d'un défi face à sa cible et à son éventuelle réclamation. Un défi
        /// servi rend son état stocké tel quel.
        /// </summary>
        public static EtatDeDefi EtatDu(Defi defi)
        {
            if (defi.autoritaire)
            {
                if (defi.reclame)
                {
                    return EtatDeDefi.Reclame;
                }

                if (!defi.reclamable)
                {
                    return EtatDeDefi.EnCours;
                }

                return EtatDeDefi.Reclamable;
            }

            if (defisReclames.Contains(defi.clef))
            {
                return EtatDeDefi.Reclame;
            }

            if (defi.courant < defi.cible)
            {
                return EtatDeDefi.EnCours;
            }

            return EtatDeDefi.Reclamable;
        }

        /// <summary>
        /// Le motif par lequel l'autorité refuserait cette réclamation : présumé,
        /// l'état servi peut avoir changé d'ici sa réponse. Vide si la réclamation
        /// semble demandable.
        /// </summary>
        public static string JugerLeDefi(Defi defi)
        {
            // Un défi de saison appartient au passe : sans la capacité du passe,
            // le motif est celui de la capacité.
            if (EstUnDefiDeSaison(defi)
                && !UI2Capabilities.IsAvailable(CapabilitePasse))
            {
                return UI2Capabilities.ResolveReasonCode(CapabilitePasse);
            }

            EtatDeDefi etat = EtatDu(defi);

            if (etat == EtatDeDefi.Reclame)
            {
                return "already_claimed";
            }

            if (etat != EtatDeDefi.Reclamable)
            {
                return "challenge_incomplete";
            }

            return string.Empty;
        }

        /// <summary>
        /// Vrai si un défi figure parmi les défis de saison.
        /// </summary>
        public static bool EstUnDefiDeSaison(Defi defi)
        {
            System.Collections.Generic.IList<Defi> saison = Defis(Cadence.Saison);
            // Relies on whole-struct equality against the current season list, so a challenge
            // whose progress has changed no longer matches an older copy.
            return saison != null && saison.Contains(defi);
        }

        /// <summary>
        /// Réclame localement un défi terminé et crédite son XP de saison. Un défi
        /// servi n'est jamais octroyé localement.
        /// </summary>
        public static bool ReclamerLeDefi(Defi defi)
        {
            if (!string.IsNullOrEmpty(JugerLeDefi(defi)))
            {
                return false;
            }

            // This check runs after JugerLeDefi, so served challenges are refused only when they
            // would otherwise be claimable.
            if (defi.autoritaire)
            {
                Debug.LogWarning("[BBBUI2] UI2_DEFI_SERVEUR defi=" + defi.clef
                    + " raison=octroi-local-sur-defi-servi"
                    + " consequence=rien-de-reclame");
                return false;
            }

            // The challenge is marked claimed only after its XP is credited; without populated
            // data the credit fails and nothing is recorded.
            if (!CrediterDeLXpDeSaison(defi.xp))
            {
                Debug.LogWarning("[BBBUI2] UI2_PASSE_OCTROI_REFUSE defi=" + defi.clef
                    + " xp=" + defi.xp + " consequence=rien-de-reclame");
                return false;
            }

            defisReclames.Add(defi.clef);

            Debug.Log("[BBBUI2] UI2_DEFI_RECLAME clef=" + defi.clef + " xp=" + defi.xp
                + " palier=" + PalierCourant);
            return true;
        }

        /// <summary>
        /// La raison locale d'un refus de récompense de quête, convertie du
        /// reason_code puis, à défaut, des formulations connues du détail.
        /// Inconnue = repli honnête, avec le code brut journalisé.
        /// </summary>
        public static string RaisonDuRefusDeQuete(long statut, string reasonCode, string detail)
        {
            string code = (reasonCode ?? string.Empty).Trim();

            switch (code.ToLowerInvariant())
            {
                case "quest_already_claimed":
                    return "already_claimed";

                case "quest_not_claimable":
                case "unknown_quest":
                    return RaisonDefiNonReclamable;
            }

            // Certaines réponses portent le motif dans le détail : table stricte.
            string message = (detail ?? string.Empty).Trim();

            // Compares the detail with a fixed table using an exact ordinal match, so any change
            // to the server's wording ends up in the unknown-refusal branch.
            if (string.Equals(message, DetailDejaReclamee, System.StringComparison.Ordinal))
            {
                return "already_claimed";
            }

            if (string.Equals(message, DetailNonReclamable, System.StringComparison.Ordinal))
            {
                return RaisonDefiNonReclamable;
            }

            Debug.LogWarning("[BBBUI2] UI2_DEFI_SERVEUR statut=" + statut
                + " reason_code=" + (code.Length > 0 ? code : "(aucun)")
                + " detail=" + (message.Length > 0 ? message : "(aucun)")
                + " consequence=refus-non-compris");
            return RaisonDefiRefusInconnu;
        }

        /// <summary>
        /// Réclame un défi terminé : auprès du serveur pour un défi servi, sur
        /// place sinon. Le verdict revient au gestionnaire pour le message
        /// utilisateur et le rafraîchissement d'état.
        /// </summary>
        public static void DemanderLaReclamationDuDefi(Defi defi,
            System.Action<VerdictDeDefi> fini)
        {
            string deja = JugerLeDefi(defi);

            if (!string.IsNullOrEmpty(deja))
            {
                RendreLeDefi(fini, VerdictDeDefi.Refus(deja, false));
                return;
            }

            if (!defi.autoritaire)
            {
                bool ok = ReclamerLeDefi(defi);
                RendreLeDefi(fini, ok
                    ? VerdictDeDefi.Succes(defi.clef, string.Empty, defi.xp)
                    : VerdictDeDefi.Refus("capability_unknown", false));
                return;
            }

            UI2BackendClient client = UI2BackendClient.Courant;

            if (client == null)
            {
                Debug.LogWarning("[BBBUI2] UI2_DEFI_SERVEUR defi=" + defi.clef
                    + " raison=aucun-client"
                    + " consequence=aucune-reclamation");
                RendreLeDefi(fini, VerdictDeDefi.Refus(RaisonDefiHorsLigne, true));
                return;
            }

            // Served challenges are claimed by key, so an empty key cannot be sent and the refusal
            // is not retryable.
            if (string.IsNullOrWhiteSpace(defi.clef))
            {
                Debug.LogWarning("[BBBUI2] UI2_DEFI_SERVEUR raison=geste-sans-identite"
                    + " consequence=aucune-reclamation");
                RendreLeDefi(fini, VerdictDeDefi.Refus(RaisonDefiRefusInconnu, false));
                return;
            }

            client.ReclamerUneQuete(defi.clef.Trim(), fini);
        }

        static void RendreLeDefi(System.Action<VerdictDeDefi> fini, VerdictDeDefi verdict)
        {
            if (fini != null)
            {
                fini(verdict);
            }
        }

        #endregion

        #region Succès personnels (jalon 2)

        /// <summary>
        /// Catégories d'affichage des succès.
        /// </summary>
        public enum CategorieDeSucces
        {
            Combat,
            Defense,
            Maitrise,
            Jardin,
            Collection
        }

        /// <summary>
        /// Vue UI2 d'un succès et de sa progression.
        /// </summary>
        public struct Succes
        {
            public string clef;
            public string termeTitre;
            public string repliTitre;
            public string termeDescription;
            public string repliDescription;
            public string icone;
            public CategorieDeSucces categorie;
            public int courant;
            public int cible;
            public int xp;
        }

        static string DecouperEnMots(string pascal, char separateur)
        {
            if (string.IsNullOrEmpty(pascal))
            {
                return string.Empty;
            }

            System.Text.StringBuilder mots = new System.Text.StringBuilder(pascal.Length + 8);

            for (int k = 0; k < pascal.Length; k++)
            {
                char c = pascal[k];

                // Coupure devant une majuscule qui n'en suit pas une, afin de garder
                // les suites de majuscules entières.
                if (k > 0 && char.IsUpper(c) && !char.IsUpper(pascal[k - 1]))
                {
                    mots.Append(separateur);
                }

                mots.Append(c);
            }

            return mots.ToString();
        }

        /// <summary>Catégorie d'affichage d'un type de succès.</summary>
        public static CategorieDeSucces CategorieDuSucces(AchievementManager.AchievementType type)
        {
            switch (type)
            {
                case AchievementManager.AchievementType.VengefulGhost:
                case AchievementManager.AchievementType.ShortFuse:
                case AchievementManager.AchievementType.Firestarter:
                case AchievementManager.AchievementType.IceBreaker:
                case AchievementManager.AchievementType.TrashCompactor:
                    return CategorieDeSucces.Combat;

                case AchievementManager.AchievementType.TookOneForTheTeam:
                case AchievementManager.AchievementType.ArtfulDodger:
                    return CategorieDeSucces.Defense;

                case AchievementManager.AchievementType.MasterOfDisguise:
                case AchievementManager.AchievementType.TeleportAssassin:
                case AchievementManager.AchievementType.TelekineticKiller:
                case AchievementManager.AchievementType.WhoNeedsWeapons:
                    return CategorieDeSucces.Maitrise;

                case AchievementManager.AchievementType.Rambo:
                    return CategorieDeSucces.Jardin;

                case AchievementManager.AchievementType.Punctuality:
                    return CategorieDeSucces.Collection;

                default:
                    Debug.LogWarning("[BBBUI2] UI2_SUCCES_TYPE_INCONNU type=" + type
                        + " consequence=classe-en-Combat-par-defaut");
                    return CategorieDeSucces.Combat;
            }
        }

        /// <summary>Icône de catégorie, réutilisée par les puces de filtre du panneau.</summary>
        public static string IconeDeLaCategorie(CategorieDeSucces categorie)
        {
            switch (categorie)
            {
                case CategorieDeSucces.Defense:
                    return "UI2_Ico_Bouclier";

                case CategorieDeSucces.Maitrise:
                    return "UI2_Ico_Couronne";

                case CategorieDeSucces.Jardin:
                    return "UI2_Ico_Pousse";

                case CategorieDeSucces.Collection:
                    return "UI2_Ico_Cible";

                default:
                    return "UI2_Ico_Epees";
            }
        }

        /// <summary>
        /// Clef du succès : vengeful_ghost pour VengefulGhost, short_fuse pour
        /// ShortFuse.
        /// </summary>
        public static string ClefDuSucces(AchievementManager.AchievementType type)
        {
            return DecouperEnMots(type.ToString(), '_').ToLowerInvariant();
        }

        /// <summary>
        /// Toutes les familles de succès avec leur progression.
        /// </summary>
        public static System.Collections.Generic.IList<Succes> ListeDesSucces
        {
            get
            {
                System.Collections.Generic.IList<UI2FamilleDeSucces> familles =
                    UI2Succes.Courant.Familles;
                System.Collections.Generic.List<Succes> succes =
                    new System.Collections.Generic.List<Succes>(familles.Count);
                string languageCode = UI2Strings.CurrentLanguageCode();

                for (int k = 0; k < familles.Count; k++)
                {
                    succes.Add(UI2Succes.Carte(familles[k], languageCode));
                }

                return succes;
            }
        }

        /// <summary>
        /// Les termes UI2 de chaque type de succès (ui2_succes_ + clef).
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> TermesDesSucces
        {
            get
            {
                System.Collections.Generic.List<string> termes = new System.Collections.Generic.List<string>();

                foreach (object valeur in System.Enum.GetValues(typeof(AchievementManager.AchievementType)))
                {
                    termes.Add("ui2_succes_" + ClefDuSucces((AchievementManager.AchievementType)valeur));
                }

                return termes;
            }
        }

        /// <summary>
        /// Nombre de succès obtenus.
        /// </summary>
        public static int SuccesObtenus
        {
            get
            {
                System.Collections.Generic.IList<Succes> succes = ListeDesSucces;
                int total = 0;

                for (int k = 0; k < succes.Count; k++)
                {
                    if (EstObtenu(succes[k]))
                    {
                        total++;
                    }
                }

                return total;
            }
        }

        /// <summary>
        /// Nombre total de familles de succès.
        /// </summary>
        public static int SuccesTotal
        {
            get
            {
                return ListeDesSucces.Count;
            }
        }

        /// <summary>
        /// Une famille est obtenue dès qu'un de ses paliers a atteint sa cible.
        /// Sans famille connue, la progression de la carte est le repli.
        /// </summary>
        public static bool EstObtenu(Succes succes)
        {
            UI2FamilleDeSucces famille;
            // Uses the known family's state when there is one, and otherwise compares the card's
            // progress with its target.
            return !UI2Succes.Courant.EssayerLaFamille(succes.clef, out famille)
                ? succes.courant >= succes.cible
                : famille.UnPalierAtteint;
        }

        /// <summary>
        /// Vrai si toutes les récompenses du succès ont été réclamées.
        /// </summary>
        public static bool EstReclameLeSucces(Succes succes)
        {
            return UI2Succes.EstFinie(succes.clef);
        }

        /// <summary>
        /// Le motif de refus courant d'une réclamation de succès.
        /// </summary>
        public static string JugerLeSucces(Succes succes) => UI2Succes.Juger(succes.clef);

        /// <summary>
        /// Réclame le palier actuel d'un succès.
        /// </summary>
        public static bool ReclamerLeSucces(Succes succes) =>
            UI2Succes.DemanderLaReclamation(succes.clef, null);

        /// <summary>
        /// Réclame le palier actuel d'un succès ; le callback reçoit le verdict.
        /// </summary>
        public static bool ReclamerLeSucces(
            Succes succes, System.Action<UI2Succes.VerdictDeReclamation> fini)
        {
            return UI2Succes.DemanderLaReclamation(succes.clef, fini);
        }

        /// <summary>
        /// Nombre de défis (quotidiens + hebdomadaires + de saison) terminés mais
        /// pas encore réclamés.
        /// </summary>
        public static int DefisReclamables
        {
            get
            {
                int total = 0;
                Cadence[] cadences =
                    { Cadence.Quotidien, Cadence.Hebdomadaire, Cadence.Saison };

                for (int c = 0; c < cadences.Length; c++)
                {
                    System.Collections.Generic.IList<Defi> defis = Defis(cadences[c]);

                    for (int k = 0; k < defis.Count; k++)
                    {
                        // A challenge counts when JugerLeDefi finds nothing to refuse, which also
                        // applies the pass capability check to season challenges.
                        if (string.IsNullOrEmpty(JugerLeDefi(defis[k])))
                        {
                            total++;
                        }
                    }
                }

                return total;
            }
        }

        /// <summary>
        /// Nombre de succès encore à réclamer.
        /// </summary>
        public static int SuccesReclamables
        {
            get
            {
                return UI2Succes.Courant.AReclamer;
            }
        }

        /// <summary>
        /// Nombre de cases du passe réclamables, sur les deux pistes et tous les
        /// paliers de la saison.
        /// </summary>
        public static int RecompensesDePasseReclamables
        {
            get
            {
                int total = 0;
                int maxDeSaison = PalierMaxDeSaison;

                // Builds every reward of the season on both tracks, so the cost grows with the
                // number of tiers. With no data the maximum is 0 and the count is 0.
                for (int k = 1; k <= maxDeSaison; k++)
                {
                    Piste[] pistes = { Piste.Gratuite, Piste.Premium };

                    for (int p = 0; p < pistes.Length; p++)
                    {
                        Recompense recompense = RecompenseDe(pistes[p], k);

                        if (string.IsNullOrEmpty(JugerLaReclamation(recompense)))
                        {
                            total++;
                        }
                    }
                }

                return total;
            }
        }

        #endregion

        /// <summary>
        /// Récompense en attente d'annonce plein écran. La scène la consomme pour
        /// ouvrir le déblocage.
        /// </summary>
        public static Recompense? DebloqueeEnAttente
        {
            get;
            private set;
        }

        /// <summary>
        /// Pose une récompense à mettre en scène au prochain passage sur le profil.
        /// </summary>
        public static void PoserLeDeblocage(Recompense recompense)
        {
            DebloqueeEnAttente = recompense;
        }

        /// <summary>Déballage vu : la récompense n'est plus à annoncer.</summary>
        public static void ConsommerLeDeblocage()
        {
            DebloqueeEnAttente = null;
        }

        /// <summary>
        /// Le nom à annoncer pour le déblocage : le nom du catalogue cosmétique
        /// (ou sa référence à défaut), le nom du catalogue créature sinon.
        /// </summary>
        public static string NomDuDeblocage(Recompense recompense)
        {
            if (recompense.support == Support.Cosmetique3D)
            {
                UI2Stubs.Cosmetique cosmetique;

                // Falls back to the reference when the cosmetic is missing from the catalogue or
                // has an empty name.
                if (!UI2Stubs.TryGetCosmetique(recompense.reference, out cosmetique)
                    || string.IsNullOrEmpty(cosmetique.nom))
                {
                    return recompense.reference;
                }

                return cosmetique.nom;
            }

            return UI2Cosmetiques.NomDeLaCreature(recompense.reference);
        }

        // --- Motifs de refus des réclamations serveur ---
        public const string RaisonPasseEnCours = "pass_claim_en_cours";
        public const string RaisonPasseAchatEnCours = "pass_achat_en_cours";
        public const string RaisonPasseHorsLigne = "pass_hors_ligne";
        public const string RaisonPasseSession = "pass_session_expiree";
        public const string RaisonPasseRefusInconnu = "pass_refus_inconnu";
        public const string RaisonDefiEnCours = "quete_claim_en_cours";
        public const string RaisonDefiHorsLigne = "quete_hors_ligne";
        public const string RaisonDefiSession = "quete_session_expiree";
        public const string RaisonDefiRefusInconnu = "quete_refus_inconnu";
        public const string RaisonDefiNonReclamable = "quete_non_reclamable";

        /// <summary>Détail servi quand la récompense de quête est déjà réclamée.</summary>
        public const string DetailDejaReclamee = "Récompense de quête déjà réclamée pour cette période";

        /// <summary>Détail servi quand la quête est inconnue ou non terminée.</summary>
        public const string DetailNonReclamable = "Quête inconnue ou non terminée pour cette période";
        public const int XpDUnSucces = 150;
        public const string SuccesInconnuTag = "UI2_SUCCES_TYPE_INCONNU";
        public const string EnvironmentVariable = "SOLVEDEX_UI2_PROGRESSION";
        public const string ForceTag = "UI2_PROGRESSION_FORCE";
        static bool forcageArme;

        /// <summary>
        /// Forçage de démonstration par variable d'environnement SOLVEDEX_UI2_PROGRESSION :
        /// =reclame réclame une case du passe et un défi ; =deblocage pose une
        /// récompense créature à déballer sur le profil. Valeur inconnue = message
        /// explicite. Armé une seule fois.
        /// </summary>
        public static bool ArmerLeForcage()
        {
            // The demo forcing runs only once per session; ResetForTests re-arms it.
            if (forcageArme)
            {
                return false;
            }

            forcageArme = true;

            string forçage = UI2Dev.ReadGuardedEnvironmentVariable(EnvironmentVariable);

            if (string.IsNullOrEmpty(forçage))
            {
                return false;
            }

            if (string.Equals(forçage, "deblocage", System.StringComparison.OrdinalIgnoreCase))
            {
                System.Collections.Generic.IList<Recompense> visibles = RecompensesVisibles;

                for (int k = 0; k < visibles.Count; k++)
                {
                    if (visibles[k].support == Support.Creature3D
                        && visibles[k].piste == Piste.Gratuite)
                    {
                        PoserLeDeblocage(visibles[k]);
                        Debug.Log("[BBBUI2] UI2_PROGRESSION_FORCE etat=deblocage palier="
                            + visibles[k].palier + " support=" + visibles[k].support);
                        return true;
                    }
                }

                Debug.LogWarning("[BBBUI2] UI2_PROGRESSION_FORCE etat=deblocage"
                    + " sans-recompense-creature consequence=ecran-vide"
                    + " (profil de donnees vide ?)");
                return false;
            }

            if (!string.Equals(forçage, "reclame", System.StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogWarning("[BBBUI2] UI2_PROGRESSION_FORCE valeur inconnue=" + forçage
                    + " connues=reclame|deblocage consequence=aucun-forcage");
                return false;
            }

            // Claims the free reward of the first visible tier through the local path, so a served
            // reward is refused here.
            bool passe = Reclamer(RecompenseDe(Piste.Gratuite, PremierPalierVisible));

            bool defi = false;
            System.Collections.Generic.IList<Defi> jour = Defis(Cadence.Quotidien);

            for (int k = 0; k < jour.Count; k++)
            {
                if (string.Equals(jour[k].clef, "catch10", System.StringComparison.Ordinal))
                {
                    defi = ReclamerLeDefi(jour[k]);
                    break;
                }
            }

            if (!passe || !defi)
            {
                Debug.LogWarning("[BBBUI2] UI2_PROGRESSION_FORCE etat=reclame passe=" + passe
                    + " defi=" + defi + " consequence=capture-partielle"
                    + " (profil de donnees vide ?)");
            }

            Debug.Log("[BBBUI2] UI2_PROGRESSION_FORCE etat=reclame palier=" + PremierPalierVisible
                + " defi=catch10 xpDeSaison=" + XpDeSaison);
            // Returns true if at least one of the two claims succeeded; a partial result has
            // already been logged above.
            return passe || defi;
        }

        /// <summary>Remet l'état de test à zéro (xp gagné, réclamations, défis, déblocage).</summary>
        public static void ResetForTests()
        {
            // Also removes the provider, so tests start from the demo fallback.
            Fournisseur = null;
            reclamees.Clear();
            defisReclames.Clear();
            xpGagnee = 0;
            DebloqueeEnAttente = null;
            forcageArme = false;
        }

        /// <summary>Verdict d'une réclamation de palier du passe.</summary>
        public struct VerdictDePalier
        {
            public bool reussi;
            public string raison;
            public string pisteGratuite;
            public string pistePremium;
            public bool rejoue;
            public bool retentable;

            public static VerdictDePalier Succes(string gratuite, string premium, bool rejoue)
            {
                return new VerdictDePalier
                {
                    reussi = true,
                    raison = string.Empty,
                    pisteGratuite = gratuite ?? string.Empty,
                    pistePremium = premium ?? string.Empty,
                    rejoue = rejoue
                };
            }

            public static VerdictDePalier Refus(string raison, bool retentable)
            {
                return new VerdictDePalier
                {
                    reussi = false,
                    raison = raison ?? string.Empty,
                    pisteGratuite = string.Empty,
                    pistePremium = string.Empty,
                    retentable = retentable
                };
            }
        }

        /// <summary>Verdict de l'achat du passe premium.</summary>
        public struct VerdictDAchatDuPasse
        {
            public bool reussi;
            public string raison;
            public bool rejoue;
            public bool retentable;

            public static VerdictDAchatDuPasse Succes(bool rejoue)
            {
                return new VerdictDAchatDuPasse
                {
                    reussi = true,
                    raison = string.Empty,
                    rejoue = rejoue
                };
            }

            public static VerdictDAchatDuPasse Refus(string raison, bool retentable)
            {
                return new VerdictDAchatDuPasse
                {
                    reussi = false,
                    raison = raison ?? string.Empty,
                    retentable = retentable
                };
            }
        }

        /// <summary>Verdict d'une réclamation de défi.</summary>
        public struct VerdictDeDefi
        {
            public bool reussi;
            public string raison;
            public string clef;
            public string periode;
            public int xp;
            public bool retentable;

            public static VerdictDeDefi Succes(string clef, string periode, int xp)
            {
                return new VerdictDeDefi
                {
                    reussi = true,
                    raison = string.Empty,
                    clef = clef ?? string.Empty,
                    periode = periode ?? string.Empty,
                    xp = xp
                };
            }

            public static VerdictDeDefi Refus(string raison, bool retentable)
            {
                return new VerdictDeDefi
                {
                    reussi = false,
                    raison = raison ?? string.Empty,
                    clef = string.Empty,
                    periode = string.Empty,
                    retentable = retentable
                };
            }
        }

        /// <summary>Position d'un palier face au palier courant.</summary>
        public enum EtatDePalier
        {
            Passe,
            Courant,
            AVenir
        }

        /// <summary>État d'une case de récompense.</summary>
        public enum EtatDeRecompense
        {
            Reclamable,
            Reclamee,
            PalierNonAtteint,
            PremiumRequis
        }

        /// <summary>État du nom de saison affiché.</summary>
        public enum EtatDuNomDeSaison
        {
            EnAttente,
            Indisponible,
            Aucune,
            Nommee
        }

        /// <summary>Nature de la valeur octroyée par une récompense.</summary>
        public enum NatureDeValeur
        {
            Aucune,
            Or,
            JetonDeCreation,
            XpDeSaison,
            Cosmetique,
            Creature,
            CristalViolet
        }

        /// <summary>Un palier de Prestige servi.</summary>
        public struct PalierDePrestige
        {
            public int niveau;
            public int xpRequise;
            public int baps;
            public string[] objets;
            public bool atteint;
            public bool reclame;
            public bool reclamable;
        }

        /// <summary>Piste du passe.</summary>
        public enum Piste
        {
            Gratuite,
            Premium
        }

        /// <summary>Une case de récompense du passe.</summary>
        public struct Recompense
        {
            public string[] objets;
            public int baps;
            public int credits;
            public int jetons;
            public bool contenuServi;
            public Piste piste;
            public int palier;
            public NatureDeValeur nature;
            public int quantite;
            public string terme;
            public string repli;
            public Support support;
            public string reference;
            public bool verrouillee;
            public bool teaser;
            public bool autoritaire;
            public bool atteinte;
            public bool reclamee;
            public bool reclamable;
        }

        /// <summary>Résumé servi du passe de saison.</summary>
        public struct ResumePasse
        {
            public string saisonId;
            public string titre;
            public string phase;
            public bool active;
            public int xp;
            public int xpDansLePalier;
            public int xpPourLePalier;
            public int palierCourant;
            public int paliersAtteints;
            public int paliersReclames;
            public int totalPaliers;
            public int joursRestants;
            public bool passePremiumPossede;
            public int prixPassePremium;
            public bool achatOuvert;
            public string finDeSaison;
            public string finDeGrace;
            public int[] seuils;
        }

        /// <summary>Support visuel d'une récompense.</summary>
        public enum Support
        {
            Ornement,
            Vignette2D,
            Cosmetique3D,
            Creature3D
        }
    }
}
