/*
 * Runs the credit top-up modal. The static Ouvrir entry points store the request (target,
 * shortfall, pack SKU, object label, resume flag) in static fields and open the modal through
 * UI2Menus. Init copies those fields and clears them, so each opening uses up exactly one request.
 * The panel switches between three steps held in `etape`, and each switch ends in Poser, which
 * shows the matching children and records the statement, the wallet balance and whether the
 * balance may be shown. Update compares those records to detect changes, drives the pre-payment
 * step, and reads back and shortcut input only while this menu is on top. Child events are
 * subscribed once and lead back to the step changes.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // La recharge : le point d'entrée de l'achat de crédits.
    //
    // Ouverte seule depuis l'arbre, elle tient trois étapes dans son propre cadre : les packs,
    // l'avant-paiement et les factures.
    //
    // `Disponible` dit si elle est là : une recharge absente d'un arbre est un refus simple.
    public sealed class UI2Recharge : UI2MenuBase, IUI2MarqueDeSelectionLocale
    {
        /// <summary>
        /// Key used with UI2Menus for Has, Get and OpenModal; Disponible and every opening depend
        /// on it.
        /// </summary>
        public const string CatalogName = "UI2Recharge";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2Recharge";

        [Header("La carte")]
        public RectTransform carte;
        public TextMeshProUGUI titre;
        public UI2ButtonStyle boutonFermer;

        [Header("Les étapes")]
        public UI2ContenuDesCredits contenu;
        public ScrollRect defilement;
        public UI2AvantDePayer avantDePayer;
        public UI2MesFactures factures;

        // L'anneau qui entoure l'élément qui a le focus.
        public UI2AnneauDeFocus anneauDeFocus;

        /// <summary>
        /// Request fields: Ouvrir writes them just before OpenModal, and Init reads and resets
        /// them, so they only live between those two calls.
        /// </summary>
        private static UI2ContenuDesCredits.Visee viseeDemandee;
        private static int manqueDemande;
        private static string skuDemande;
        private static bool repriseDemandee;

        // Posé juste avant l'ouverture, avec la visée et sa somme.
        private static string objetDemande;

        /// <summary>
        /// Snapshots taken by Poser; on the Packs step, Update reposes as soon as a live value
        /// differs from these.
        /// </summary>
        [NonSerialized] private int releveVu = -1;
        [NonSerialized] private int soldeVu = int.MinValue;
        /// <summary>
        /// Application.isFocused as seen on the previous frame. It starts true so the first frame
        /// is not taken as a return to the foreground.
        /// </summary>
        [NonSerialized] private bool avaitLeFocus = true;
        [NonSerialized] private Etape etape;
        [NonSerialized] private UI2ContenuDesCredits.Visee visee;
        [NonSerialized] private int manque;
        [NonSerialized] private string objet;
        [NonSerialized] private bool soldeLuVu;

        /// <summary>
        /// Guards the event subscriptions in Cabler so that Init on a later opening does not add
        /// duplicate handlers.
        /// </summary>
        [NonSerialized] private bool cable;

        /// <summary>
        /// True only when a focus ring is assigned; the ring is moved in SuivreLeFocus.
        /// </summary>
        public bool MarqueDeSelectionActive
        {
            get
            {
                return anneauDeFocus != null;
            }
        }

        /// <summary>
        /// Finds the nearest UI2Recharge above the component, inactive ones included, and
        /// restitches regions from its transform. A null component or a missing host does nothing.
        /// </summary>
        internal static void RecoudreDepuis(Component piece)
        {
            UI2Recharge hote = piece != null ? piece.GetComponentInParent<UI2Recharge>(true) : null;
            if (hote != null)
            {
                UI2CoutureDesRegions.Coudre(hote.transform);
            }
        }

        public Etape EtapeCourante
        {
            get
            {
                return etape;
            }
        }

        /// <summary>
        /// True only when the menu catalogue holds this menu; every opening path fails without it.
        /// </summary>
        public static bool Disponible
        {
            get
            {
                return UI2Menus.Has(CatalogName);
            }
        }

        public static bool Ouvrir()
        {
            return Ouvrir(UI2ContenuDesCredits.Visee.Aucune, 0, null);
        }

        public static bool OuvrirPourUnManque(int manque)
        {
            return OuvrirPourUnManque(manque, null);
        }

        /// <summary>
        /// Ouvrir takes no object label, so it is staged beforehand. It is cleared again on failure
        /// so a later opening does not inherit it.
        /// </summary>
        public static bool OuvrirPourUnManque(int manque, string objet)
        {
            objetDemande = objet;
            if (Ouvrir(UI2ContenuDesCredits.Visee.Achat, manque, null))
            {
                return true;
            }
            objetDemande = null;
            return false;
        }

        public static bool OuvrirPourLePassePremium()
        {
            return Ouvrir(UI2ContenuDesCredits.Visee.PassePremium, 0, null);
        }

        public static bool OuvrirSurLePack(string sku)
        {
            return Ouvrir(UI2ContenuDesCredits.Visee.Aucune, 0, sku);
        }

        /// <summary>
        /// Same staging as the object label: the flag is set before opening and dropped when the
        /// opening is refused.
        /// </summary>
        public static bool OuvrirSurLaReprise()
        {
            repriseDemandee = true;
            if (Ouvrir(UI2ContenuDesCredits.Visee.Aucune, 0, null))
            {
                return true;
            }
            repriseDemandee = false;
            return false;
        }

        /// <summary>
        /// Refuses without touching the statics when no recharge is registered or it is already
        /// open. A negative shortfall is clamped, so -5 becomes 0. The result is whatever OpenModal
        /// returns.
        /// </summary>
        private static bool Ouvrir(UI2ContenuDesCredits.Visee v, int m, string sku)
        {
            UI2Recharge recharge = UI2Menus.Get(CatalogName) as UI2Recharge;
            if (recharge == null || recharge.IsOpen)
            {
                return false;
            }
            viseeDemandee = v;
            manqueDemande = Math.Max(0, m);
            skuDemande = sku;
            return UI2Menus.OpenModal(CatalogName);
        }

        public override void Init()
        {
            base.Init();
            // Wiring comes first so the close button and child events are bound before any step
            // change below can fire.
            Cabler();
            visee = viseeDemandee;
            manque = manqueDemande;
            objet = objetDemande;
            string skuAuCatalogue = skuDemande;
            // Consumed request fields are reset right away, so a plain Ouvrir later starts with no
            // target, no shortfall and no SKU.
            viseeDemandee = UI2ContenuDesCredits.Visee.Aucune;
            manqueDemande = 0;
            skuDemande = null;
            objetDemande = null;
            etape = Etape.Packs;
            releveVu = -1;
            // The resume flag is also consumed here, whether or not the resume succeeds.
            bool repriseDuPaiement = repriseDemandee;
            repriseDemandee = false;
            // Offers are refreshed before the first Poser, so the packs are laid out from the
            // current catalogue.
            UI2Paiement.RafraichirLesOffres();
            Poser();
            if (repriseDuPaiement)
            {
                // La reprise passe AVANT le premier placement du focus.
                ReprendreLaCommande();
                // A resumed order takes precedence over a requested pack; the SKU jump is skipped.
                skuAuCatalogue = null;
            }
            // The pack jump happens only when payment is open and the catalogue finds the SKU;
            // otherwise the panel stays on Packs.
            if (!string.IsNullOrEmpty(skuAuCatalogue) && UI2Paiement.Ouvert)
            {
                UI2PaiementContrat.Offres catalogue = UI2Paiement.Offres;
                UI2PaiementContrat.Offre offre = catalogue != null ? catalogue.Trouver(skuAuCatalogue) : null;
                if (offre != null)
                {
                    AllerAvantDePayer(offre);
                }
            }
            // Focus is placed last, once the step is final, because the entry element depends on
            // the step.
            PoserLeFocusDEntree();
        }

        public override void Resume()
        {
            base.Resume();
            UI2Paiement.RafraichirLesOffres();
            Poser();
        }

        /// <summary>
        /// Closes the pre-payment step before the base cleanup whenever the modal goes away.
        /// </summary>
        public override void Cleanup()
        {
            if (avantDePayer != null)
            {
                avantDePayer.Clore();
            }
            base.Cleanup();
        }

        private void Cabler()
        {
            // The close button is bound on every call, ahead of the one-time guard; the child
            // subscriptions below are added only once.
            Lier(boutonFermer != null ? boutonFermer.GetComponent<Button>() : null, Fermer);
            if (cable)
            {
                return;
            }
            cable = true;
            if (contenu != null)
            {
                contenu.PackChoisi += AllerAvantDePayer;
                contenu.JetonChoisi += AcheterUnJeton;
                contenu.FacturesDemandees += OuvrirLesFactures;
                contenu.ConditionsDemandees += OuvrirLesConditions;
                contenu.ActionDuBandeau += AgirSurLeRefus;
            }
            if (avantDePayer != null)
            {
                avantDePayer.RetourAuxPacks += RevenirAuxPacks;
                // Both going back and finishing a payment return to the pack list.
                avantDePayer.Termine += RevenirAuxPacks;
            }
            if (factures != null)
            {
                factures.Fermee += RevenirAuxPacks;
            }
        }

        /// <summary>
        /// Applies the current step to the view and refreshes the change snapshots that Update
        /// compares against.
        /// </summary>
        public void Poser()
        {
            string langue = UI2Strings.CurrentLanguageCode();
            if (titre != null)
            {
                string libelle = UI2Strings.Resolve("ui2_recharge6_titre", langue, "Top up");
                // Assigns only when the text differs, so an unchanged label does not trigger a
                // text rebuild each time.
                if (titre.text != libelle)
                {
                    titre.text = libelle;
                }
            }
            // The title and the pack list with its scroll view are visible only on the Packs step;
            // each other step shows only its own child.
            bool packs = etape == Etape.Packs;
            if (titre != null && titre.gameObject.activeSelf != packs)
            {
                titre.gameObject.SetActive(packs);
            }
            Allumer(contenu, packs);
            Allumer(defilement, packs);
            Allumer(avantDePayer, etape == Etape.AvantDePayer);
            Allumer(factures, etape == Etape.Factures);
            if (packs && contenu != null)
            {
                // Only the Packs step lays out the content, using the stored target, shortfall and
                // object label.
                contenu.Poser(visee, manque, true, objet);
            }
            // Records the values Update watches; without this, the next frame would see a change
            // and repose again.
            releveVu = UI2Paiement.Releve;
            soldeVu = UI2Boutique.Solde(UI2Boutique.Monnaie.CristalViolet);
            soldeLuVu = UI2EtatVisible.DonneeAffichable("wallet");
            // Restitches the regions after every layout so they follow what is now active.
            UI2CoutureDesRegions.Coudre(transform);
        }

        /// <summary>
        /// Chooses the entry selection by step. On Packs it is the focused card's button, replaced
        /// by the banner action when the banner is Refus or Reprise and active. Before paying it is
        /// the terms box if its root is active, else the waiver box. In all cases the fallback is
        /// the close button, and null may still be selected.
        /// </summary>
        private void PoserLeFocusDEntree()
        {
            if (!Application.isPlaying || EventSystem.current == null)
            {
                return;
            }
            GameObject entree = null;
            if (etape == Etape.Packs && contenu != null)
            {
                // Le bandeau passe avant la rangée quand il porte une action (refus ou reprise).
                UI2CarteDePack focus = contenu.CarteDuFocus;
                entree = focus != null && focus.Bouton != null ? focus.Bouton.gameObject : null;
                bool bandeauSaisissable = contenu.Bandeau == UI2ContenuDesCredits.GenreDeBandeau.Refus
                    || contenu.Bandeau == UI2ContenuDesCredits.GenreDeBandeau.Reprise;
                if (bandeauSaisissable && contenu.bandeauAction != null && contenu.bandeauAction.gameObject.activeInHierarchy)
                {
                    entree = contenu.bandeauAction.gameObject;
                }
            }
            else if (etape == Etape.AvantDePayer && avantDePayer != null && avantDePayer.caseCgv != null
                && avantDePayer.caseCgv.bouton != null)
            {
                entree = avantDePayer.caseCgv.racine != null && avantDePayer.caseCgv.racine.activeInHierarchy
                    ? avantDePayer.caseCgv.bouton.gameObject
                    : (avantDePayer.caseRenonciation != null && avantDePayer.caseRenonciation.bouton != null
                        ? avantDePayer.caseRenonciation.bouton.gameObject
                        : null);
            }
            if (entree == null && boutonFermer != null)
            {
                entree = boutonFermer.gameObject;
            }
            EventSystem.current.SetSelectedGameObject(entree);
        }

        public void AllerAvantDePayer(UI2PaiementContrat.Offre offre)
        {
            UI2PaiementContrat.Offres disponible = UI2Paiement.Offres;
            // Does nothing when payment is closed, purchases are not allowed or a block message is
            // served, so the pre-payment step never opens without a usable catalogue.
            if (offre == null || avantDePayer == null || !UI2Paiement.Ouvert || disponible == null
                || !disponible.achatPermis || !string.IsNullOrEmpty(UI2Paiement.BlocageServi))
            {
                return;
            }
            // The illustration comes from the card at the offer's index among the shown offers,
            // falling back to the banner icon. For example, the third shown offer uses cartes[2].
            int rang = contenu != null ? contenu.Montrees.IndexOf(offre) : -1;
            Sprite illustration = rang >= 0 && contenu.cartes.Length > rang && contenu.cartes[rang] != null
                && contenu.cartes[rang].illustration != null ? contenu.cartes[rang].illustration.sprite
                : (contenu != null && contenu.bandeauIcone != null ? contenu.bandeauIcone.sprite : null);
            // The step is set before Preparer and Poser, so Poser shows the pre-payment child and
            // hides the pack list.
            etape = Etape.AvantDePayer;
            avantDePayer.Preparer(offre, disponible, illustration, UI2VarianteCompacte.EstUneVariante(this));
            Poser();
            PoserLeFocusDEntree();
        }

        /// <summary>
        /// Closes any pending pre-payment, then refreshes offers so the list reflects what may have
        /// changed during payment.
        /// </summary>
        public void RevenirAuxPacks()
        {
            if (avantDePayer != null)
            {
                avantDePayer.Clore();
            }
            etape = Etape.Packs;
            UI2Paiement.RafraichirLesOffres();
            Poser();
            PoserLeFocusDEntree();
        }

        /// <summary>
        /// Switches to invoices without placing the entry focus; back from there is handled in
        /// LireLesEntrees.
        /// </summary>
        private void OuvrirLesFactures()
        {
            if (factures == null)
            {
                return;
            }
            etape = Etape.Factures;
            factures.Ouvrir();
            Poser();
        }

        /// <summary>
        /// A non-empty URL opens in the browser; an empty one shows a toast instead.
        /// </summary>
        private void OuvrirLesConditions(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                UI2Paiement.OuvrirDansLeNavigateur(url);
                return;
            }
            UI2Toasts.Montrer(UI2Toast.Type.Info,
                UI2Strings.Resolve(
                    "ui2_recharge6_conditions_a_venir",
                    UI2Strings.CurrentLanguageCode(),
                    "The terms of sale will be published before payments open."),
                null, null);
        }

        /// <summary>
        /// Routes the banner action by its reason code; unknown codes just refresh the offers and
        /// repose.
        /// </summary>
        private void AgirSurLeRefus(string raison)
        {
            switch (raison)
            {
                case "paiement_reprise":
                    ReprendreLaCommande();
                    break;

                // Rien à corriger par un clic : on renvoie vers l'assistance.
                case "payments_blocked":
                    UI2ContenuDesCredits.OuvrirLAssistance();
                    break;

                // On corrige sur l'écran du compte, s'il existe.
                case "payments_verified_email_required":
                // Both account-related reasons open the account screen, and nothing happens when
                // that screen is not in the catalogue.
                case "account_required":
                    if (UI2Menus.Has("UI2AccountScreen"))
                    {
                        UI2Menus.Open("UI2AccountScreen");
                    }
                    break;

                default:
                    UI2Paiement.RafraichirLesOffres();
                    Poser();
                    break;
            }
        }

        // Le paiement refusé ramène ici : la commande gardée est rouverte.
        private void ReprendreLaCommande()
        {
            // The saved order is cleared before the attempt and put back if reopening fails, so it
            // can be resumed later while the panel stays on Packs. The TTL is 0 when payment is
            // closed.
            UI2PaiementContrat.Commande reprise = UI2Paiement.CommandeAReprendre;
            if (reprise == null || avantDePayer == null)
            {
                Poser();
                return;
            }
            UI2Paiement.CommandeAReprendre = null;
            UI2PaiementContrat.Offres disponible = UI2Paiement.Ouvert ? UI2Paiement.Offres : null;
            etape = Etape.AvantDePayer;
            if (!avantDePayer.ReprendreEtRouvrir(
                reprise, disponible != null ? disponible.ttlSecondes : 0, DateTime.UtcNow))
            {
                UI2Paiement.CommandeAReprendre = reprise;
                etape = Etape.Packs;
            }
            Poser();
            PoserLeFocusDEntree();
        }

        /// <summary>
        /// The confirmation callback may run after this menu is destroyed or closed, so it reposes
        /// only when the component still exists and is open.
        /// </summary>
        private void AcheterUnJeton(UI2Boutique.ProduitDeJeton produit, bool enPieces)
        {
            UI2ConfirmationDAchat.Demander(
                UI2ShopOffer.DeJeton(produit, null, null, enPieces),
                null,
                a =>
                {
                    if (this != null && IsOpen) Poser();
                },
                null);
        }

        /// <summary>
        /// Closes only when this menu is on top, so it never closes a menu stacked above it.
        /// </summary>
        public void Fermer()
        {
            if (!IsTopMenu())
            {
                return;
            }
            UI2Menus.CloseTop();
        }

        private void Update()
        {
            if (!Application.isPlaying || !IsOpen)
            {
                return;
            }
            bool maintenant = Application.isFocused;
            // True only on the frame where the application regains focus; false while it stays
            // focused or unfocused.
            bool leRetour = maintenant && !avaitLeFocus;
            avaitLeFocus = maintenant;

            if (avantDePayer != null && etape == Etape.AvantDePayer)
            {
                // The pre-payment step is ticked each frame and told when the app returns to the
                // foreground. On Packs, a return to the foreground only refreshes offers.
                avantDePayer.Avancer();
                avantDePayer.SuivreLePortefeuille();
                if (leRetour)
                {
                    avantDePayer.RetourAuPremierPlan();
                }
            }
            else if (leRetour && etape == Etape.Packs)
            {
                UI2Paiement.RafraichirLesOffres();
            }
            // On reposera si le relevé, le solde ou sa lisibilité ont changé.
            if (etape == Etape.Packs && (releveVu != UI2Paiement.Releve
                || soldeVu != UI2Boutique.Solde(UI2Boutique.Monnaie.CristalViolet)
                || soldeLuVu != UI2EtatVisible.DonneeAffichable("wallet")))
            {
                // Relayout triggered by a change in the payment statement, the balance or the
                // balance's visibility.
                Poser();
            }
            // Input and the focus ring are handled only when this menu is on top; a menu above it
            // owns them.
            if (!IsTopMenu())
            {
                return;
            }
            LireLesEntrees();
            SuivreLeFocus();
        }

        private void LireLesEntrees()
        {
            // The keyboard is ignored while a text field has input, so typing Escape there does
            // not close the panel.
            Keyboard clavier = UI2MenuBase.UneSaisieDeTexteALaMain() ? null : Keyboard.current;
            Gamepad manette = Gamepad.current;
            UI2RaccourcisDeLaBoutique.Appuis appuis = new UI2RaccourcisDeLaBoutique.Appuis();
            // Escape and B count only when the shared cancel read also reports a press. If cancel
            // comes from another source, it is treated as Escape.
            bool retour = UI2MenuBase.ReadCancelDown();
            if (clavier != null)
            {
                appuis.echap = retour && clavier.escapeKey.wasPressedThisFrame;
            }
            if (manette != null)
            {
                appuis.x = manette.buttonWest.wasPressedThisFrame;
                appuis.b = retour && manette.buttonEast.wasPressedThisFrame;
            }
            // Sans le clavier ni la manette, le retour s'entend quand même.
            if (retour && !appuis.echap && !appuis.b)
            {
                appuis.echap = true;
            }
            bool avantDePayerOuvert = etape == Etape.AvantDePayer && avantDePayer != null;
            // The shortcut table decides the gesture from the presses plus whether pre-payment is
            // open, can pay, or has a creation in flight.
            UI2RaccourcisDeLaBoutique.Geste geste = UI2RaccourcisDeLaBoutique.DeLaRecharge(
                appuis,
                avantDePayerOuvert,
                avantDePayerOuvert && avantDePayer.PeutPayer,
                avantDePayerOuvert && avantDePayer.CreationEnVol);
            if (geste == UI2RaccourcisDeLaBoutique.Geste.Aucun)
            {
                return;
            }
            // Une touche de retour prise ici n'est pas relue ailleurs.
            if (retour)
            {
                // The back press is consumed only when a gesture was produced; otherwise it stays
                // available to other readers.
                UI2MenuBase.PrendreLeRetour();
            }
            switch (geste)
            {
                case UI2RaccourcisDeLaBoutique.Geste.RevenirAuxPacks:
                    RevenirAuxPacks();
                    break;
                case UI2RaccourcisDeLaBoutique.Geste.Payer:
                    avantDePayer.Payer();
                    break;
                case UI2RaccourcisDeLaBoutique.Geste.Fermer:
                    // On the invoice step, back first tries the invoices' own return; the modal
                    // closes only if that return declines.
                    if (etape == Etape.Factures && factures != null && factures.Revenir())
                    {
                        break;
                    }
                    Fermer();
                    break;
            }
        }

        private void SuivreLeFocus()
        {
            if (anneauDeFocus == null)
            {
                return;
            }
            GameObject focus = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // The ring turns off when focus is hidden, missing or outside this panel.
            if (!UI2Peripherique.FocusVisible || focus == null || !focus.transform.IsChildOf(transform))
            {
                anneauDeFocus.Eteindre();
                return;
            }
            RectTransform cible = (RectTransform)focus.transform;
            if (anneauDeFocus.cible != cible)
            {
                // Radius is half the target's height, capped at 22: a 30-high target gets 15, a
                // 60-high one gets 22. It is recomputed only when the target changes.
                anneauDeFocus.Entourer(cible, Mathf.Min(cible.rect.height * 0.5f, 22f));
            }
        }

        /// <summary>
        /// Toggles only on a real change; a null component is ignored.
        /// </summary>
        private static void Allumer(Component c, bool actif)
        {
            if (c != null && c.gameObject.activeSelf != actif)
            {
                c.gameObject.SetActive(actif);
            }
        }

        public enum Etape
        {
            Packs,
            AvantDePayer,
            Factures
        }
    }
}
