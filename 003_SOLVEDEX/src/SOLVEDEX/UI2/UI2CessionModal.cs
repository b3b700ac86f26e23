using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // La modale de cession de pseudonyme.
    //
    // Elle pose une question : « cette carte porte cette adresse, la retirer
    // pour la lier ici ? ». ELLE NE CEDE RIEN D'ELLE-MEME : les boutons
    // appellent les reponses que l'appelant a confiees a Demander. Tant
    // qu'aucune reponse n'est cablee, « Me connecter » et « Retirer » ne font
    // RIEN : une question sans reponse cablee repond non, jamais oui.
    //
    // « Retirer » se fait en deux temps : le premier affiche l'avertissement,
    // le second confirme et declenche la cession.
    public class UI2CessionModal : UI2MenuBase
    {
        public const string CatalogName = "UI2CessionModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2CessionModal";
        public const string MissingTag = "UI2_MODALE_CESSION_ABSENTE";
        public const string DecisionTag = "UI2_MODALE_CESSION";

        // Posee a l'ouverture, juste avant que l'overlay ouvre cette instance :
        // OpenModal construit et rend la vue dans le meme appel.
        private static string adresseDemandee;
        private static string fournisseurDemande;
        private static Action surConnexion;
        private static Action surCession;
        private static Action surAbandon;

        public TextMeshProUGUI titre;
        public TextMeshProUGUI message;
        public UI2ButtonStyle boutonMeConnecter;
        public UI2ButtonStyle boutonRetirer;
        public UI2ButtonStyle lienAnnuler;
        bool cable;

        // Vrai apres le premier « Retirer » : l'avertissement est affiche, le
        // second passe confirme.
        public bool AuSecondTemps { get; private set; }

        public static bool UneQuestionEstArmee => surCession != null ||
                                                  surConnexion != null;

        // Ouvre la modale pour cette adresse. Renvoie Faux si la modale ne peut
        // pas s'afficher : l'APPELANT repond non, jamais oui — poser la question
        // et ne pas la montrer serait ceder le ticket a l'aveugle.
        public static bool Demander(string adresse, Action quandConnexion, Action quandCession)
            => Demander(adresse, string.Empty, quandConnexion, quandCession, null);

        // L'adresse et les reponses vivent le temps que la modale est ouverte.
        public static bool Demander(string adresse, string fournisseur, Action quandConnexion,
                                    Action quandCession, Action quandAbandon)
        {
            // The modal must be registered in the catalog before anything is armed; otherwise no
            // callbacks are stored and the caller gets false and has to treat that as a refusal.
            if (UI2Menus.Get(UI2CessionModal.CatalogName) as UI2CessionModal == null)
            {
                Debug.LogWarning("[BBBUI2] " + UI2CessionModal.MissingTag
                    + " demandeur=UI2CessionModal connus=" + UI2Menus.Count
                    + " consequence=aucune-question-donc-aucune-cession");
                return false;
            }

            adresseDemandee = adresse ?? string.Empty;
            fournisseurDemande = fournisseur ?? string.Empty;
            surConnexion = quandConnexion;
            surCession = quandCession;
            surAbandon = quandAbandon;

            // The callbacks are stored before OpenModal because OpenModal builds and renders the
            // view in the same call, and Init reads these statics while that happens.
            if (UI2Menus.OpenModal(UI2CessionModal.CatalogName)) return true;

            // The modal failed to open, so the stored answers are dropped. A later close would
            // otherwise relay an abandon for a question that was never shown.
            adresseDemandee = null;
            fournisseurDemande = null;
            Desarmer();
            return false;
        }

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            base.Init();
            CablerUneFois();
            PoserLaQuestion();
        }

        // La question ouvre TOUJOURS en son premier temps : etre rouverte apres
        // une annulation ne doit pas faire retrouver la deuxieme marche.
        public void PoserLaQuestion()
        {
            AuSecondTemps = false;
            Poser();
        }

        // Verbe public pour les bancs d'essai.
        public void CablerPourLesBancs() => CablerUneFois();

        public void Poser()
        {
            string code = UI2Strings.CurrentLanguageCode();
            // A defaut de terme, le libelle d'ecran reste.
            if (titre != null)
                titre.text = UI2Strings.Resolve("ui2_cession_titre", code, titre.text);

            // On the second step the warning replaces the question. Without an address, the
            // generic wording names the provider instead.
            if (message != null) message.text = AuSecondTemps
                ? UI2Strings.Resolve("ui2_cession_pas_de_progression", code, message.text)
                : (string.IsNullOrEmpty(adresseDemandee)
                    // Pas d'adresse a citer : la forme generique, qui nomme
                    // le fournisseur.
                    ? UI2Strings.Format("ui2_cession_message_sans_adresse",
                        code, string.Empty, UI2ParcoursSocial.NomDuFournisseur(fournisseurDemande))
                    : UI2Strings.Format("ui2_cession_message", code, string.Empty,
                        adresseDemandee));

            // The connection button is hidden on the second step, which leaves only confirm and
            // cancel.
            if (boutonMeConnecter != null)
                boutonMeConnecter.gameObject.SetActive(!AuSecondTemps);
            if (boutonRetirer != null && boutonRetirer.label != null)
                // Au second temps le bouton confirme ; au premier il porte le
                // terme du geste de cession et ouvre l'avertissement.
                boutonRetirer.label.text = UI2Strings.Resolve(
                    AuSecondTemps
                        ? "ui2_cession_confirmer"
                        : UI2ParcoursLiaison.TermeDunGesteDeCession(UI2ParcoursLiaison.GesteDeCession.LaRetirerEtLaLierIci),
                    code, boutonRetirer.label.text);
        }

        public void MeConnecter()
        {
            // The callback is copied before Desarmer clears it. The close triggers Cleanup, and
            // since the question is already disarmed, Cleanup relays no abandon on top of the
            // connection.
            var quand = surConnexion;
            Desarmer();
            Debug.Log("[BBBUI2] UI2_MODALE_CESSION decision=me-connecter cession=aucune");
            Fermer();
            quand?.Invoke();
        }

        public void Retirer()
        {
            // The first press only flips to the warning and redraws the modal without closing it.
            // Only a second Retirer in the same opening reaches the cession.
            if (!AuSecondTemps)
            {
                // Premier temps : on affiche l'avertissement et on exige une
                // deuxieme confirmation. On ne ferme PAS.
                AuSecondTemps = true;
                Debug.Log("[BBBUI2] UI2_MODALE_CESSION decision=premier-temps consequence=avertissement-affiche");
                Poser();
                return;
            }

            // Second temps : la reponse cablee cede le ticket ; sans reponse
            // cablee, rien ne se passe. On consomme la question avant de fermer.
            var cession = surCession;
            Desarmer();
            Debug.Log("[BBBUI2] UI2_MODALE_CESSION decision=cession-confirmee");
            Fermer();
            // The callback runs after the modal has closed, so the caller can open another menu
            // from inside it. When no callback was wired, a confirmed cession does nothing.
            cession?.Invoke();
        }

        public void Annuler()
        {
            // Une question encore armee sans reponse relaie l'abandon.
            var quand = SortieSansReponse();
            Debug.Log("[BBBUI2] UI2_MODALE_CESSION decision=annulee");
            Fermer();
            quand?.Invoke();
        }

        // Fermeture par un autre chemin : une question restee sans reponse
        // relaie l'abandon.
        public override void Cleanup()
        {
            // The abandon is fetched before base.Cleanup. The finally block makes sure it is
            // relayed even when the base throws.
            var quand = SortieSansReponse();
            adresseDemandee = null;
            // Resetting the step here means a reopened modal never starts on the confirmation
            // step, even if Init is not called.
            AuSecondTemps = false;
            try { base.Cleanup(); }
            finally { quand?.Invoke(); }
        }

        protected override void OnDestroy()
        {
            // Destroying the object while a question is still armed relays the abandon, the same
            // way Cleanup does.
            var quand = SortieSansReponse();
            try { base.OnDestroy(); }
            finally { quand?.Invoke(); }
        }

        // La sortie sans reponse : l'abandon a relayer s'il y avait une question
        // armee, puis l'armement tombe dans tous les cas.
        static Action SortieSansReponse()
        {
            // Only an armed question (cession or connection wired) relays the abandon. An abandon
            // callback on its own, or a second exit after disarming, returns null, so the abandon
            // fires at most once per question.
            var quand = UneQuestionEstArmee ? surAbandon : null;
            Desarmer();
            return quand;
        }

        static void Desarmer()
        {
            surConnexion = null;
            surCession = null;
            surAbandon = null;
        }

        void Fermer() => UI2Menus.CloseTop();

        void CablerUneFois()
        {
            // Setup and Init both call this. The flag keeps each button from getting its listener
            // twice, which would run Retirer twice per press and skip the warning.
            if (cable) return;
            cable = true;

            Cabler(boutonMeConnecter, MeConnecter);
            Cabler(boutonRetirer, Retirer);
            Cabler(lienAnnuler, Annuler);
        }

        void Cabler(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
            => Lier(style != null ? style.GetComponent<Button>() : null, action);
    }
}
