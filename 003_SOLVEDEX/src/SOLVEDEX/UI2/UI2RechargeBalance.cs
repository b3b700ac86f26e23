using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Bouton « + » greffe a cote du solde de credits du hub : le clic ouvre la
    /// recharge. Il n'est montre et utilisable que quand le paiement propose
    /// une recharge.
    /// </summary>
    public sealed class UI2RechargeBalance : MonoBehaviour
    {
        /// <summary>
        /// Greffe le « + » a cote du solde (ou reprend celui deja present) et
        /// renvoie son bouton.
        /// </summary>
        public static UI2ButtonStyle Greffer(UI2HubScreen screen)
        {
            if (screen.bandeauCristalViolet == null) return null;
            RectTransform panneau = screen.bandeauCristalViolet.transform.parent as RectTransform;
            if (panneau == null) return null;
            // An existing "+" is reused, inactive ones included, so repeated grafting never adds a
            // second button.
            UI2RechargeBalance present = panneau.GetComponentInChildren<UI2RechargeBalance>(true);
            if (present != null)
            {
                present.hub = screen;
                present.Coudre();
                return present.bouton;
            }
            GameObject prefab = Resources.Load<GameObject>("UI2/Prefabs/Briques/SoldeCreditsPlus");
            if (prefab == null) return null;
            // The panel is moved to sibling index 1 before the instance is added under it.
            panneau.SetSiblingIndex(1); // à la tuile Cristal : « à côté du solde de crédits »
            GameObject instance = Instantiate(prefab, panneau, false);
            instance.name = "ObtenirCredits";
            LayoutElement le = instance.GetComponent<LayoutElement>();
            if (le == null) le = instance.AddComponent<LayoutElement>();
            le.ignoreLayout = false;
            // The 44 × 44 size matches the 44 reserved for the "+" in Coudre.
            le.minWidth = le.preferredWidth = 44f;
            le.minHeight = le.preferredHeight = 44f;
            foreach (Transform t in instance.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = panneau.gameObject.layer;
            UI2RechargeBalance derriere = instance.GetComponent<UI2RechargeBalance>();
            derriere.hub = screen;
            instance.GetComponent<Button>().onClick.AddListener(() => UI2Recharge.Ouvrir());
            // Le « + » est rendu atteignable par la navigation.
            UI2VarianteCompacte.AssurerLaCible(instance.GetComponent<Selectable>());
            derriere.Coudre();
            return derriere.bouton;
        }

        public UI2ButtonStyle bouton;

        private UI2HubScreen hub;
        private int releveCousu = int.MinValue;
        private bool coutureDifferee;

        private void OnEnable()
        {
            // The subscription is paired with the removal in OnDisable, so a disabled button
            // receives no text events.
            TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Add(SurTexteChange);
        }

        private void OnDisable()
        {
            TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(SurTexteChange);
            coutureDifferee = false;
        }

        private void SurTexteChange(Object obj)
        {
            // Only changes to the balance text matter; every other text event is ignored.
            if (hub == null || obj != (Object)hub.bandeauCristalViolet) return;
            // Pendant une reconstruction de canvas, on marque la couture pour
            // le prochain LateUpdate plutot que de muter le layout au milieu
            // du passage de graphe.
            if (CanvasUpdateRegistry.IsRebuildingGraphics() || CanvasUpdateRegistry.IsRebuildingLayout())
            {
                // The sewing is deferred while a canvas rebuild runs, because changing layout
                // mid-rebuild is not allowed.
                coutureDifferee = true;
                return;
            }
            Coudre();
        }

        private void LateUpdate()
        {
            // Le releve du paiement peut changer apres la premiere couture :
            // on re-coud a tout changement de releve.
            if (releveCousu != UI2Paiement.Releve) { Coudre(); return; }
            if (!coutureDifferee) return;
            coutureDifferee = false;
            Coudre();
        }

        /// <summary>
        /// La disponibilite de la recharge porte ce composant : visibilite,
        /// interaction, selection et place dans le layout. Appelee par Coudre.
        /// </summary>
        private bool PoserLaPorte()
        {
            releveCousu = UI2Paiement.Releve;
            bool montre = UI2Paiement.RechargeProposee;
            CanvasGroup kissant = GetComponent<CanvasGroup>();
            if (kissant == null) kissant = gameObject.AddComponent<CanvasGroup>();
            // Alpha 0 hides the button but keeps it active, so the events and LateUpdate keep
            // running and it can reappear.
            kissant.alpha = montre ? 1f : 0f;
            kissant.blocksRaycasts = montre;
            kissant.interactable = montre;
            Selectable racine = GetComponent<Selectable>();
            if (racine != null) racine.enabled = montre;
            Selectable cote = bouton != null ? bouton.GetComponent<Selectable>() : null;
            if (cote != null) cote.enabled = montre;
            LayoutElement reserve = GetComponent<LayoutElement>();
            // When hidden, the button leaves the layout so it takes no slot.
            if (reserve != null) reserve.ignoreLayout = !montre;
            return montre;
        }

        /// <summary>
        /// Pose la porte puis reserve la largeur du solde et du « + » dans le
        /// bandeau.
        /// </summary>
        public void Coudre()
        {
            if (hub == null || bouton == null) return;
            bool montre = PoserLaPorte();
            var solde = hub.bandeauCristalViolet;
            if (solde != null)
            {
                // Largeur des chiffres, plafonnee a 108.
                float largeurChiffres = Mathf.Min(108f, solde.GetPreferredValues(solde.text).x);
                HorizontalLayoutGroup file = solde.transform.parent != null
                    ? solde.transform.parent.GetComponent<HorizontalLayoutGroup>() : null;
                // Without a HorizontalLayoutGroup on the parent, the spacing falls back to 8.
                float ecart = file != null ? file.spacing : 8f;
                RectTransform chip = (RectTransform)solde.transform.parent;
                // The chip is kept at sibling index 1.
                if (chip.GetSiblingIndex() != 1) chip.SetSiblingIndex(1);
                // With spacing 8 and 60 of digits, the reserve is 44 + 8 + 60 = 112, or 164 with
                // the "+" shown.
                float reserve = 44f + ecart + largeurChiffres + (montre ? ecart + 44f : 0f);
                // La réservation vit sur l'élément de layout du chip.
                LayoutElement reservation = chip.GetComponent<LayoutElement>();
                if (reservation != null) reservation.preferredWidth = reserve;
            }
            hub.CoudreLeBandeau();
            UI2HudPilule.Ajuster(hub);
        }
    }
}
