/*
 * Drives a season-pass screen: a two-row track of tiers (free and premium), a detail card for one
 * cell, a featured creature with captions, a header with the season name and end, balance pills
 * and an offline badge. ApplyData and the base class's stepwise hook both run PoserParUnites,
 * which rebuilds the model from the served season, picks the designated cell, hands the model to
 * the track, then paints the card and the creature. The track calls back through the IHote methods
 * to designate, hover, claim or leave, and each of those updates designee or survolee before
 * repainting the track state and the card. OnUpdate polls the payment state, the device kind, the
 * focus and the network, and reads shortcuts only while the screen is on top. Claims and equips
 * are asynchronous requests guarded by in-flight flags, and their callbacks rebuild the data
 * before reacting to the verdict.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SOLVEDEX.UI2 {
    public sealed class UI2PassScreen : UI2HubScreen, UI2RubanDuPasse.IHote, IUI2MarqueDeSelectionLocale, IUI2PoseSonEtatHorsLigne {
        /// <summary>
        /// Forced offline, loading and minutes values are written only by PoserUneDemonstration;
        /// horsLigneForce also makes OperationServeurPossible false and fixes the offline
        /// countdown.
        /// </summary>
        [NonSerialized] private bool horsLigneForce;
        [NonSerialized] private bool chargementForce;
        [NonSerialized] private int minutesForcees;
        /// <summary>
        /// Unscaled time before which SuivreLeReseau does nothing; writing zero makes the next call
        /// refresh at once.
        /// </summary>
        [NonSerialized] private float prochaineLectureDuReseau;
        /// <summary>
        /// Device kind the prompts were last laid out for; PoserLesTouchesDeLAppareil skips its
        /// work while UI2Peripherique.Courant still equals it, unless called with force.
        /// </summary>
        [NonSerialized] private UI2Peripherique.Genre appareilPose = (UI2Peripherique.Genre)(-1);
        /// <summary>
        /// Offline state last pushed to the track and card, so SuivreLeReseau repaints them only
        /// when the state flips.
        /// </summary>
        [NonSerialized] private bool horsLignePose;
        /// <summary>
        /// Set while a claim request is pending and cleared first thing in its callback, so
        /// ReclamerLaCase refuses a second claim until the verdict arrives.
        /// </summary>
        [NonSerialized] private bool reclamationEnVol;
        /// <summary>
        /// Current claim pop tween; JouerLePop completes and kills it before starting another on
        /// any cell.
        /// </summary>
        [NonSerialized] private Tween popDeReclamation;
        /// <summary>
        /// True when the card last painted a credit shortfall; together with releveDuManque, it
        /// lets OnUpdate repaint the card only when the payment state moves under a visible
        /// shortfall.
        /// </summary>
        [NonSerialized] private bool manqueAffiche;
        [NonSerialized] private int releveDuManque = -1;
        /// <summary>
        /// Guards EquiperLaCase the same way reclamationEnVol guards claims.
        /// </summary>
        [NonSerialized] private bool equipementEnVol;
        /// <summary>
        /// Optional equip request; when null, EquiperLaCase uses
        /// UI2Cosmetiques.DemanderLEquipementDeduit with the same creature, key and callback
        /// arguments.
        /// </summary>
        [NonSerialized] internal System.Action<string, string, System.Action<UI2Cosmetiques.VerdictDEquipement>> gesteDEquipement;

        public const string CatalogName = "UI2PassScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2PassScreen";
        public const string Tag = "[BBBUI2] UI2_PASSE";

        public UI2ButtonStyle boutonRetour;
        public RectTransform toucheEchap;
        public Image glypheB;
        public TextMeshProUGUI titre;
        public TextMeshProUGUI sousTitre;
        public TextMeshProUGUI finDeSaison;
        public RectTransform puceDesVoisines;
        public TextMeshProUGUI texteDesVoisines;
        public float retraitDesVoisines;
        public bool enTeteAuChrome;
        public float centreDeLaSaison;
        public RectTransform soldes;
        public UI2ButtonStyle boutonPlus;
        public RectTransform pastilleHorsLigne;
        public TextMeshProUGUI texteHorsLigne;
        public UI2DioramaDeVitrine studio;
        public UI2CreatureStage vedette;
        public TextMeshProUGUI legendeHaut;
        public TextMeshProUGUI legendeBas;
        public UI2RubanDuPasse ruban;
        public UI2FicheDuPasse fiche;
        public Sprite visuelDuPremium;
        public RectTransform aidesDeSaut;
        public TextMeshProUGUI texteDesSauts;
        public RectTransform glypheRT;
        public UI2ButtonStyle puceTonPalier;
        public TextMeshProUGUI textePuce;
        public Image glypheY;
        public TextMeshProUGUI misAJour;
        public UI2AnneauDeFocus anneauDeFocus;
        public UI2RegionDeFocus regionPiste;
        public UI2RegionDeFocus regionFiche;
        public UI2RegionDeFocus regionEnTete;
        public UI2CadreDeComposition cadreDuTelephone;
        public GameObject blocDesPistes;
        public TextMeshProUGUI etatVide;
        public GameObject silhouetteDuRuban;

        protected override bool PoseLesDonneesSousLaCache => true;

        protected override int EtapesAvantLesDonnees => 1;

        /// <summary>
        /// Single pre-data step: reports true outside play mode, or once the "pass" list is no
        /// longer pending in UI2EtatVisible.
        /// </summary>
        protected override bool JouerUneEtapeAvantLesDonnees(int etape) {
            return !Application.isPlaying || !UI2EtatVisible.ListeEnAttente("pass");
        }

        /// <summary>
        /// Exposes the stepwise layout of PoserParUnites to the base class, passing through each
        /// value it yields.
        /// </summary>
        protected override IEnumerable<bool> PoserLesDonneesParUnites() {
            foreach (bool encorePrise in PoserParUnites()) {
                yield return encorePrise;
            }
        }

        /// <summary>
        /// Payment Releve last seen for the Plus button; starting at int.MinValue makes the first
        /// comparison in RepeindreLeManqueSiLeReleveAChange unequal unless Releve is itself
        /// int.MinValue.
        /// </summary>
        [NonSerialized] private int releveDuPlus = int.MinValue;
        /// <summary>
        /// Replaced on every rebuild by PoserParUnites, or by a ten-tier placeholder while loading,
        /// so references to old cells must be read before ApplyData runs.
        /// </summary>
        [NonSerialized] private UI2ModeleDuPasse modele = new UI2ModeleDuPasse();
        [NonSerialized] private string langue = "fr";
        [NonSerialized] private UI2Clair.Passe.Profil profil;
        /// <summary>
        /// designee is the cell the card and actions target; survolee, when valid, takes precedence
        /// in the card; focusEnAttente holds a cell to select once its station exists in the
        /// visible window.
        /// </summary>
        [NonSerialized] private UI2ModeleDuPasse.Ref designee;
        [NonSerialized] private UI2ModeleDuPasse.Ref survolee;
        [NonSerialized] private UI2ModeleDuPasse.Ref focusEnAttente;
        /// <summary>
        /// Season id last laid out; null makes the next rebuild count as a season change, which
        /// resets the designation and scrolls the track.
        /// </summary>
        [NonSerialized] private string saisonPosee;
        /// <summary>
        /// creaturePosee and tenuePosee cache what the featured creature shows, so PoserLaCreature
        /// re-poses it only when either changes.
        /// </summary>
        [NonSerialized] private string creaturePosee;
        [NonSerialized] private UI2Tenue tenuePosee;
        [NonSerialized] private bool chargement;
        /// <summary>
        /// Static so a tier request made before the screen is built survives; PoserParUnites
        /// consumes it once it falls within the season's tiers.
        /// </summary>
        private static int palierDemande;
        private static bool premiumDemande;
        /// <summary>
        /// Tier and language last written in the "your tier" chip, so FenetreDeplacee rewrites its
        /// text only when one of them changes.
        /// </summary>
        [NonSerialized] private int palierDeLaPuceEcrit;
        [NonSerialized] private string langueDeLaPuceEcrite;

        public int PrechaufferLesPaliers(int lot) {
            return 0;
        }

        /// <summary>
        /// Returns false when no purchase confirmation is available, no progression provider
        /// exists, or the pass summary cannot be read; otherwise it returns what Demander returns
        /// and rebuilds the season through ApresLAchatDuPremium when a receipt comes back.
        /// ObtenirLePremium treats false as a missing confirmation.
        /// </summary>
        private bool DemanderLAchatDuPremium() {
            UI2Progression.ResumePasse passe;
            if (
                !UI2ConfirmationDAchat.Disponible ||
                UI2Progression.Fournisseur == null ||
                !UI2Progression.Fournisseur.TryLirePasse(out passe)
            ) {
                return false;
            }
            return UI2ConfirmationDAchat.Demander(
                UI2ShopOffer.DuPasse(passe, visuelDuPremium, DeviseDuPremium()),
                UI2Stubs.CreatureNom,
                recu => ApresLAchatDuPremium(),
                null,
                null
            );
        }

        /// <summary>
        /// Takes the top-up route first when the payment path for a shortfall is Recharge and the
        /// top-up screen opens for the premium pass; otherwise it routes to the shortfall flow with
        /// the exact gap, for example price 500 and 320 violet crystals give 180, clamped so it
        /// never goes below zero.
        /// </summary>
        private bool OuvrirLaRechargeDuPremium() {
            if (UI2Paiement.CheminPourUnManqueDeCredits() == UI2Paiement.CheminDuManque.Recharge &&
                UI2Recharge.Disponible && UI2Recharge.OuvrirPourLePassePremium()) {
                return true;
            }

            // Local language shadows the field, so the message follows the current language even
            // if the field is stale.
            string langue = UI2Strings.CurrentLanguageCode();
            int manque = Mathf.Max(
                0,
                UI2Progression.PrixDuPassePremium -
                UI2Boutique.Solde(UI2Boutique.Monnaie.CristalViolet)
            );
            // The message joins the premium context with the gap, e.g. "PREMIUM PASS · You need
            // 180 more credits.", with the currency term lowercased.
            return UI2Paiement.AllerAuManqueDeCredits(
                ContexteDuPremium(langue) + " · " +
                UI2Strings.Format(
                    "ui2_boutique_manque_exact",
                    langue,
                    "You need {0} more {1}.",
                    Nombre(manque),
                    UI2Strings.Resolve("ui2_recharge_cristaux", langue, "CREDITS").ToLowerInvariant()
                ),
                manque
            );
        }

        /// <summary>
        /// Reuses the crystal sprite of the card's button as the currency shown in the purchase
        /// offer, or null when the card or that image is absent.
        /// </summary>
        private Sprite DeviseDuPremium() {
            return fiche != null && fiche.cristalDuBouton != null
                ? fiche.cristalDuBouton.sprite
                : null;
        }

        /// <summary>Après l'achat : on rebâtit la saison puis on désigne la prochaine case à
        /// réclamer, s'il y en a une.</summary>
        private void ApresLAchatDuPremium() {
            // Unity's overloaded equality makes a destroyed screen compare equal to null, so a
            // late receipt does nothing.
            if (this == null) {
                return;
            }
            // Clearing the posed season makes the rebuild below treat it as a season change, so
            // the track rescrolls to the current tier.
            saisonPosee = null;
            ApplyData();
            // Starting from no reference asks the model for the first claimable cell; when none
            // exists, the designation chosen by the rebuild stays.
            UI2ModeleDuPasse.Ref suivante = modele.ProchaineAReclamer(
                UI2ModeleDuPasse.Ref.Aucune
            );
            if (suivante.Valide) {
                designee = suivante;
                PoserLEtatDeLaPiste();
                PoserLaFiche();
            }
        }

        /// <summary>
        /// Forced offline from a demonstration wins over the real network state for claims, equips,
        /// purchases and the locked look of the track.
        /// </summary>
        private bool OperationServeurPossible {
            get { return !horsLigneForce && UI2EtatDuReseau.OperationServeurPossible; }
        }

        /// <summary>
        /// Lays out a fixed scene for a demonstration and returns the resulting designation. The
        /// forced flags are set before the rebuild so loading and offline affect it; the
        /// designation, window, hover and focus are applied after, since the rebuild replaces them.
        /// Resetting prochaineLectureDuReseau to zero makes SuivreLeReseau refresh the badge and
        /// the updated caption immediately.
        /// </summary>
        public UI2ModeleDuPasse.Ref PoserUneDemonstration(Demonstration d) {
            horsLigneForce = d.horsLigne;
            chargementForce = d.chargement;
            minutesForcees = d.minutesDepuisLaReponse;
            saisonPosee = null;
            ApplyBandeau();
            PoserLaPorteDuPlus();
            ApplyData();
            if (d.designee.Valide) {
                designee = d.designee;
            }
            // Nothing beyond the rebuild is staged while loading or when the season has no tiers.
            if (ruban != null && modele.total > 0 && !chargement) {
                if (d.premierPalier > 0) {
                    ruban.PoserLaFenetre(d.premierPalier);
                }
                survolee = d.survol;
                ruban.PoserLEtat(designee, d.focus, !OperationServeurPossible, chargement);
                if (d.motReclame.Valide) {
                    ruban.MontrerLeMotReclame(d.motReclame);
                }
                // Clears the hover flag on every column so only the demonstration's hovered
                // station, if any, stays raised.
                foreach (UI2RubanDuPasse.Colonne colonne in ruban.colonnes) {
                    if (colonne == null) {
                        continue;
                    }
                    if (colonne.premium != null) {
                        colonne.premium.survolee = false;
                    }
                    if (colonne.gratuite != null) {
                        colonne.gratuite.survolee = false;
                    }
                }
                UI2StationDuPasse stationSurvolee = d.survol.Valide ? ruban.StationDe(d.survol) : null;
                if (stationSurvolee != null) {
                    stationSurvolee.survolee = true;
                    ruban.SurLeSurvol(stationSurvolee, true);
                    stationSurvolee.ArreterLaLevee();
                }
                ruban.Repeindre();
                PoserLaFiche();
                // The window was placed above, so the tier chip and pending focus are evaluated
                // again before regions are stitched.
                FenetreDeplacee();
                CoudreLesRegions();
                UI2StationDuPasse stationFocus = d.focus.Valide ? ruban.StationDe(d.focus) : null;
                if (anneauDeFocus != null) {
                    if (stationFocus != null) {
                        // Stations get a 34-unit inset scaled by the profile, the same value
                        // SuivreLeFocus uses, so the staged ring matches a real one.
                        anneauDeFocus.Entourer(stationFocus.boite, 34f * profil.echelle);
                        anneauDeFocus.SuivreMaintenant();
                    } else {
                        anneauDeFocus.Eteindre();
                    }
                }
            }
            PoserLesTouchesDeLAppareil(true);
            prochaineLectureDuReseau = 0f;
            SuivreLeReseau();
            return designee;
        }

        /// <summary>
        /// Payment, device, focus and network tracking run every frame even under another menu;
        /// shortcuts are read only when this screen is on top and no text field has input.
        /// </summary>
        protected override void OnUpdate() {
            base.OnUpdate();
            RepeindreLeManqueSiLeReleveAChange();
            PoserLesTouchesDeLAppareil(false);
            SuivreLeFocus();
            SuivreLeReseau();
            if (!IsTopMenu() || UI2MenuBase.UneSaisieDeTexteALaMain()) {
                return;
            }
            LireLesRaccourcis();
        }

        /// <summary>
        /// One shortcut per frame, gamepad first: triggers jump ten tiers back or forward, the
        /// north button returns to the current tier, the west button plays the card's action. The
        /// keyboard offers Page Up, Page Down and Home for the same jumps and return, with no key
        /// for the card action here.
        /// </summary>
        private void LireLesRaccourcis() {
            if (UI2MenuBase.UneSaisieDeTexteALaMain()) {
                return;
            }
            if (GestesTenusParLeChrome) {
                return;
            }
            Gamepad manette = Gamepad.current;
            if (manette != null) {
                if (manette.leftTrigger.wasPressedThisFrame) {
                    Sauter(-10);
                    return;
                }
                if (manette.rightTrigger.wasPressedThisFrame) {
                    Sauter(10);
                    return;
                }
                if (manette.buttonNorth.wasPressedThisFrame) {
                    RevenirAuPalierCourant();
                    return;
                }
                if (manette.buttonWest.wasPressedThisFrame) {
                    JouerLActionDuRaccourci();
                    return;
                }
            }
            Keyboard clavier = Keyboard.current;
            if (clavier == null) {
                return;
            }
            if (clavier.pageUpKey.wasPressedThisFrame) {
                Sauter(-10);
                return;
            }
            if (clavier.pageDownKey.wasPressedThisFrame) {
                Sauter(10);
                return;
            }
            if (clavier.homeKey.wasPressedThisFrame) {
                RevenirAuPalierCourant();
            }
        }

        /// <summary>Case désignée hors vue : on y scrolle et on y pose le focus ; sinon l'action
        /// de la fiche est jouée.</summary>
        public void JouerLActionDuRaccourci() {
            if (designee.Valide && ruban != null && !ruban.EstVisible(designee.palier)) {
                focusEnAttente = designee;
                ruban.AmenerALaVue(designee.palier, true);
                FenetreDeplacee();
                return;
            }
            JouerLActionDeLaFiche();
        }

        /// <summary>
        /// The Escape key, the B glyph and the neighbour chip appear only in landscape with the
        /// header not moved to the chrome; the jump help also needs a gamepad, tiers and no
        /// loading.
        /// </summary>
        private void PoserLesTouchesDeLAppareil(bool force) {
            UI2Peripherique.Genre genre = UI2Peripherique.Courant;
            if (!force && genre == appareilPose) {
                return;
            }
            appareilPose = genre;
            bool manette = genre == UI2Peripherique.Genre.Manette;
            bool clavier = genre == UI2Peripherique.Genre.ClavierSouris;
            bool paysage = !profil.telephone;
            bool enLevraison = paysage && !enTeteAuChrome;
            Allumer(toucheEchap != null ? toucheEchap.gameObject : null, clavier && enLevraison);
            Allumer(glypheB != null ? glypheB.gameObject : null, manette && enLevraison);
            Allumer(puceDesVoisines != null ? puceDesVoisines.gameObject : null, manette && enLevraison);
            if (texteDesVoisines != null) {
                texteDesVoisines.SetText(
                    MotPasse("ui2_passe_r_voisines")
                );
                // Sizes the chip to its text plus padding on both sides, e.g. padding 12 and a
                // text width of 83.4 give 24 + 84 = 108.
                if (puceDesVoisines != null && retraitDesVoisines > 0f) {
                    puceDesVoisines.sizeDelta = new Vector2(
                        2f * retraitDesVoisines +
                        Mathf.Ceil(texteDesVoisines.GetPreferredValues(
                            texteDesVoisines.text
                        ).x),
                        puceDesVoisines.sizeDelta.y
                    );
                }
            }
            Allumer(
                aidesDeSaut != null ? aidesDeSaut.gameObject : null,
                manette && paysage && modele.total > 0 && !chargement
            );
            if (texteDesSauts != null) {
                texteDesSauts.SetText(
                    MotPasse("ui2_passe_r_dix_paliers")
                );
                // Places the RT glyph after the text: text x + ceiled text width + 12 scaled units
                // + half the glyph width, e.g. 40 + 120 + 12 + 14 = 186 at scale 1 with a 28-unit
                // glyph.
                if (glypheRT != null) {
                    float fin = texteDesSauts.rectTransform.anchoredPosition.x +
                                Mathf.Ceil(texteDesSauts.GetPreferredValues(
                                    texteDesSauts.text
                                ).x) +
                                12f * profil.echelle + glypheRT.sizeDelta.x * 0.5f;
                    glypheRT.anchoredPosition = new Vector2(
                        fin,
                        glypheRT.anchoredPosition.y
                    );
                }
            }
            Allumer(glypheY != null ? glypheY.gameObject : null, manette);
            // With neither a gamepad nor keyboard navigation, the focus ring has nothing to
            // follow.
            if (anneauDeFocus != null && !manette && !UI2Peripherique.NavigationClavier) {
                anneauDeFocus.Eteindre();
            }
            // The track state, the card and the updated caption all depend on the device kind, so
            // they are repainted after each change.
            PoserLEtatDeLaPiste();
            PoserLaFiche();
            PoserLaPlaceDuMisAJour();
        }

        /// <summary>
        /// The ring follows the selected object only while navigating by gamepad or keyboard, and
        /// only if that object is active and belongs to this screen; otherwise it is switched off.
        /// Stations get a 34-unit scaled inset, other targets -1, and the ring is re-aimed only
        /// when the target changed or the ring was hidden.
        /// </summary>
        private void SuivreLeFocus() {
            if (anneauDeFocus == null) {
                return;
            }
            bool navigation = (UI2Peripherique.ManetteActive ||
                               UI2Peripherique.NavigationClavier);
            EventSystem systeme = EventSystem.current;
            GameObject cible = systeme != null ? systeme.currentSelectedGameObject : null;
            if (!navigation || cible == null || !cible.activeInHierarchy ||
                !cible.transform.IsChildOf(transform)) {
                if (anneauDeFocus.gameObject.activeSelf) {
                    // Au clavier aussi : une pièce retirée laisserait sinon son cadre collé à jamais.
                    anneauDeFocus.Eteindre();
                }
                return;
            }
            RectTransform recu = cible.transform as RectTransform;
            float retrait = cible.GetComponent<UI2StationDuPasse>() != null
                ? 34f * profil.echelle
                : -1f;
            if (anneauDeFocus.cible != recu || !anneauDeFocus.gameObject.activeSelf) {
                anneauDeFocus.Entourer(recu, retrait);
            }
        }

        /// <summary>
        /// Runs at most once a second on unscaled time, so it keeps ticking when the time scale is
        /// zero.
        /// </summary>
        private void SuivreLeReseau() {
            if (Time.unscaledTime < prochaineLectureDuReseau) {
                return;
            }
            prochaineLectureDuReseau = Time.unscaledTime + 1f;
            bool horsLigne = horsLigneForce || UI2EtatDuReseau.HorsLigne;
            Allumer(
                pastilleHorsLigne != null ? pastilleHorsLigne.gameObject : null,
                horsLigne
            );
            if (horsLigne && texteHorsLigne != null) {
                // Forced offline shows a fixed five-second countdown; otherwise the seconds before
                // the next probe are rounded up and clamped, e.g. 3.2 shows 4 and -0.5 shows 0.
                int seconde = horsLigneForce
                    ? Mathf.CeilToInt(5f)
                    : Mathf.Max(
                        0,
                        Mathf.CeilToInt(UI2BandeauHorsLigne.SecondesAvantLaSonde)
                    );
                texteHorsLigne.SetText(
                    UI2Strings.Format(
                        "ui2_passe_r_hors_ligne_essai",
                        langue,
                        "Offline · Retrying in {0} s",
                        Nombre(seconde)
                    )
                );
            }
            // The "updated" caption needs offline mode, a known last reply or forced minutes, and
            // a season with tiers.
            bool mis = horsLigne &&
                       (
                           minutesForcees > 0 ||
                           UI2EtatDuReseau.DerniereReponse != DateTime.MinValue
                       ) &&
                       modele.total > 0;
            Allumer(misAJour != null ? misAJour.gameObject : null, mis);
            if (mis && misAJour != null) {
                // Elapsed minutes are floored with a minimum of one, so 2.7 minutes shows 2 and 20
                // seconds shows 1.
                int minutes = minutesForcees > 0
                    ? minutesForcees
                    : Mathf.Max(
                        1,
                        Mathf.FloorToInt((float)(
                            DateTime.Now - UI2EtatDuReseau.DerniereReponse
                        ).TotalMinutes)
                    );
                misAJour.SetText(
                    UI2Strings.Format(
                        "ui2_passe_r_mis_a_jour",
                        langue,
                        "Updated {0} min ago",
                        Nombre(minutes)
                    )
                );
            }
            // Only the offline transition repaints the track, card and caption position; the
            // per-second refresh above touches text alone.
            if (horsLigne != horsLignePose) {
                horsLignePose = horsLigne;
                PoserLEtatDeLaPiste();
                PoserLaFiche();
                PoserLaPlaceDuMisAJour();
            }
        }

        /// <summary>
        /// On phone layouts the caption keeps its prefab position; otherwise its height comes from
        /// the profile, z with a gamepad and y without, scaled and applied downward.
        /// </summary>
        private void PoserLaPlaceDuMisAJour() {
            if (misAJour == null || profil.telephone) {
                return;
            }
            float descente = UI2Peripherique.ManetteActive
                ? profil.misAJour.z
                : profil.misAJour.y;
            RectTransform recu = misAJour.rectTransform;
            recu.anchoredPosition = new Vector2(
                recu.anchoredPosition.x,
                -descente * profil.echelle
            );
        }

        /// <summary>
        /// The fallback is empty, so a missing key yields empty text rather than the key.
        /// </summary>
        public static string MotPasse(string terme) {
            return UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), string.Empty);
        }

        /// <summary>
        /// Without served content, a reward counts only if its nature is not the default; with
        /// served content, any positive amount or a non-empty item list counts.
        /// </summary>
        public static bool ContientGain(UI2Progression.Recompense r) {
            if (!r.contenuServi) {
                return r.nature != default;
            }
            return r.baps > 0 || r.credits > 0 || r.jetons > 0 ||
                   (r.objets != null && r.objets.Length != 0);
        }

        /// <summary>
        /// Null or empty keys have no hat; otherwise an ordinal match in the cosmetic catalogue
        /// wins, and the server-id mapping is the last resort.
        /// </summary>
        public static HatType ChapeauDe(string clef) {
            if (string.IsNullOrEmpty(clef)) {
                return HatType.None;
            }
            IList<UI2Stubs.Cosmetique> catalogue = UI2Stubs.Cosmetiques;
            for (int i = 0; i < catalogue.Count; i++) {
                if (string.Equals(catalogue[i].cle, clef, StringComparison.Ordinal)) {
                    return catalogue[i].chapeau;
                }
            }
            return UI2Stubs.ChapeauDeLIdentifiantServeur(clef);
        }

        /// <summary>
        /// Known catalogue keys and empty keys pass through; a server key is replaced by the first
        /// catalogue entry wearing the same hat that has a key, and anything unmatched is returned
        /// unchanged.
        /// </summary>
        internal static string CleDeCatalogueDuPasse(string cle) {
            UI2Stubs.Cosmetique connu;
            if (string.IsNullOrEmpty(cle) || UI2Stubs.TryGetCosmetique(cle, out connu)) {
                return cle;
            }
            HatType chapeau = ChapeauDe(cle);
            if (chapeau != HatType.None) {
                foreach (UI2Stubs.Cosmetique cosmetique in UI2Stubs.Cosmetiques) {
                    if (cosmetique.chapeau == chapeau && !string.IsNullOrEmpty(cosmetique.cle)) {
                        return cosmetique.cle;
                    }
                }
            }
            return cle;
        }

        /// <summary>
        /// Scans from the highest tier down, free cell before premium at each tier, and returns the
        /// first tier whose object is this hat, e.g. a hat on tiers 12 and 40 gives 40; 0 when none
        /// or for HatType.None.
        /// </summary>
        private int PalierDuChapeau(HatType chapeau) {
            if (chapeau == HatType.None) {
                return 0;
            }
            for (int palier = modele.total; palier >= 1; palier--) {
                for (int rang = 0; rang < 2; rang++) {
                    UI2ModeleDuPasse.Case caseDuRang = modele.CaseDe(
                        new UI2ModeleDuPasse.Ref(palier, rang == 1)
                    );
                    if (caseDuRang.PorteUnObjet && ChapeauDe(caseDuRang.cle) == chapeau) {
                        return palier;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Starts from an entry built from the key and hat name, replaces it with the first
        /// catalogue entry matching the key or hat while keeping the passed key, then copies the
        /// rarity from the backend snapshot once cosmetics are loaded.
        /// </summary>
        internal static UI2Stubs.Cosmetique ObjetDuPasse(string cle) {
            HatType chapeau = ChapeauDe(cle);
            UI2Stubs.Cosmetique objet = new UI2Stubs.Cosmetique {
                cle = cle,
                nom = chapeau != HatType.None ? UI2Stubs.NomDuChapeau(chapeau) : cle,
                chapeau = chapeau,
            };
            foreach (UI2Stubs.Cosmetique cosmetique in UI2Stubs.Cosmetiques) {
                if (string.Equals(cosmetique.cle, cle, StringComparison.Ordinal) ||
                    (chapeau != HatType.None && cosmetique.chapeau == chapeau)) {
                    objet = cosmetique;
                    objet.cle = cle;
                    break;
                }
            }
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot != null && snapshot.CosmeticsLoaded) {
                foreach (UI2BackendCosmetic serveur in snapshot.Cosmetics) {
                    if (string.Equals(serveur.Id, cle, StringComparison.Ordinal)) {
                        objet.rarete = serveur.Rarete;
                        break;
                    }
                }
            }
            return objet;
        }

        /// <summary>
        /// A key counts as a reward identity only when it maps to no hat and the contract parser
        /// recognises it.
        /// </summary>
        internal static bool EstUneRecompenseDuPasse(string cle) {
            return !string.IsNullOrEmpty(cle) &&
                   ChapeauDe(cle) == HatType.None &&
                   UI2BackendContractParser.EstUneIdentiteDeRecompense(cle);
        }

        internal static string NomDObjetDuPasse(string cle) {
            return NomDObjetDuPasse(cle, RepliDUnObjetDuPasse());
        }

        /// <summary>
        /// Empty keys give the fallback and reward identities use the offers' naming. A resolved
        /// name equal to the key, ignoring case, means no real name was found; it is kept only when
        /// it is exactly the hat's own name, otherwise the fallback is used.
        /// </summary>
        internal static string NomDObjetDuPasse(string cle, string repli) {
            if (string.IsNullOrEmpty(repli)) {
                repli = RepliDUnObjetDuPasse();
            }
            if (string.IsNullOrEmpty(cle)) {
                return repli;
            }
            if (EstUneRecompenseDuPasse(cle)) {
                return UI2OffresDeRecompenses.NomDIdentite(cle, UI2Strings.CurrentLanguageCode(), repli);
            }
            string nom = ObjetDuPasse(cle).nom;
            if (string.IsNullOrEmpty(nom)) {
                return repli;
            }
            if (!string.Equals(nom, cle, StringComparison.OrdinalIgnoreCase)) {
                return nom;
            }
            HatType chapeau = ChapeauDe(cle);
            if (chapeau == HatType.None ||
                !string.Equals(UI2Stubs.NomDuChapeau(chapeau), nom, StringComparison.Ordinal)) {
                return repli;
            }
            return nom;
        }

        private static string RepliDUnObjetDuPasse() {
            return UI2Strings.Resolve("ui2_passe_k_recompense", UI2Strings.CurrentLanguageCode(), "Reward");
        }

        /// <summary>
        /// Maps a category to the family term used on the card; boomerangs borrow the collection
        /// tab's term and unknown categories give null.
        /// </summary>
        internal static string TermeDeCategorieDuPasse(string categorie) {
            if (categorie == "hats") {
                return "ui2_passe_r_famille_chapeau";
            }
            if (categorie == "shoes") {
                return "ui2_passe_r_famille_chaussures";
            }
            if (categorie == "glasses") {
                return "ui2_passe_r_famille_lunettes";
            }
            if (categorie == "boomerangs") {
                return "ui2_collection_onglet_boomerangs";
            }
            return null;
        }

        /// <summary>
        /// Same mapping for equipment slots, limited to hats, shoes and glasses; any other slot
        /// gives null.
        /// </summary>
        internal static string TermeDEmplacementDuPasse(string emplacement) {
            switch (emplacement) {
                case "hats":
                    return "ui2_passe_r_famille_chapeau";
                case "shoes":
                    return "ui2_passe_r_famille_chaussures";
                case "glasses":
                    return "ui2_passe_r_famille_lunettes";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Maps a cosmetic kind to its collection tab term; callers get null for unknown kinds and
        /// must supply their own text.
        /// </summary>
        internal static string TermeDeFamilleDuPasse(string kind) {
            switch (kind) {
                case "icon":
                    return "ui2_collection_onglet_icon";
                case "frame":
                    return "ui2_collection_onglet_frame";
                case "banner":
                    return "ui2_collection_onglet_banner";
                case "title":
                    return "ui2_collection_onglet_title";
                case "medal":
                    return "ui2_collection_onglet_medal";
                case "emote":
                    return "ui2_collection_onglet_emote";
                case "boomerang":
                    return "ui2_collection_onglet_boomerangs";
                case "aura":
                    return "ui2_collection_onglet_aura";
                case "dash_trail":
                    return "ui2_collection_onglet_trainee";
                case "spawn_effect":
                    return "ui2_collection_onglet_apparition";
                case "victory_effect":
                    return "ui2_collection_onglet_victoire";
                case "palette":
                    return "ui2_collection_onglet_palette";
                case "faceplate":
                    return "ui2_collection_onglet_visage";
                default:
                    return null;
            }
        }

        protected override bool RaccourcisSuspendus => true;

        public override bool GestesDeSectionSuspendus => false;

        /// <summary>
        /// Focus order is the designated station, then the card button only while it is active in
        /// the hierarchy, then the back button; missing ones stay as null entries.
        /// </summary>
        protected override UnityEngine.UI.Selectable[] OrdreDeFocus() {
            UI2StationDuPasse station = ruban != null ? ruban.StationDe(designee) : null;
            return new UnityEngine.UI.Selectable[] {
                station != null ? station.cible : null,
                fiche != null && fiche.bouton != null && fiche.bouton.gameObject.activeInHierarchy
                    ? fiche.bouton
                    : null,
                boutonRetour != null ? boutonRetour.GetComponent<UnityEngine.UI.Selectable>() : null,
            };
        }

        /// <summary>
        /// Capabilities can hide the Plus button, so its gate is evaluated again right after.
        /// </summary>
        protected override void ApplyCapabilities() {
            base.ApplyCapabilities();
            ApplyEntry(boutonPlus, "shop", "UI2Recharge", false);
            PoserLaPorteDuPlus();
        }

        /// <summary>
        /// Records the current Releve so the per-frame check stays quiet until payments change; the
        /// balances are re-laid out only when the Plus button's visibility actually flips.
        /// </summary>
        private void PoserLaPorteDuPlus() {
            releveDuPlus = UI2Paiement.Releve;
            if (boutonPlus == null) {
                return;
            }
            bool porte = UI2Paiement.RechargeProposee;
            if (boutonPlus.gameObject.activeSelf != porte) {
                boutonPlus.gameObject.SetActive(porte);
                AjusterLesSoldes();
            }
        }

        /// <summary>
        /// Runs every step of the layout at once instead of spreading them out.
        /// </summary>
        protected override void ApplyData() {
            UI2MenuBase.Drainer(PoserParUnites());
        }

        /// <summary>
        /// The profile is posed when the track is missing or has none yet. A season needs tiers and
        /// a season name state other than none; loading is forced or means no season while the pass
        /// list is pending. Without a season the screen shows the empty text or a placeholder and
        /// stops before its first yield.
        /// </summary>
        private IEnumerable<bool> PoserParUnites() {
            if (!ruban || !ruban.profilPose) {
                PoserLeProfil();
            }
            langue = UI2Strings.CurrentLanguageCode();
            modele = UI2ModeleDuPasse.DepuisLaSaisonServie();
            bool saison = modele.total > 0 && UI2Progression.EtatDuNom !=
                              UI2Progression.EtatDuNomDeSaison.Aucune;
            chargement = chargementForce ||
                (!saison && UI2EtatVisible.ListeEnAttente("pass"));
            Allumer(blocDesPistes, saison || chargement);
            Allumer(
                etatVide != null ? etatVide.gameObject : null,
                !saison && !chargement
            );
            Allumer(silhouetteDuRuban, !saison && !chargement);
            PoserLEnTete(saison && !chargement);
            if (!saison || chargement) {
                if (etatVide != null) {
                    etatVide.SetText(
                        UI2Progression.EtatDuNom == UI2Progression.EtatDuNomDeSaison.Aucune
                            ? MotPasse("ui2_passe_k_attente_saison")
                            : UI2EtatVisible.PhraseDeListeVide("pass")
                    );
                }
                if (chargement) {
                    PoserLeChargement();
                }
                PoserLaCreature(UI2ModeleDuPasse.Ref.Aucune);
                yield break;
            }
            // Each yield marks a point where stepwise layout may pause; everything before it is
            // what the empty or loading states also need.
            yield return true;
            bool changementDeSaison = !string.Equals(
                saisonPosee,
                modele.saisonId,
                StringComparison.Ordinal
            );
            // A requested tier within range wins and is consumed, switching to the other row when
            // its cell is empty; a request above the tier count is left pending. Otherwise the
            // designation resets on a season change or when it is invalid or empty.
            if (palierDemande > 0 && palierDemande <= modele.total) {
                designee = new UI2ModeleDuPasse.Ref(palierDemande, premiumDemande);
                if (modele.CaseDe(designee).EstVide) {
                    designee = modele.AutreRang(designee);
                }
                palierDemande = 0;
            } else if (changementDeSaison || !designee.Valide || modele.CaseDe(designee).EstVide) {
                designee = modele.DesignationParDefaut();
            }
            ruban.PoserLeModele(modele, langue);
            // On a new season the track jumps to the current tier, at least 1, then scrolls the
            // designated tier into view.
            if (changementDeSaison) {
                saisonPosee = modele.saisonId;
                ruban.SauterA(Mathf.Max(1, modele.courant), false);
                ruban.AmenerALaVue(designee.palier, false);
            }
            PoserLEtatDeLaPiste();
            ruban.PoserLaTete();
            yield return true;
            PoserLaFiche();
            // The creature previews the next object the model reports, and the device prompts are
            // forced since tier count and loading may have changed.
            PoserLaCreature(modele.ProchainObjet());
            PoserLesTouchesDeLAppareil(true);
            CoudreLesRegions();
        }

        /// <summary>
        /// Builds a ten-tier placeholder of upcoming zero-gold cells and fills both rows with them,
        /// setting the premium flag before each cell goes into the premium row, then shows the
        /// track in its loading state.
        /// </summary>
        private void PoserLeChargement() {
            UI2ModeleDuPasse vitrine = new UI2ModeleDuPasse {
                total = 10,
                courant = 0,
            };
            vitrine.gratuites = new UI2ModeleDuPasse.Case[vitrine.total];
            vitrine.premiums = new UI2ModeleDuPasse.Case[vitrine.total];
            for (int i = 0; i < vitrine.total; i++) {
                UI2ModeleDuPasse.Case caseVisible = new UI2ModeleDuPasse.Case {
                    palier = i + 1,
                    etat = UI2ModeleDuPasse.EtatDeCase.AVenir,
                    genre = UI2ModeleDuPasse.Genre.Monnaies,
                    montants = new[] {
                        new UI2ModeleDuPasse.Montant { monnaie = UI2Monnaie.Or, nombre = 0 },
                    },
                };
                vitrine.gratuites[i] = caseVisible;
                caseVisible.premium = true;
                vitrine.premiums[i] = caseVisible;
            }
            // The placeholder replaces the model, so tier counts and jumps work on ten tiers until
            // the next rebuild.
            modele = vitrine;
            ruban.PoserLeModele(vitrine, langue);
            ruban.SauterA(1, false);
            ruban.PoserLEtat(
                UI2ModeleDuPasse.Ref.Aucune,
                UI2ModeleDuPasse.Ref.Aucune,
                false,
                true
            );
            ruban.PoserLaTete();
            if (fiche != null) {
                fiche.Peindre(new UI2FicheDuPasse.Peinture {
                    chargement = true,
                    langue = langue,
                }, ruban.piecesDesMonnaies, null, ruban.policeDeLArt);
            }
            // The "your tier" chip has no real tier to point to while loading.
            Allumer(puceTonPalier != null ? puceTonPalier.gameObject : null, false);
        }

        /// <summary>
        /// The season name is shown only with a live season and a non-empty name, prefixed with "·
        /// " when the header stays on the screen; in chrome mode the season end gets that prefix
        /// instead when a name is shown.
        /// </summary>
        private void PoserLEnTete(bool saison) {
            UI2HubScreen.SetText(titre, MotPasse("ui2_passe_r_titre"));
            string nom = UI2Progression.NomDeLaSaison;
            bool sousTitreActif = saison && !string.IsNullOrEmpty(nom);
            Allumer(sousTitre != null ? sousTitre.gameObject : null, sousTitreActif);
            if (sousTitreActif) {
                UI2HubScreen.SetText(
                    sousTitre,
                    (enTeteAuChrome ? string.Empty : "· ") + CasseDePhrase(nom)
                );
            }
            UI2Progression.ResumePasse passe;
            string finDeSaison = string.Empty;
            if (saison && UI2Progression.Fournisseur != null &&
                UI2Progression.Fournisseur.TryLirePasse(out passe)) {
                finDeSaison = modele.FinDeSaison(passe.finDeSaison, passe.finDeGrace, langue);
            }
            Allumer(
                this.finDeSaison != null ? this.finDeSaison.gameObject : null,
                !string.IsNullOrEmpty(finDeSaison)
            );
            UI2HubScreen.SetText(
                this.finDeSaison,
                enTeteAuChrome && sousTitreActif && !string.IsNullOrEmpty(finDeSaison)
                    ? "· " + finDeSaison
                    : finDeSaison
            );
            AlignerLaLigneDuTitre();
        }

        /// <summary>
        /// Lowercases the whole text, then uppercases its first character, using French culture
        /// when the language is "fr", e.g. "SAISON DES ÉTOILES" becomes "Saison des étoiles".
        /// </summary>
        public static string CasseDePhrase(string texte) {
            if (string.IsNullOrEmpty(texte)) {
                return texte;
            }
            CultureInfo culture = string.Equals(
                UI2Strings.CurrentLanguageCode(),
                "fr",
                StringComparison.OrdinalIgnoreCase
            ) ? new CultureInfo("fr-FR") : CultureInfo.InvariantCulture;
            string minuscules = texte.ToLower(culture);
            return char.ToUpper(minuscules[0], culture) + minuscules.Substring(1);
        }

        /// <summary>
        /// Lays the header left to right: the subtitle starts 14 scaled units after the title and
        /// the season end 26 after that, e.g. title at 40 with width 200 puts the subtitle at 254,
        /// and a 180-wide subtitle puts the end at 460. The season end is placed even when hidden.
        /// </summary>
        private void AlignerLaLigneDuTitre() {
            if (enTeteAuChrome) {
                CentrerLaLigneDeLaSaison();
                return;
            }
            if (titre == null) {
                return;
            }
            float decalage = profil.echelle;
            float fin = titre.rectTransform.anchoredPosition.x +
                        titre.GetPreferredValues(titre.text).x;
            if (sousTitre != null && sousTitre.gameObject.activeSelf) {
                fin += 14f * decalage;
                sousTitre.rectTransform.anchoredPosition = new Vector2(
                    fin,
                    sousTitre.rectTransform.anchoredPosition.y
                );
                fin += sousTitre.GetPreferredValues(sousTitre.text).x;
            }
            if (finDeSaison != null) {
                fin += 26f * decalage;
                finDeSaison.rectTransform.anchoredPosition = new Vector2(
                    fin,
                    finDeSaison.rectTransform.anchoredPosition.y
                );
            }
        }

        /// <summary>Le bloc « nom de saison + fin de saison » tenu sur une seule ligne, centré
        /// autour de centreDeLaSaison.</summary>
        private void CentrerLaLigneDeLaSaison() {
            // The gap is added only when both texts show, so the pair stays centred, e.g. centre 0
            // with widths 200 and 120 at scale 1 gives 330 total, the name at -165 and the end at
            // 45.
            bool sousTitreActif = sousTitre != null && sousTitre.gameObject.activeSelf;
            bool finActive = finDeSaison != null && finDeSaison.gameObject.activeSelf;
            float presqueUnEspaceFin = 10f * profil.echelle;
            float largeurTitre = sousTitreActif
                ? sousTitre.GetPreferredValues(sousTitre.text).x
                : 0f;
            float largeurFin = finActive
                ? finDeSaison.GetPreferredValues(finDeSaison.text).x
                : 0f;
            float depart = centreDeLaSaison -
                (largeurTitre + largeurFin +
                 (sousTitreActif && finActive ? presqueUnEspaceFin : 0f)) * 0.5f;
            if (sousTitreActif) {
                sousTitre.rectTransform.anchoredPosition = new Vector2(
                    depart,
                    sousTitre.rectTransform.anchoredPosition.y
                );
                depart += largeurTitre + presqueUnEspaceFin;
            }
            if (finActive) {
                finDeSaison.rectTransform.anchoredPosition = new Vector2(
                    depart,
                    finDeSaison.rectTransform.anchoredPosition.y
                );
            }
        }

        /// <summary>
        /// The focused cell is passed to the track only with a gamepad; with other devices the
        /// track gets no focus reference.
        /// </summary>
        private void PoserLEtatDeLaPiste() {
            if (ruban == null) {
                return;
            }
            UI2ModeleDuPasse.Ref focus = UI2Peripherique.ManetteActive
                ? RefDuFocus()
                : UI2ModeleDuPasse.Ref.Aucune;
            ruban.PoserLEtat(
                designee,
                focus,
                !OperationServeurPossible,
                chargement
            );
        }

        /// <summary>
        /// Returns the selected station's cell only if that station belongs to this track, so
        /// selections elsewhere never become the focus reference.
        /// </summary>
        private UI2ModeleDuPasse.Ref RefDuFocus() {
            EventSystem es = EventSystem.current;
            GameObject go = es != null ? es.currentSelectedGameObject : null;
            UI2StationDuPasse st = go != null ? go.GetComponent<UI2StationDuPasse>() : null;
            return st != null && st.ruban == ruban
                ? st.reference
                : UI2ModeleDuPasse.Ref.Aucune;
        }

        /// <summary>La fiche montre la case survolée, sinon la case désignée.</summary>
        private void PoserLaFiche() {
            // Nothing is painted while loading or when neither a hovered nor a designated cell
            // exists.
            if (fiche == null || chargement) {
                return;
            }
            UI2ModeleDuPasse.Ref r = survolee.Valide ? survolee : designee;
            if (!r.Valide) {
                return;
            }
            UI2ModeleDuPasse.Case brute = modele.CaseDe(r);
            bool horsLigne = !OperationServeurPossible;
            modele.Statut(r, langue, horsLigne, out string plein, out string court, out bool cadenas, out bool coche);
            UI2FicheDuPasse.Peinture peinture = new UI2FicheDuPasse.Peinture {
                cas = brute,
                ligneUn = UI2ModeleDuPasse.LigneUn(r, langue),
                statutPlein = plein,
                statutCourt = court,
                cadenas = cadenas,
                coche = coche,
                nom = brute.PorteUnObjet
                    ? UI2CasseDePhrase.EnPhrase(NomDObjetDuPasse(brute.cle))
                    : UI2ModeleDuPasse.MontantsEnMots(brute.montants, langue),
                terme = UI2ModeleDuPasse.FamilleDeLaCase(brute, langue),
                ligneDeSolde = UI2ModeleDuPasse.LigneDeSolde(
                    brute,
                    langue,
                    UI2Stubs.Or,
                    UI2Stubs.CristalViolet,
                    UI2Stubs.CristalBleu
                ),
                action = modele.ActionDe(r),
                prix = UI2Progression.PrixDuPassePremium,
                horsLigne = horsLigne,
                manette = UI2Peripherique.ManetteActive && !profil.telephone,
                langue = langue,
                cocheDiscrete = brute.possedee,
            };
            // May overwrite the status, lock and button fields when premium is unaffordable or
            // unavailable, so it must run after the paint is built and before it is applied.
            PoserLaPorteDuManque(ref peinture);
            fiche.Peindre(
                peinture,
                ruban.piecesDesMonnaies,
                null,
                ruban.policeDeLArt
            );
        }

        /// <summary>
        /// Dresses the creature with the next object's cosmetic, mapped to a catalogue key, and
        /// re-poses it only when the creature or outfit changed. Captions show either "Next" with
        /// that tier and name, or, with no next object, who wears the main hat and at which tier;
        /// they are hidden while loading, without a season, or when neither applies.
        /// </summary>
        private void PoserLaCreature(UI2ModeleDuPasse.Ref prochain) {
            string creature = UI2Stubs.CreatureNom;
            UI2ModeleDuPasse.Case objet = prochain.Valide
                ? modele.CaseDe(prochain)
                : new UI2ModeleDuPasse.Case();
            string cleCosmetique = prochain.Valide && !chargement
                ? objet.cle
                : null;
            if (vedette != null) {
                if (string.IsNullOrEmpty(creature)) {
                    vedette.Vider();
                    creaturePosee = null;
                } else {
                    UI2Tenue tenue = string.IsNullOrEmpty(cleCosmetique)
                        ? UI2Tenue.De(creature)
                        : UI2Tenue.DeAvec(
                            creature,
                            CleDeCatalogueDuPasse(cleCosmetique)
                        );
                    if (!string.Equals(creature, creaturePosee, StringComparison.Ordinal) ||
                        !tenue.Equals(tenuePosee)) {
                        creaturePosee = creature;
                        tenuePosee = tenue;
                        vedette.PoserPourUnSiege(
                            creature,
                            UI2Cosmetiques.CreatureDeBasePour(creature),
                            UI2TailleCreature.Vedette,
                            tenue
                        );
                        vedette.AppliquerTeinte(UI2Cosmetiques.CouleurDeTeinte(creature));
                        vedette.SuivreLeVisageDuCompte();
                    }
                }
            }
            bool porteurDeSaison = modele.total > 0 &&
                                   UI2Progression.EtatDuNom !=
                                       UI2Progression.EtatDuNomDeSaison.Aucune;
            UI2Tenue tenueCourante = string.IsNullOrEmpty(creature)
                ? default
                : UI2Tenue.De(creature);
            // The worn hat's tier is looked up only when there is no next object, since those
            // captions are the only ones that use it.
            int palierDuChapeau = prochain.Valide
                ? 0
                : PalierDuChapeau(tenueCourante.principale);
            bool visibleComplet = !chargement && porteurDeSaison &&
                (prochain.Valide || palierDuChapeau > 0);
            Allumer(
                legendeHaut != null ? legendeHaut.gameObject : null,
                visibleComplet
            );
            Allumer(
                legendeBas != null ? legendeBas.gameObject : null,
                visibleComplet
            );
            if (!visibleComplet) {
                return;
            }
            if (prochain.Valide) {
                UI2HubScreen.SetText(
                    legendeHaut,
                    MotPasse("ui2_passe_r_prochain")
                );
                UI2HubScreen.SetText(
                    legendeBas,
                    UI2Strings.Format(
                        "ui2_passe_r_palier_objet",
                        langue,
                        "Tier {0} · {1}",
                        Nombre(prochain.palier),
                        UI2CasseDePhrase.EnPhrase(NomDObjetDuPasse(objet.cle))
                    )
                );
                return;
            }
            string compagnon = string.IsNullOrEmpty(creature)
                ? string.Empty
                : UI2Cosmetiques.NomDeLaCreature(creature);
            UI2HubScreen.SetText(
                legendeHaut,
                UI2Strings.Format(
                    "ui2_passe_r_porte_par",
                    langue,
                    "Worn by {0}",
                    compagnon
                )
            );
            string terme = UI2CasseDePhrase.EnPhrase(
                UI2Stubs.NomDuChapeau(tenueCourante.principale)
            );
            UI2HubScreen.SetText(
                legendeBas,
                UI2Strings.Format(
                    "ui2_passe_r_objet_palier",
                    langue,
                    "{0} · tier {1}",
                    terme,
                    Nombre(palierDuChapeau)
                )
            );
        }

        /// <summary>
        /// Calls SetActive only when the state differs, so repeated per-frame calls do not toggle
        /// objects.
        /// </summary>
        private static void Allumer(GameObject cible, bool actif) {
            if (cible != null && cible.activeSelf != actif) {
                cible.SetActive(actif);
            }
        }

        /// <summary>Un glissement clavier/manette met la fiche à jour, sans relire le serveur.</summary>
        public void DesignerDepuisLaPiste(UI2ModeleDuPasse.Ref r, bool parLeFocus) {
            if (!r.Valide || modele.CaseDe(r).EstVide) {
                return;
            }
            bool nouvelle = !designee.Equals(r);
            designee = r;
            survolee = UI2ModeleDuPasse.Ref.Aucune;
            PoserLEtatDeLaPiste();
            PoserLaFiche();
            if (nouvelle) {
                CoudreLesRegions();
            }
        }

        /// <summary>
        /// The designation moves even when the claim is refused, so the card shows the cell the
        /// player acted on.
        /// </summary>
        public void ReclamerDepuisLaPiste(UI2ModeleDuPasse.Ref r) {
            designee = r;
            ReclamerLaCase(r);
        }

        /// <summary>Le survol met l'action en vitrine pendant l'hésitation ; le clic la désigne.</summary>
        public void SurvolerDepuisLaPiste(UI2ModeleDuPasse.Ref r) {
            // No designation change here, so the card falls back to the designated cell once hover
            // is cleared.
            survolee = r;
            PoserLaFiche();
            if (ruban != null) {
                ruban.Repeindre();
            }
        }

        /// <summary>Vers le bas, le focus sort sur la fiche ; dans les autres sens, sur l'en-tête.</summary>
        public bool SortirDeLaPiste(MoveDirection sens, UI2ModeleDuPasse.Ref depuis) {
            // Always reports the exit as handled, even when no live entry or event system is
            // found.
            UI2RegionDeFocus region = sens == MoveDirection.Down ? regionFiche : regionEnTete;
            Selectable cible = region != null ? region.PremiereEntreeVivante() : null;
            if (cible == null || EventSystem.current == null) {
                return true;
            }
            EventSystem.current.SetSelectedGameObject(cible.gameObject);
            return true;
        }

        /// <summary>
        /// The chip appears when the current tier, clamped to 1..total, is outside the visible
        /// window. A queued focus is applied once its station exists and stays queued otherwise, so
        /// scrolling callbacks can complete it later.
        /// </summary>
        public void FenetreDeplacee() {
            bool dansLaVue = ruban == null || modele.total == 0 ||
                ruban.EstVisible(Mathf.Clamp(modele.courant, 1, modele.total));
            bool montrerLaPuce = !chargement && modele.total > 0 && !dansLaVue;
            Allumer(
                puceTonPalier != null ? puceTonPalier.gameObject : null,
                montrerLaPuce
            );
            if (montrerLaPuce && textePuce != null) {
                int courant = Mathf.Max(1, modele.courant);
                if (courant != palierDeLaPuceEcrit ||
                    !string.Equals(langue, langueDeLaPuceEcrite, StringComparison.Ordinal)) {
                    palierDeLaPuceEcrit = courant;
                    langueDeLaPuceEcrite = langue;
                    textePuce.SetText(
                        UI2Strings.Format(
                            "ui2_passe_r_ton_palier",
                            langue,
                            "Your tier {0}",
                            Nombre(courant)
                        )
                    );
                }
            }
            if (focusEnAttente.Valide && ruban != null) {
                UI2StationDuPasse nettoyee = ruban.StationDe(focusEnAttente);
                if (nettoyee != null && EventSystem.current != null) {
                    focusEnAttente = UI2ModeleDuPasse.Ref.Aucune;
                    EventSystem.current.SetSelectedGameObject(nettoyee.gameObject);
                }
            }
        }

        /// <summary>
        /// The track region starts on the designated station; after stitching, the screen's initial
        /// selection is that station, else the back button.
        /// </summary>
        private void CoudreLesRegions() {
            if (regionPiste != null && ruban != null) {
                UI2StationDuPasse desSignee = ruban.StationDe(designee);
                regionPiste.premiereSelection = desSignee != null
                    ? (Selectable)desSignee.cible
                    : null;
            }
            UI2CoutureDesRegions.Coudre(transform);
            initialSelection = regionPiste != null && regionPiste.premiereSelection != null
                ? regionPiste.premiereSelection.gameObject
                : boutonRetour != null
                    ? boutonRetour.gameObject
                    : null;
        }

        /// <summary>
        /// Returns true only when a request was sent: the cell must be claimable, no claim in
        /// flight and the server reachable. The twin cell on the other row is read before the
        /// request because the callback's ApplyData replaces the model and its cells.
        /// </summary>
        public bool ReclamerLaCase(UI2ModeleDuPasse.Ref r) {
            UI2ModeleDuPasse.Case caseVisee = modele.CaseDe(r);
            if (reclamationEnVol || caseVisee.etat != UI2ModeleDuPasse.EtatDeCase.Reclamable) {
                return false;
            }
            if (!OperationServeurPossible) {
                MontrerLaRaison("backend_unreachable");
                return false;
            }
            reclamationEnVol = true;
            UI2ModeleDuPasse.Case jumeau = modele.CaseDe(
                new UI2ModeleDuPasse.Ref(r.palier, !r.premium)
            );
            UI2Progression.DemanderLaReclamation(caseVisee.brute, verdict => {
                // The flag is cleared before the destroyed or inactive check so a closed screen
                // cannot leave claims blocked.
                reclamationEnVol = false;
                if (this == null || !isActiveAndEnabled) {
                    return;
                }
                ApplyData();
                if (!verdict.reussi) {
                    MontrerLaRaison(verdict.raison);
                    return;
                }
                Debug.Log($"{Tag} geste=reclamer palier={r.palier} rang={(r.premium ? "premium" : "gratuit")} rejoue={(verdict.rejoue ? 1 : 0)}");
                // A replayed claim was already granted, so nothing is celebrated. When the verdict
                // names neither track as claimed, the requested row is assumed; e.g. a premium
                // claim at tier 7 with both tracks claimed celebrates the free twin and the
                // premium cell.
                if (!verdict.rejoue) {
                    bool gratuiteReclamee = verdict.pisteGratuite == "claimed";
                    bool premiumReclamee = verdict.pistePremium == "claimed";
                    if (!gratuiteReclamee && !premiumReclamee) {
                        gratuiteReclamee = !r.premium;
                        premiumReclamee = r.premium;
                    }
                    if (gratuiteReclamee) {
                        CelebrerLaCase(
                            new UI2ModeleDuPasse.Ref(r.palier, false),
                            r.premium ? jumeau : caseVisee
                        );
                    }
                    if (premiumReclamee) {
                        CelebrerLaCase(
                            new UI2ModeleDuPasse.Ref(r.palier, true),
                            r.premium ? caseVisee : jumeau
                        );
                    }
                }
                // Moves to the next claimable cell after the claimed one, scrolling to it only for
                // gamepad or keyboard players.
                designee = modele.ProchaineAReclamer(r);
                PoserLEtatDeLaPiste();
                PoserLaFiche();
                CoudreLesRegions();
                if (designee.Valide && ruban != null && !ruban.EstVisible(designee.palier) &&
                    (UI2Peripherique.ManetteActive || UI2Peripherique.NavigationClavier)) {
                    ruban.AmenerALaVue(designee.palier, true);
                }
                // With a gamepad on top, the next station is selected at once when present;
                // otherwise focus is queued until the window reaches it.
                if (UI2Peripherique.ManetteActive && IsTopMenu()) {
                    UI2StationDuPasse station = ruban != null ? ruban.StationDe(designee) : null;
                    if (station != null && EventSystem.current != null) {
                        EventSystem.current.SetSelectedGameObject(station.gameObject);
                        return;
                    }
                    if (designee.Valide) {
                        focusEnAttente = designee;
                        FenetreDeplacee();
                    }
                }
            });
            return true;
        }

        /// <summary>
        /// Works from the pre-claim cell since the model was rebuilt; empty cells are skipped. Each
        /// currency amount launches its own flight from the cell, and an object cell queues a
        /// reward moment, logging when it was queued but the moment screen could not open.
        /// </summary>
        private void CelebrerLaCase(UI2ModeleDuPasse.Ref r, UI2ModeleDuPasse.Case avant) {
            if (avant.EstVide || ruban == null) {
                return;
            }
            ruban.MontrerLeMotReclame(r);
            RectTransform boite = ruban.BoiteDe(r);
            if (boite != null) {
                JouerLePop(boite);
                for (int i = 0; avant.montants != null && i < avant.montants.Length; i++) {
                    UI2VolDeMonnaie.Lancer(
                        boite,
                        avant.montants[i].monnaie,
                        avant.montants[i].nombre,
                        null,
                        true
                    );
                }
            }
            if (avant.PorteUnObjet && !string.IsNullOrEmpty(avant.cle)) {
                UI2Moment moment = UI2MomentDeRecompenseScreen.MomentDeLObjet(avant.cle);
                moment.source = UI2SourceDuMoment.Passe;
                moment.palier = r.palier;
                moment.premium = r.premium;
                if (UI2FileDesMoments.Ajouter(moment) && !UI2MomentDeRecompenseScreen.OuvrirLaFile(null)) {
                    Debug.Log($"{Tag} moment=non-ouvert raison=ecran-hors-catalogue palier={r.palier} consequence=coche-et-mot-seulement (le moment s'ouvre au lot de bascule de l'écrin)");
                }
            }
        }

        private void JouerLePop(RectTransform boite) {
            // Kill with completion snaps the previous pop to its end value before another starts.
            if (popDeReclamation != null && popDeReclamation.IsActive()) {
                popDeReclamation.Kill(true);
            }
            // Without full motion there is no pop; reduced motion only lights the station, and any
            // other regime shows nothing.
            if (!UI2Mouvement.Anime || UI2Motion.RegimeClair != UI2Motion.Regime.Complet) {
                UI2StationDuPasse station = boite != null
                    ? boite.GetComponentInParent<UI2StationDuPasse>()
                    : null;
                if (station != null && UI2Motion.RegimeClair == UI2Motion.Regime.Reduit) {
                    station.Eclairer();
                }
                return;
            }
            // Resetting the scale prevents an interrupted pop from compounding; the tween scales
            // up over half the duration, then the yoyo loop brings it back.
            boite.localScale = Vector3.one;
            popDeReclamation = Suivre(
                UI2Mouvement.Preparer(
                    boite.DOScale(
                            UI2Motion.EchelleClaire(1.04f),
                            UI2Motion.DureeClaire(0.160f) * 0.5f
                        )
                        .SetLoops(2, LoopType.Yoyo)
                        .SetEase(Ease.OutQuart),
                    boite.gameObject
                )
            );
        }

        /// <summary>Le bouton du bas prend l'action de la case désignée : RÉCLAMER, OBTENIR le
        /// premium ou ÉQUIPER l'objet.</summary>
        public void JouerLActionDeLaFiche() {
            // Only claim, obtain and equip have handlers; any other action does nothing.
            if (!designee.Valide || modele.total == 0) {
                return;
            }
            switch (modele.ActionDe(designee)) {
                case UI2ModeleDuPasse.Action.Reclamer:
                    ReclamerLaCase(designee);
                    break;
                case UI2ModeleDuPasse.Action.Obtenir:
                    ObtenirLePremium();
                    break;
                case UI2ModeleDuPasse.Action.Equiper:
                    EquiperLaCase(designee);
                    break;
            }
        }

        /// <summary>
        /// Checks run in order: server reachable, purchase verdict, funds, then confirmation. Short
        /// funds route to top-up or the shortfall flow and show the payment closing reason, or
        /// "payments_disabled", if neither opens; the purchase is never requested then.
        /// </summary>
        public void ObtenirLePremium() {
            if (!OperationServeurPossible) {
                MontrerLaRaison("backend_unreachable");
                return;
            }
            string raison = UI2Progression.JugerLAchatDuPasse();
            if (!string.IsNullOrEmpty(raison)) {
                MontrerLaRaison(raison);
                return;
            }
            int prix = UI2Progression.PrixDuPassePremium;
            if (prix > 0 && UI2Boutique.Solde(UI2Boutique.Monnaie.CristalViolet) < prix) {
                if (!OuvrirLaRechargeDuPremium()) {
                    MontrerLaRaison(
                        UI2Paiement.ReleveCourant &&
                        !string.IsNullOrEmpty(UI2Paiement.RaisonDeFermeture)
                            ? UI2Paiement.RaisonDeFermeture
                            : "payments_disabled"
                    );
                }
                return;
            }
            if (DemanderLAchatDuPremium()) {
                return;
            }
            Debug.Log($"{Tag} geste=obtenir refuse=confirmation-absente consequence=aucun-achat (la confirmation unique arrive avec la Boutique, vague 6)");
            MontrerLaRaison("screen_not_built");
        }

        /// <summary>Garantie de contexte : chaque case payante rappelle qu'il s'agit du Passe.</summary>
        private static string ContexteDuPremium(string langue) {
            return UI2Strings.Resolve("ui2_passe_k_premium", langue, "PREMIUM PASS");
        }

        /// <summary>
        /// Applies only to the obtain action while online. A closed purchase verdict locks the
        /// button and shows its reason instead of any shortfall. With enough crystals or no price
        /// nothing changes; otherwise the shortfall is recorded, and unless the path is a top-up
        /// the button is closed, inert when unavailable, and its status is taken from the payment
        /// closing reason.
        /// </summary>
        private void PoserLaPorteDuManque(ref UI2FicheDuPasse.Peinture p) {
            manqueAffiche = false;
            if (p.action != UI2ModeleDuPasse.Action.Obtenir || p.horsLigne) {
                return;
            }
            // Porte d'abord : capacité fermée → le verdict produit, jamais le manque.
            string raisonPasse = UI2Progression.JugerLAchatDuPasse();
            if (!string.IsNullOrEmpty(raisonPasse)) {
                p.obtenirFerme = true;
                p.obtenirInerte = true;
                p.motObtenir = null;
                p.statutPlein = UI2Capabilities.ReasonText(raisonPasse);
                p.statutCourt = UI2Strings.Resolve(
                    "ui2_passe_r_achat_indisponible_court",
                    p.langue,
                    "Purchase unavailable"
                );
                p.cadenas = true;
                p.coche = false;
                return;
            }
            int prix = UI2Progression.PrixDuPassePremium;
            if (prix <= 0 || UI2Boutique.Solde(UI2Boutique.Monnaie.CristalViolet) >= prix) {
                return;
            }
            manqueAffiche = true;
            releveDuManque = UI2Paiement.Releve;
            UI2Paiement.CheminDuManque chemin = UI2Paiement.CheminPourUnManqueDeCredits();
            if (chemin == UI2Paiement.CheminDuManque.Recharge) {
                return;
            }
            p.obtenirFerme = true;
            p.obtenirInerte = chemin == UI2Paiement.CheminDuManque.Indisponible;
            p.motObtenir = UI2Paiement.LibelleDuManqueDeCredits(p.langue);
            string avis = UI2Paiement.AvisDuManqueDeCredits(p.langue);
            if (!string.IsNullOrEmpty(avis)) {
                string raison = UI2Strings.Resolve(
                    UI2PaiementContrat.TermeDeRaison(
                        UI2Paiement.ReleveCourant &&
                        !string.IsNullOrEmpty(UI2Paiement.RaisonDeFermeture)
                            ? UI2Paiement.RaisonDeFermeture
                            : "payments_disabled"
                    ),
                    p.langue,
                    avis
                );
                // The reason's resolved text wins, with the payment notice as its fallback, so the
                // status is never left empty once a notice exists.
                p.statutPlein = string.IsNullOrEmpty(raison) ? avis : raison;
                p.statutCourt = UI2Strings.Resolve(
                    "ui2_passe_r_paiement_ferme_court",
                    p.langue,
                    "Credit purchases closed"
                );
                p.cadenas = true;
                p.coche = false;
            }
        }

        /// <summary>
        /// The Plus button is gated again whenever Releve changes; the card is repainted only while
        /// a shortfall is shown and its recorded Releve is out of date.
        /// </summary>
        private void RepeindreLeManqueSiLeReleveAChange() {
            if (releveDuPlus != UI2Paiement.Releve) {
                PoserLaPorteDuPlus();
            }
            if (!manqueAffiche || releveDuManque == UI2Paiement.Releve) {
                return;
            }
            PoserLaFiche();
        }

        /// <summary>
        /// The ring counts as the selection mark only when one is assigned.
        /// </summary>
        public bool MarqueDeSelectionActive { get { return anneauDeFocus != null; } }

        public UI2ModeleDuPasse.Ref CaseDesignee { get { return designee; } }

        public UI2ModeleDuPasse ModeleDuPasse {
            get { return modele; }
        }

        /// <summary>
        /// Non-positive tiers clear the request; a positive one is consumed by the next rebuild
        /// that has that many tiers.
        /// </summary>
        public static void DemanderLePalier(int palier, bool premium) {
            palierDemande = palier > 0 ? palier : 0;
            premiumDemande = premium;
        }

        public override void Init() {
            // Le cadre se pose AVANT le profil, qui lit le rect du préfabriqué.
            if (cadreDuTelephone != null) {
                cadreDuTelephone.Poser();
            }
            PoserLeProfil();
            base.Init();
        }

        protected override void PoserSoldesDuBandeau(string domaine) {
            base.PoserSoldesDuBandeau(domaine);
            AjusterLesSoldes();
        }

        /// <summary>Pose les trois pastilles de solde côte à côte, le Plus entre le violet et le
        /// bleu quand il est proposé, puis la largeur du bloc des soldes.</summary>
        private void AjusterLesSoldes() {
            if (soldes == null || bandeauOr == null || bandeauCristalViolet == null ||
                bandeauCristalBleu == null) {
                return;
            }
            float k = profil.echelle;
            float icone = profil.soldesIcone * k;
            float x = 26f * k;
            TMP_Text[] pastilles = {
                bandeauOr,
                bandeauCristalViolet,
                bandeauCristalBleu,
            };
            for (int i = 0; i < pastilles.Length; i++) {
                RectTransform pasti = (pastilles[i].transform.parent as RectTransform);
                float texte = Mathf.Ceil(pastilles[i].GetPreferredValues(pastilles[i].text).x);
                float largeurPastille = icone + 10f * k + texte;
                if (pasti != null) {
                    pasti.anchoredPosition = new Vector2(x, pasti.anchoredPosition.y);
                    pasti.sizeDelta = new Vector2(largeurPastille, pasti.sizeDelta.y);
                }
                x += largeurPastille;
                if (i == 1 && boutonPlus != null && boutonPlus.gameObject.activeSelf) {
                    x += profil.ecartDuPlus * k;
                    RectTransform pourLeT = (RectTransform)boutonPlus.transform;
                    float largeur = profil.soldesH * 0.72f * k;
                    pourLeT.anchoredPosition = new Vector2(
                        x + largeur * 0.5f,
                        pourLeT.anchoredPosition.y
                    );
                    x += largeur + profil.ecartDuPlus * k + 16f * k;
                } else if (i < pastilles.Length - 1) {
                    x += 30f * k;
                }
            }
            x += 26f * k;
            soldes.sizeDelta = new Vector2(x, soldes.sizeDelta.y);
        }

        /// <summary>
        /// Picks the compact or regular profile and hands it, with this screen as host, to the
        /// track; profilPose stops PoserParUnites from doing it again.
        /// </summary>
        private void PoserLeProfil() {
            profil = UI2Clair.Passe.De(UI2VarianteCompacte.EstUneVariante(this));
            if (ruban != null) {
                ruban.profil = profil;
                ruban.profilPose = true;
                ruban.hote = this;
            }
        }

        protected override void WireButtons() {
            base.WireButtons();
            if (boutonPlus != null) {
                Lier(boutonPlus.GetComponent<Button>(), OuvrirLaRecharge);
            }
            if (fiche != null && fiche.bouton != null) {
                Lier(fiche.bouton, JouerLActionDeLaFiche);
            }
            if (puceTonPalier != null) {
                Lier(puceTonPalier.GetComponent<Button>(), RevenirAuPalierCourant);
            }
            // The offline badge doubles as a retry button when it has a Button.
            if (pastilleHorsLigne != null) {
                Button retry = pastilleHorsLigne.GetComponent<Button>();
                if (retry != null) {
                    Lier(retry, UI2EtatDuReseau.Reessayer);
                }
            }
        }

        /// <summary>
        /// Does nothing unless top-up is offered and the top-up screen is available.
        /// </summary>
        private void OuvrirLaRecharge() {
            if (!UI2Paiement.RechargeProposee) {
                return;
            }
            if (UI2Recharge.Disponible) {
                UI2Recharge.Ouvrir();
            }
        }

        /// <summary>
        /// Only accessory cells with a key can be equipped, one request at a time and only with the
        /// server reachable. On success the cached creature is cleared so the new outfit is posed
        /// again, then the card is repainted; a failure without a reason shows
        /// "capability_unknown".
        /// </summary>
        private void EquiperLaCase(UI2ModeleDuPasse.Ref r) {
            UI2ModeleDuPasse.Case caseVisee = modele.CaseDe(r);
            if (equipementEnVol || caseVisee.genre != UI2ModeleDuPasse.Genre.Accessoire ||
                string.IsNullOrEmpty(caseVisee.cle)) {
                return;
            }
            if (!OperationServeurPossible) {
                MontrerLaRaison("backend_unreachable");
                return;
            }
            equipementEnVol = true;
            System.Action<string, string, System.Action<UI2Cosmetiques.VerdictDEquipement>> geste = gesteDEquipement;
            if (geste == null) {
                geste = UI2Cosmetiques.DemanderLEquipementDeduit;
            }
            geste(UI2Stubs.CreatureNom, caseVisee.cle, verdict => {
                equipementEnVol = false;
                if (this == null) {
                    return;
                }
                if (!verdict.reussi) {
                    MontrerLaRaison(string.IsNullOrEmpty(verdict.raison) ? "capability_unknown" : verdict.raison);
                    return;
                }
                Debug.Log($"{Tag} geste=equiper palier={r.palier} rang={(r.premium ? "premium" : "gratuit")} rejoue={(verdict.rejoue ? 1 : 0)}");
                // An inactive screen still logs the equip but skips repainting.
                if (!isActiveAndEnabled) {
                    return;
                }
                creaturePosee = null;
                PoserLaCreature(modele.ProchainObjet());
                PoserLaFiche();
            });
        }

        /// <summary>
        /// Empty codes show nothing; others become an error toast with the capability's reason
        /// text.
        /// </summary>
        private static void MontrerLaRaison(string code) {
            if (string.IsNullOrEmpty(code)) {
                return;
            }
            UI2Toasts.Montrer(UI2Toast.Type.Erreur, UI2Capabilities.ReasonText(code), null, null);
        }

        protected override bool SeCacheHorsDeLAffichage => true;

        /// <summary>
        /// Jumps from the designated cell, or the current tier's station when none, by the given
        /// number of tiers; an invalid target leaves everything unchanged. Focus is queued for
        /// gamepad or keyboard players so it lands once the scrolled window shows the target.
        /// </summary>
        public void Sauter(int paliers) {
            if (modele.total == 0 || ruban == null) {
                return;
            }
            UI2ModeleDuPasse.Ref origine = designee.Valide ? designee : modele.StationCourante();
            UI2ModeleDuPasse.Ref cible = modele.Saut(origine, paliers);
            if (!cible.Valide) {
                return;
            }
            designee = cible;
            survolee = UI2ModeleDuPasse.Ref.Aucune;
            if (UI2Peripherique.ManetteActive || UI2Peripherique.NavigationClavier) {
                focusEnAttente = cible;
            }
            ruban.SauterA(cible.palier, true);
            PoserLEtatDeLaPiste();
            PoserLaFiche();
            CoudreLesRegions();
            FenetreDeplacee();
        }

        /// <summary>
        /// Designates the station of the player's current tier and scrolls there, clamping the tier
        /// to at least 1.
        /// </summary>
        public void RevenirAuPalierCourant() {
            if (modele.total == 0 || ruban == null) {
                return;
            }
            UI2ModeleDuPasse.Ref courant = modele.StationCourante();
            if (!courant.Valide) {
                return;
            }
            designee = courant;
            survolee = UI2ModeleDuPasse.Ref.Aucune;
            if (UI2Peripherique.ManetteActive || UI2Peripherique.NavigationClavier) {
                focusEnAttente = courant;
            }
            ruban.SauterA(Mathf.Max(1, modele.courant), true);
            PoserLEtatDeLaPiste();
            PoserLaFiche();
            CoudreLesRegions();
            FenetreDeplacee();
        }

        /// <summary>
        /// Scene for PoserUneDemonstration: designation, hover, focus ring and claimed word as cell
        /// references, an optional first visible tier, and forced offline, loading and minutes
        /// since the last reply.
        /// </summary>
        public struct Demonstration {
            public UI2ModeleDuPasse.Ref designee;
            public UI2ModeleDuPasse.Ref survol;
            public UI2ModeleDuPasse.Ref focus;
            public UI2ModeleDuPasse.Ref motReclame;
            public int premierPalier;
            public bool horsLigne;
            public bool chargement;
            public int minutesDepuisLaReponse;
        }
    }
}
