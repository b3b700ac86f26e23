/*
 * Builds and queries the display state of a two-track tiered reward pass. DepuisLaSaisonServie
 * reads the season summary, the tier count, the current tier and each tier's rewards from
 * UI2Progression, and turns each reward into a Case through CaseDeLaRecompense, which sets its
 * state, amounts, kind, rarity and ownership. The parallel arrays gratuites and premiums hold tier
 * n at index n - 1, and every query reads them. The navigation methods return a Ref naming a tier
 * and a track, or Ref.Aucune when nothing fits. The text helpers turn a Ref or a Case into
 * localized status, balance, family and end-of-season lines through UI2Strings.
 */
using System;
using System.Globalization;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{

    /// <summary>
    /// The model of the reward pass screen: a band of numbered tiers, each with a free and a premium
    /// case, the current tier, and what each case gives and how it stands (claimable, claimed, locked,
    /// to come or empty). Built from the served season by DepuisLaSaisonServie; without a served
    /// season TotalPaliers is 0 and the band stays empty.
    /// </summary>
    public sealed class UI2ModeleDuPasse
    {
        // ---------------------------------------------------------------- donnees d'affichage

        public int total;
        /// <summary>
        /// Current tier from UI2Progression, clamped to at least 0. It is compared with tier
        /// numbers to decide premium locking, the distance shown in statuses, and where searches
        /// start.
        /// </summary>
        public int courant;
        /// <summary>
        /// Whether the premium pass is owned. It decides the order of the claim searches, the
        /// Verrouillee state and the bottom button action.
        /// </summary>
        public bool premiumPris;

        // The XP thresholds of the tiers as served, in tier order. Empty when nothing is served;
        // XpManquante then falls back to xpPourLePalier per tier.
        public int[] seuils = new int[0];

        // Season XP (0 without a response).
        public int xp;
        // Season XP already inside the open tier, and the amount needed for the next one.
        public int xpDansLePalier;
        public int xpPourLePalier;
        /// <summary>
        /// Served season phase. EnGrace compares it ordinally with "grace", so case or spelling
        /// differences count as not in grace.
        /// </summary>
        public string phase = string.Empty;
        public string saisonId = string.Empty;

        /// <summary>
        /// After DepuisLaSaisonServie both arrays have length total. The empty defaults make loops
        /// bounded by total do nothing on a model with total 0.
        /// </summary>
        public UI2ModeleDuPasse.Case[] gratuites = new UI2ModeleDuPasse.Case[0];
        public UI2ModeleDuPasse.Case[] premiums = new UI2ModeleDuPasse.Case[0];

        public bool EnGrace
        {
            get { return string.Equals(phase, "grace", StringComparison.Ordinal); }
        }

        /// <summary>
        /// Returns a built Vide case for a tier outside 1..track length instead of throwing, so
        /// Ref.Aucune (tier 0) reads as an empty case.
        /// </summary>
        public UI2ModeleDuPasse.Case CaseDe(UI2ModeleDuPasse.Ref r)
        {
            UI2ModeleDuPasse.Case[] piste = r.premium ? premiums : gratuites;
            if (r.palier < 1 || r.palier > piste.Length)
                return new UI2ModeleDuPasse.Case { palier = r.palier, premium = r.premium, etat = UI2ModeleDuPasse.EtatDeCase.Vide };
            return piste[r.palier - 1];
        }

        /// <summary>
        /// True when the tier is in 1..total and at least one of its two cases is not Vide. The
        /// range test runs first, so an out-of-range tier such as 4 with total 3 never indexes the
        /// arrays.
        /// </summary>
        public bool Garni(int palier)
        {
            return palier >= 1 && palier <= total && (!gratuites[palier - 1].EstVide || !premiums[palier - 1].EstVide);
        }

        /// <summary>
        /// Counts claimable cases on both tracks, so a tier whose free and premium cases are both
        /// claimable adds 2. FinDeSaison uses a count of zero to report that everything was
        /// claimed.
        /// </summary>
        public int AReclamer
        {
            get
            {
                int nombre = 0;
                for (int i = 0; i < total; i++)
                {
                    if (gratuites[i].etat == UI2ModeleDuPasse.EtatDeCase.Reclamable) nombre++;
                    if (premiums[i].etat == UI2ModeleDuPasse.EtatDeCase.Reclamable) nombre++;
                }
                return nombre;
            }
        }

        public static UI2ModeleDuPasse DepuisLaSaisonServie()
        {
            UI2ModeleDuPasse modele = new UI2ModeleDuPasse();
            UI2Progression.ResumePasse resume = default(UI2Progression.ResumePasse);
            // The summary counts as served only when a provider exists, TryLirePasse succeeds and
            // it reports at least one tier. Otherwise resume is reset to default, so values from a
            // failed read are never copied.
            bool servi = UI2Progression.Fournisseur != null && UI2Progression.Fournisseur.TryLirePasse(out resume) && resume.totalPaliers > 0;
            if (!servi) resume = default(UI2Progression.ResumePasse);

            // The tier count comes from PalierMaxDeSaison, not from the summary, so tiers are
            // built even when the summary is not served and XP fields stay 0. A value of 0 or less
            // returns the empty model.
            modele.total = Math.Max(0, UI2Progression.PalierMaxDeSaison);
            if (modele.total <= 0) return modele;

            modele.courant = Math.Max(0, UI2Progression.PalierCourant);
            modele.premiumPris = UI2Progression.PassePremiumPossede;
            if (servi)
            {
                modele.xp = resume.xp;
                modele.xpDansLePalier = resume.xpDansLePalier;
                modele.xpPourLePalier = resume.xpPourLePalier;
                modele.phase = resume.phase ?? string.Empty;
                modele.saisonId = resume.saisonId ?? string.Empty;
                modele.seuils = resume.seuils ?? new int[0];
            }

            modele.gratuites = new UI2ModeleDuPasse.Case[modele.total];
            modele.premiums = new UI2ModeleDuPasse.Case[modele.total];
            // Every per-tier reward read runs inside the scope returned by
            // GrouperLesLecturesCosmetiques, which is disposed after the last tier.
            using (UI2Stubs.GrouperLesLecturesCosmetiques())
            {
                for (int palier = 1; palier <= modele.total; palier++)
                {
                    UI2Progression.Recompense gratuite = UI2Progression.RecompenseDe(UI2Progression.Piste.Gratuite, palier);
                    modele.gratuites[palier - 1] = CaseDeLaRecompense(gratuite, palier, false, modele.premiumPris, false);
                    // The premium case counts its tier as reached when the free reward of that
                    // tier is marked reached or the tier is at or below courant. A premium case
                    // can therefore lock even when its own reward lacks the reached flag.
                    modele.premiums[palier - 1] = CaseDeLaRecompense(UI2Progression.RecompenseDe(UI2Progression.Piste.Premium, palier),
                        palier, true, modele.premiumPris, gratuite.atteinte || palier <= modele.courant);
                }
            }
            return modele;
        }

        public static UI2ModeleDuPasse.Case CaseDeLaRecompense(UI2Progression.Recompense r, int palier, bool premium, bool premiumPris, bool palierAtteint = false)
        {
            UI2ModeleDuPasse.Case c = new UI2ModeleDuPasse.Case
            {
                palier = palier,
                premium = premium,
                brute = r,
                cle = string.Empty,
                montants = new UI2ModeleDuPasse.Montant[0]
            };
            // A reward that ContientGain rejects becomes Vide at once, keeping the empty key and
            // empty amount array set above.
            if (!UI2PassScreen.ContientGain(r))
            {
                c.etat = UI2ModeleDuPasse.EtatDeCase.Vide;
                c.genre = UI2ModeleDuPasse.Genre.Vide;
                return c;
            }

            // Order of precedence: claimed, then claimable, then locked, then to come. For
            // example, a premium case with the pass not owned, not claimable, and palierAtteint
            // true is Verrouillee; the same case with the pass owned is AVenir.
            c.etat = r.reclamee ? UI2ModeleDuPasse.EtatDeCase.Reclamee
                : r.reclamable ? UI2ModeleDuPasse.EtatDeCase.Reclamable
                : premium && !premiumPris && (r.atteinte || palierAtteint) ? UI2ModeleDuPasse.EtatDeCase.Verrouillee
                : UI2ModeleDuPasse.EtatDeCase.AVenir;

            // The explicit fields add up to three amounts, in the order gold, violet crystal, blue
            // crystal.
            List<UI2ModeleDuPasse.Montant> montants = new List<UI2ModeleDuPasse.Montant>(3);
            if (r.baps > 0) montants.Add(new UI2ModeleDuPasse.Montant { monnaie = UI2Monnaie.Or, nombre = r.baps });
            if (r.credits > 0) montants.Add(new UI2ModeleDuPasse.Montant { monnaie = UI2Monnaie.CristalViolet, nombre = r.credits });
            if (r.jetons > 0) montants.Add(new UI2ModeleDuPasse.Montant { monnaie = UI2Monnaie.CristalBleu, nombre = r.jetons });
            // Used only when the content is not served and no explicit amount was found. Then
            // quantite becomes a single amount whose currency follows the reward's nature; any
            // other nature adds nothing.
            if (!r.contenuServi && montants.Count == 0 && r.quantite > 0)
            {
                if (r.nature == UI2Progression.NatureDeValeur.Or)
                    montants.Add(new UI2ModeleDuPasse.Montant { monnaie = UI2Monnaie.Or, nombre = r.quantite });
                else if (r.nature == UI2Progression.NatureDeValeur.CristalViolet)
                    montants.Add(new UI2ModeleDuPasse.Montant { monnaie = UI2Monnaie.CristalViolet, nombre = r.quantite });
                else if (r.nature == UI2Progression.NatureDeValeur.JetonDeCreation)
                    montants.Add(new UI2ModeleDuPasse.Montant { monnaie = UI2Monnaie.CristalBleu, nombre = r.quantite });
            }
            c.montants = montants.ToArray();

            // The key is the first listed object. Only when that is missing or empty does a 3D
            // cosmetic fall back to its reference.
            string cle = r.objets != null && r.objets.Length != 0 ? r.objets[0] : null;
            if (string.IsNullOrEmpty(cle) && r.support == UI2Progression.Support.Cosmetique3D && !string.IsNullOrEmpty(r.reference))
                cle = r.reference;

            if (!string.IsNullOrEmpty(cle))
            {
                c.cle = cle;
                string emplacement;
                int rang;
                // The key is classified in this order: studio piece, then pass identity reward,
                // then accessory. Any key matching neither of the first two is treated as an
                // accessory.
                if (UI2OffresDeRecompenses.TryPieceDeStudio(cle, out emplacement, out rang))
                {
                    c.genre = UI2ModeleDuPasse.Genre.PieceDeStudio;
                    c.rarete = rang;
                }
                else if (UI2PassScreen.EstUneRecompenseDuPasse(cle))
                {
                    c.genre = UI2ModeleDuPasse.Genre.Identite;
                    UI2EditeurDeCarte.Entree entree;
                    // Rarity is 0 when no identity entry is found for the key.
                    c.rarete = UI2OffresDeRecompenses.TryEntreeDIdentite(cle, out entree) ? entree.rang : 0;
                }
                else
                {
                    c.genre = UI2ModeleDuPasse.Genre.Accessoire;
                    UI2Stubs.Cosmetique objet = UI2PassScreen.ObjetDuPasse(cle);
                    c.chapeau = objet.chapeau;
                    c.rarete = objet.rarete;
                }
            }
            else
            {
                // With no key and no amount the case becomes Vide, even though ContientGain
                // accepted the reward, so its state is overwritten too.
                c.genre = c.montants.Length == 0 ? UI2ModeleDuPasse.Genre.Vide : UI2ModeleDuPasse.Genre.Monnaies;
                if (c.genre == UI2ModeleDuPasse.Genre.Vide)
                    c.etat = UI2ModeleDuPasse.EtatDeCase.Vide;
            }

            // Ownership is checked only for cases that are neither claimed nor empty. A Monnaies
            // case always ends false because DejaPossede has no branch for it.
            c.possedee = c.etat != UI2ModeleDuPasse.EtatDeCase.Reclamee && c.etat != UI2ModeleDuPasse.EtatDeCase.Vide
                && DejaPossede(c.genre, c.cle);
            return c;
        }

        /// <summary>
        /// First finds the earliest tier with a claimable case. Within a tier, premium comes before
        /// free when the pass is owned; otherwise free comes first, then premium. If nothing is
        /// claimable, it searches from courant (clamped to 1..total) forward, then backward, taking
        /// free before premium. Example: total 10, courant 4, tiers 4 to 10 empty, tier 2 free
        /// filled: the result is tier 2 free. With no filled case it returns Aucune.
        /// </summary>
        public UI2ModeleDuPasse.Ref DesignationParDefaut()
        {
            for (int palier = 1; palier <= total; palier++)
            {
                if (premiumPris && premiums[palier - 1].etat == UI2ModeleDuPasse.EtatDeCase.Reclamable)
                    return new UI2ModeleDuPasse.Ref(palier, true);
                if (gratuites[palier - 1].etat == UI2ModeleDuPasse.EtatDeCase.Reclamable)
                    return new UI2ModeleDuPasse.Ref(palier, false);
                if (premiums[palier - 1].etat == UI2ModeleDuPasse.EtatDeCase.Reclamable)
                    return new UI2ModeleDuPasse.Ref(palier, true);
            }
            int depart = Math.Max(1, Math.Min(courant, total));
            for (int palier = depart; palier <= total; palier++)
            {
                if (!gratuites[palier - 1].EstVide) return new UI2ModeleDuPasse.Ref(palier, false);
                if (!premiums[palier - 1].EstVide) return new UI2ModeleDuPasse.Ref(palier, true);
            }
            for (int palier = depart - 1; palier >= 1; palier--)
            {
                if (!gratuites[palier - 1].EstVide) return new UI2ModeleDuPasse.Ref(palier, false);
                if (!premiums[palier - 1].EstVide) return new UI2ModeleDuPasse.Ref(palier, true);
            }
            return UI2ModeleDuPasse.Ref.Aucune;
        }

        /// <summary>
        /// Runs the same claim search as the first loop of DesignationParDefaut, always from tier
        /// 1. apres is returned only when nothing is claimable.
        /// </summary>
        public UI2ModeleDuPasse.Ref ProchaineAReclamer(UI2ModeleDuPasse.Ref apres)
        {
            for (int palier = 1; palier <= total; palier++)
            {
                if (premiumPris && premiums[palier - 1].etat == UI2ModeleDuPasse.EtatDeCase.Reclamable)
                    return new UI2ModeleDuPasse.Ref(palier, true);
                if (gratuites[palier - 1].etat == UI2ModeleDuPasse.EtatDeCase.Reclamable)
                    return new UI2ModeleDuPasse.Ref(palier, false);
                if (premiums[palier - 1].etat == UI2ModeleDuPasse.EtatDeCase.Reclamable)
                    return new UI2ModeleDuPasse.Ref(palier, true);
            }
            return apres;
        }

        /// <summary>
        /// Steps along the same track by adding sens each time, skipping empty cases. It returns
        /// Aucune once the walk leaves 1..total.
        /// </summary>
        public UI2ModeleDuPasse.Ref Voisine(UI2ModeleDuPasse.Ref depuis, int sens)
        {
            UI2ModeleDuPasse.Case[] piste = depuis.premium ? premiums : gratuites;
            for (int palier = depuis.palier + sens; palier >= 1 && palier <= total; palier += sens)
            {
                if (!piste[palier - 1].EstVide)
                    return new UI2ModeleDuPasse.Ref(palier, depuis.premium);
            }
            return UI2ModeleDuPasse.Ref.Aucune;
        }

        /// <summary>
        /// Tries the same tier on the other track first, then moves outward one step at a time,
        /// checking the later tier before the earlier one. Example: from tier 5 free, with premium
        /// tier 5 empty and tiers 4 and 6 filled, the result is tier 6 premium.
        /// </summary>
        public UI2ModeleDuPasse.Ref AutreRang(UI2ModeleDuPasse.Ref depuis)
        {
            UI2ModeleDuPasse.Case[] autre = depuis.premium ? gratuites : premiums;
            if (depuis.palier >= 1 && depuis.palier <= total && !autre[depuis.palier - 1].EstVide)
                return new UI2ModeleDuPasse.Ref(depuis.palier, !depuis.premium);
            for (int ecart = 1; ecart < total; ecart++)
            {
                int avant = depuis.palier - ecart;
                int apres = depuis.palier + ecart;
                if (apres <= total && apres >= 1 && !autre[apres - 1].EstVide)
                    return new UI2ModeleDuPasse.Ref(apres, !depuis.premium);
                if (avant >= 1 && avant <= total && !autre[avant - 1].EstVide)
                    return new UI2ModeleDuPasse.Ref(avant, !depuis.premium);
            }
            return UI2ModeleDuPasse.Ref.Aucune;
        }

        /// <summary>
        /// The target is clamped to 1..total and the search spreads outward from it on the same
        /// track, checking the side the jump points to first. Example: total 10, from tier 3 with
        /// -5 gives target 1 and sign -1; every devant is below 1, so the derriere side walks
        /// upward. A jump of 0 counts as forward.
        /// </summary>
        public UI2ModeleDuPasse.Ref Saut(UI2ModeleDuPasse.Ref depuis, int paliers)
        {
            int cible = Math.Max(1, Math.Min(total, depuis.palier + paliers));
            UI2ModeleDuPasse.Case[] piste = depuis.premium ? premiums : gratuites;
            int signe = Math.Sign(paliers == 0 ? 1 : paliers);
            for (int ecart = 0; ecart < total; ecart++)
            {
                int devant = cible + ecart * signe;
                int derriere = cible - ecart * signe;
                if (devant >= 1 && devant <= total && !piste[devant - 1].EstVide)
                    return new UI2ModeleDuPasse.Ref(devant, depuis.premium);
                if (derriere >= 1 && derriere <= total && !piste[derriere - 1].EstVide)
                    return new UI2ModeleDuPasse.Ref(derriere, depuis.premium);
            }
            // When the whole track is empty, falls back to the other track near the target. If
            // that also fails, the starting Ref is returned unchanged.
            UI2ModeleDuPasse.Ref autre = AutreRang(new UI2ModeleDuPasse.Ref(cible, depuis.premium));
            return autre.Valide ? autre : depuis;
        }

        /// <summary>
        /// Uses the current tier, clamped, on the free track, then the premium track. If both are
        /// empty, a zero jump finds the nearest filled free case, later tier first at equal
        /// distance, and then the other track.
        /// </summary>
        public UI2ModeleDuPasse.Ref StationCourante()
        {
            int palier = Math.Max(1, Math.Min(courant, total));
            if (total < 1) return UI2ModeleDuPasse.Ref.Aucune;
            if (!gratuites[palier - 1].EstVide) return new UI2ModeleDuPasse.Ref(palier, false);
            if (!premiums[palier - 1].EstVide) return new UI2ModeleDuPasse.Ref(palier, true);
            return Saut(new UI2ModeleDuPasse.Ref(palier, false), 0);
        }

        /// <summary>
        /// Looks only at tiers strictly after courant and only at accessories; identity and studio
        /// rewards are ignored. Within a tier, premium is checked first, and only when the pass is
        /// owned.
        /// </summary>
        public UI2ModeleDuPasse.Ref ProchainObjet()
        {
            for (int palier = Math.Max(1, courant + 1); palier <= total; palier++)
            {
                if (premiumPris && premiums[palier - 1].genre == UI2ModeleDuPasse.Genre.Accessoire)
                    return new UI2ModeleDuPasse.Ref(palier, true);
                if (gratuites[palier - 1].genre == UI2ModeleDuPasse.Genre.Accessoire)
                    return new UI2ModeleDuPasse.Ref(palier, false);
            }
            return UI2ModeleDuPasse.Ref.Aucune;
        }

        /// <summary>
        /// A claimable case gives Reclamer on either track. Otherwise, without the pass, the result
        /// is always Obtenir, even on a free case. With the pass, only a claimed accessory gives
        /// Equiper.
        /// </summary>
        public UI2ModeleDuPasse.Action ActionDe(UI2ModeleDuPasse.Ref r)
        {
            UI2ModeleDuPasse.Case c = CaseDe(r);
            if (c.etat == UI2ModeleDuPasse.EtatDeCase.Reclamable) return UI2ModeleDuPasse.Action.Reclamer;
            if (!premiumPris) return UI2ModeleDuPasse.Action.Obtenir;
            if (c.etat == UI2ModeleDuPasse.EtatDeCase.Reclamee && c.genre == UI2ModeleDuPasse.Genre.Accessoire)
                return UI2ModeleDuPasse.Action.Equiper;
            return UI2ModeleDuPasse.Action.Aucune;
        }

        /// <summary>
        /// With a positive served threshold, returns that threshold minus total XP, floored at 0.
        /// Otherwise it estimates from the current tier: courant 4, 1000 XP per tier and 300
        /// already in the tier give (6 - 4) * 1000 - 300 = 1700 for tier 6. A per-tier value of 0
        /// is treated as 1.
        /// </summary>
        public int XpManquante(int palier)
        {
            if (seuils != null && palier >= 1 && palier <= seuils.Length && seuils[palier - 1] > 0)
                return Math.Max(0, seuils[palier - 1] - xp);
            int parPalier = Math.Max(1, xpPourLePalier);
            return Math.Max(0, (palier - courant) * parPalier - xpDansLePalier);
        }

        /// <summary>
        /// Fills a full text, a short text, a lock flag and a check flag. Offline overrides
        /// everything, then already owned; each state then picks its wording.
        /// </summary>
        public void Statut(UI2ModeleDuPasse.Ref r, string langue, bool horsLigne, out string plein, out string court, out bool cadenas, out bool coche)
        {
            plein = court = string.Empty;
            cadenas = coche = false;
            if (horsLigne)
            {
                plein = court = Mot("ui2_passe_r_hors_ligne", langue, "Offline");
                return;
            }
            UI2ModeleDuPasse.Case c = CaseDe(r);
            if (c.possedee)
            {
                plein = court = Mot("ui2_passe_r_deja_a_toi", langue, "Already yours");
                coche = true;
                return;
            }
            switch (c.etat)
            {
                case UI2ModeleDuPasse.EtatDeCase.Reclamable:
                    // A claimable free case, while the pass is not owned, advertises its premium
                    // twin of the same tier. The full text joins the twin's name and amounts with
                    // " · ", and the short text keeps the name, or the amounts when there is no
                    // name. Any other claimable case leaves both texts empty.
                    if (!r.premium && !premiumPris)
                    {
                        UI2ModeleDuPasse.Case jumelle = CaseDe(new UI2ModeleDuPasse.Ref(r.palier, true));
                        if (!jumelle.EstVide)
                        {
                            string nom = jumelle.PorteUnObjet ? NomDeLaCase(jumelle) : string.Empty;
                            string montants = MontantsEnMots(jumelle.montants, langue);
                            string tout = string.IsNullOrEmpty(nom) ? montants : string.IsNullOrEmpty(montants) ? nom : nom + " · " + montants;
                            plein = UI2Strings.Format("ui2_passe_r_jumeau", langue, "Premium: {0}", tout);
                            court = UI2Strings.Format("ui2_passe_r_jumeau", langue, "Premium: {0}", string.IsNullOrEmpty(nom) ? montants : nom);
                            cadenas = true;
                        }
                    }
                    return;
                case UI2ModeleDuPasse.EtatDeCase.Verrouillee:
                    plein = court = Mot("ui2_passe_r_avec_premium", langue, "With the premium pass");
                    cadenas = true;
                    return;
                case UI2ModeleDuPasse.EtatDeCase.Reclamee:
                    plein = court = Mot("ui2_passe_r_reclame", langue, "Claimed");
                    coche = true;
                    return;
                case UI2ModeleDuPasse.EtatDeCase.AVenir:
                    {
                        // A premium case at or below the current tier, with the pass not owned,
                        // shows the premium message even in the to-come state.
                        if (r.premium && !premiumPris && r.palier <= courant)
                        {
                            plein = court = Mot("ui2_passe_r_avec_premium", langue, "With the premium pass");
                            cadenas = true;
                            return;
                        }
                        // The distance is at least 1, so the current or a past tier reads as one
                        // tier away. Example: courant 4, tier 7 gives "In 3 tiers", and the full
                        // text puts the missing XP in front of it with its first letter
                        // lowercased.
                        int ecart = Math.Max(1, r.palier - courant);
                        string dans = UI2Strings.AuSingulier(ecart, langue)
                            ? Mot("ui2_passe_r_dans_un", langue, "In 1 tier")
                            : UI2Strings.Format("ui2_passe_r_dans", langue, "In {0} tiers", UI2HubScreen.Nombre(ecart));
                        court = dans;
                        plein = UI2Strings.Format("ui2_passe_r_encore", langue, "{0} XP to go · {1}",
                            UI2HubScreen.Nombre(XpManquante(r.palier)), MinusculeInitiale(dans, langue));
                        if (r.premium && !premiumPris) cadenas = true;
                        return;
                    }
                default:
                    return;
            }
        }

        /// <summary>
        /// Reports ownership only when the relevant domain is served; otherwise it returns false.
        /// An identity reward also needs a matching account object that is not retired.
        /// </summary>
        public static bool DejaPossede(UI2ModeleDuPasse.Genre genre, string cle)
        {
            if (string.IsNullOrEmpty(cle)) return false;
            switch (genre)
            {
                case UI2ModeleDuPasse.Genre.Accessoire:
                case UI2ModeleDuPasse.Genre.PieceDeStudio:
                    return UI2EtatsDeDomaine.Servi("cosmetics") && UI2Stubs.CosmetiquePossede(cle);
                case UI2ModeleDuPasse.Genre.Identite:
                    UI2RecompensesDuCompte.Objet objet;
                    return UI2RecompensesDuCompte.EtatCourant == UI2RecompensesDuCompte.Etat.Servi
                        && UI2RecompensesDuCompte.TryObjet(cle, out objet) && !objet.retire;
                default:
                    return false;
            }
        }

        public static string LigneUn(UI2ModeleDuPasse.Ref r, string langue)
        {
            return UI2Strings.Format(r.premium ? "ui2_passe_r_palier_premium" : "ui2_passe_r_palier_gratuit", langue,
                r.premium ? "Tier {0} · premium" : "Tier {0} · free", UI2HubScreen.Nombre(r.palier));
        }

        /// <summary>
        /// For a claimable case, lists the balance after the claim for each amount: 200 gold plus a
        /// 50 gold reward gives 250. Otherwise only the current balance of the first amount's
        /// currency is shown.
        /// </summary>
        public static string LigneDeSolde(UI2ModeleDuPasse.Case c, string langue, int pieces, int credits, int jetons)
        {
            if (c.montants == null || c.montants.Length == 0) return string.Empty;
            if (c.etat == UI2ModeleDuPasse.EtatDeCase.Reclamable)
            {
                List<string> morceaux = new List<string>(c.montants.Length);
                for (int i = 0; i < c.montants.Length; i++)
                {
                    int apres = Solde(c.montants[i].monnaie, pieces, credits, jetons) + c.montants[i].nombre;
                    morceaux.Add(UI2HubScreen.Nombre(apres) + " " + NomDeMonnaie(c.montants[i].monnaie, apres, langue));
                }
                return UI2Strings.Format("ui2_passe_r_solde_apres", langue, "Balance after: {0}", string.Join(" · ", morceaux.ToArray()));
            }
            UI2Monnaie monnaie = c.montants[0].monnaie;
            int solde = Solde(monnaie, pieces, credits, jetons);
            return UI2Strings.Format("ui2_passe_r_ton_solde", langue, "Your balance: {0}",
                UI2HubScreen.Nombre(solde) + " " + NomDeMonnaie(monnaie, solde, langue));
        }

        /// <summary>
        /// Any currency other than violet crystal and gold maps to the jetons balance.
        /// </summary>
        private static int Solde(UI2Monnaie m, int pieces, int credits, int jetons)
        {
            switch (m)
            {
                case UI2Monnaie.CristalViolet: return credits;
                case UI2Monnaie.Or: return pieces;
            }
            return jetons;
        }

        /// <summary>
        /// Only the token name changes with the count, singular or plural; the gold and credit
        /// names ignore nombre.
        /// </summary>
        public static string NomDeMonnaie(UI2Monnaie m, int nombre, string langue)
        {
            switch (m)
            {
                case UI2Monnaie.Or:
                    return UI2Boutique.NomDesBaps(langue);
                case UI2Monnaie.CristalViolet:
                    return Mot("ui2_passe_r_credits", langue, "credits");
                default:
                    if (!UI2Strings.AuSingulier(nombre, langue))
                        return Mot("ui2_passe_r_jetons", langue, "Tokens");
                    return Mot("ui2_passe_r_jeton", langue, "Token");
            }
        }

        /// <summary>
        /// Each amount becomes "+N name", and the parts are joined with " · ".
        /// </summary>
        public static string MontantsEnMots(UI2ModeleDuPasse.Montant[] montants, string langue)
        {
            if (montants == null || montants.Length == 0) return string.Empty;
            List<string> morceaux = new List<string>(montants.Length);
            for (int i = 0; i < montants.Length; i++)
                morceaux.Add("+" + UI2HubScreen.Nombre(montants[i].nombre) + " " + NomDeMonnaie(montants[i].monnaie, montants[i].nombre, langue));
            return string.Join(" · ", morceaux.ToArray());
        }

        /// <summary>
        /// Object cases use the item name in sentence case. Other cases show their amounts in the
        /// current language, whatever language the caller uses.
        /// </summary>
        public static string NomDeLaCase(UI2ModeleDuPasse.Case c)
        {
            if (c.PorteUnObjet)
                return UI2CasseDePhrase.EnPhrase(UI2PassScreen.NomDObjetDuPasse(c.cle));
            return MontantsEnMots(c.montants, UI2Strings.CurrentLanguageCode());
        }

        /// <summary>
        /// Finds a category by kind; Monnaies and Vide leave it null. The shop family name comes
        /// first; otherwise the pass term is resolved and capitalized, and otherwise the result is
        /// empty.
        /// </summary>
        public static string FamilleDeLaCase(UI2ModeleDuPasse.Case c, string langue)
        {
            string categorie = null;
            switch (c.genre)
            {
                case UI2ModeleDuPasse.Genre.Accessoire:
                    categorie = UI2PassScreen.ObjetDuPasse(c.cle).categorie;
                    break;
                case UI2ModeleDuPasse.Genre.Identite:
                    UI2EditeurDeCarte.Entree entree;
                    categorie = UI2OffresDeRecompenses.TryEntreeDIdentite(c.cle, out entree) ? entree.kind : null;
                    break;
                case UI2ModeleDuPasse.Genre.PieceDeStudio:
                    string emplacement;
                    int rang;
                    categorie = UI2OffresDeRecompenses.TryPieceDeStudio(c.cle, out emplacement, out rang) ? emplacement : null;
                    break;
            }
            string famille = UI2ModeleDeLaBoutique.FamilleDeLaCategorie(categorie, langue);
            if (!string.IsNullOrEmpty(famille)) return famille;
            string terme = TermeDeFamille(c);
            if (!string.IsNullOrEmpty(terme))
                return UI2ModeleDeLaBoutique.Capitaliser(UI2Strings.Resolve(terme, langue, terme));
            return string.Empty;
        }

        public static string TermeDeFamille(UI2ModeleDuPasse.Case c)
        {
            switch (c.genre)
            {
                case UI2ModeleDuPasse.Genre.Accessoire:
                    return UI2PassScreen.TermeDeCategorieDuPasse(UI2PassScreen.ObjetDuPasse(c.cle).categorie);
                case UI2ModeleDuPasse.Genre.Identite:
                    UI2EditeurDeCarte.Entree entree;
                    if (!UI2OffresDeRecompenses.TryEntreeDIdentite(c.cle, out entree)) return null;
                    return UI2PassScreen.TermeDeFamilleDuPasse(entree.kind);
                case UI2ModeleDuPasse.Genre.PieceDeStudio:
                    string emplacement;
                    int rang;
                    if (!UI2OffresDeRecompenses.TryPieceDeStudio(c.cle, out emplacement, out rang)) return null;
                    return UI2PassScreen.TermeDEmplacementDuPasse(emplacement);
                default:
                    return null;
            }
        }

        /// <summary>
        /// In grace, reports that everything is claimed when nothing is claimable, else the
        /// claim-until date. Outside grace it gives the end date. A date that cannot be parsed
        /// yields an empty line.
        /// </summary>
        public string FinDeSaison(string finServie, string graceServie, string langue)
        {
            if (EnGrace)
            {
                if (AReclamer == 0)
                    return Mot("ui2_passe_r_grace_tout", langue, "Season ended · everything claimed");
                string grace = DateEnMots(graceServie, langue);
                if (!string.IsNullOrEmpty(grace))
                    return UI2Strings.Format("ui2_passe_r_grace", langue, "Season ended · claim until {0}", grace);
                return string.Empty;
            }
            string fin = DateEnMots(finServie, langue);
            if (!string.IsNullOrEmpty(fin))
                return UI2Strings.Format("ui2_passe_r_fin", langue, "Ends on {0}", fin);
            return string.Empty;
        }

        /// <summary>
        /// Parses with the invariant culture and treats a date with no offset as UTC, then shows it
        /// in local time. French puts the day before the month name; every other language uses
        /// English, month first.
        /// </summary>
        public static string DateEnMots(string iso, string langue)
        {
            DateTime date;
            if (string.IsNullOrWhiteSpace(iso) || !DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date))
                return string.Empty;
            bool francais = string.Equals(langue, "fr", StringComparison.OrdinalIgnoreCase);
            CultureInfo culture = francais ? new CultureInfo("fr-FR") : new CultureInfo("en-US");
            return date.ToLocalTime().ToString(francais ? "d MMMM" : "MMMM d", culture);
        }

        private static string Mot(string terme, string langue, string repli)
        {
            return UI2Strings.Resolve(terme, langue, repli);
        }

        /// <summary>
        /// Lowercases only the first character, using French rules for "fr" and invariant rules
        /// otherwise.
        /// </summary>
        private static string MinusculeInitiale(string texte, string langue)
        {
            if (string.IsNullOrEmpty(texte)) return texte;
            CultureInfo culture = string.Equals(langue, "fr", StringComparison.OrdinalIgnoreCase)
                ? new CultureInfo("fr-FR") : CultureInfo.InvariantCulture;
            return char.ToLower(texte[0], culture).ToString() + texte.Substring(1);
        }

        public struct Case
        {
            public int palier;
            public bool premium;
            public UI2ModeleDuPasse.EtatDeCase etat;
            public UI2ModeleDuPasse.Genre genre;
            // Key of the object; empty on a Monnaies case and on a Vide case.
            public string cle;
            public HatType chapeau;
            public int rarete;
            public UI2ModeleDuPasse.Montant[] montants;
            // The served reward this case was built from.
            public UI2Progression.Recompense brute;
            // The reward is already owned elsewhere (not counted on a claimed or empty case).
            public bool possedee;

            public bool EstVide { get { return etat == UI2ModeleDuPasse.EtatDeCase.Vide; } }
            /// <summary>
            /// True only for the three object kinds; Monnaies and Vide carry no object.
            /// </summary>
            public bool PorteUnObjet
            {
                get
                {
                    return genre == UI2ModeleDuPasse.Genre.Accessoire || genre == UI2ModeleDuPasse.Genre.Identite
                        || genre == UI2ModeleDuPasse.Genre.PieceDeStudio;
                }
            }
        }

        public struct Montant
        {
            public UI2Monnaie monnaie;
            public int nombre;
        }

        /// <summary>
        /// Names one case by tier and track; tier 0 means none. The hash palier * 2 + track gives
        /// each tier and track pair its own value, and ToString gives, for example, "3p" for tier 3
        /// premium.
        /// </summary>
        public struct Ref : System.IEquatable<UI2ModeleDuPasse.Ref>
        {
            public int palier;
            public bool premium;
            public Ref(int palier, bool premium) { this.palier = palier; this.premium = premium; }
            public bool Valide { get { return palier > 0; } }
            public bool Equals(UI2ModeleDuPasse.Ref autre) { return palier == autre.palier && premium == autre.premium; }
            public override bool Equals(object obj) { return obj is UI2ModeleDuPasse.Ref && Equals((UI2ModeleDuPasse.Ref)obj); }
            public override int GetHashCode() { return palier * 2 + (premium ? 1 : 0); }
            public override string ToString() { return palier + (premium ? "p" : "g"); }
            public static readonly UI2ModeleDuPasse.Ref Aucune = new UI2ModeleDuPasse.Ref(0, false);
        }

        /// <summary>
        /// Vide is the first member of both enums, so a default Case is empty in state and kind.
        /// </summary>
        public enum EtatDeCase { Vide, Reclamable, Reclamee, Verrouillee, AVenir }
        public enum Genre { Vide, Monnaies, Accessoire, Identite, PieceDeStudio }

        /// <summary>What the bottom button does with the selected reward.</summary>
        public enum Action { Aucune, Reclamer, Obtenir, Equiper }
    }
}
