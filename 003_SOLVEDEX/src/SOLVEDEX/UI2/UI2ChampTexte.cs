using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    // Un champ de TEXTE ordinaire (TMP_InputField), ouvert A LA MANETTE dans le
    // clavier propre a l'UI2 (UI2ClavierManette).
    //
    // Tant que la manette porte les menus, le champ n'est jamais active par
    // TMP : la selection ou la soumission demandent l'ouverture du clavier,
    // consommee a l'Update suivant si le champ a toujours le focus.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TMP_InputField))]
    [DefaultExecutionOrder(-50)]
    public sealed class UI2ChampTexte : MonoBehaviour, ISelectHandler, ISubmitHandler
    {
        public const string GesteTag = "UI2_CHAMP_TEXTE";

        [NonSerialized] public Func<string, string> juge;

        TMP_InputField champ;
        /// <summary>
        /// The lookup is lazy because Poser can set the field before Awake runs.
        /// </summary>
        public TMP_InputField Champ => champ != null ? champ : (champ = GetComponent<TMP_InputField>());

        public static UI2ChampTexte Poser(TMP_InputField champ, string termeTitre, string repliTitre,
                                          string termeInvite, int longueurMaxi, Func<string, string> juge = null)
        {
            if (champ == null) return null;
            var porteur = champ.GetComponent<UI2ChampTexte>();
            if (porteur == null) porteur = champ.gameObject.AddComponent<UI2ChampTexte>();
            porteur.termeTitre = termeTitre ?? string.Empty;
            porteur.repliTitre = repliTitre ?? string.Empty;
            porteur.termeInvite = termeInvite ?? string.Empty;
            // A length of zero or less falls back to 69.
            porteur.longueurMaxi = longueurMaxi > 0 ? longueurMaxi : 69;
            porteur.juge = juge;
            return porteur;
        }

        public string termeTitre = string.Empty;
        public string repliTitre = string.Empty;
        public string termeInvite = string.Empty;
        public int longueurMaxi = 69;

        // Vrai pendant une restitution de focus : un Select recu alors n'est
        // pas un focus du joueur.
        public bool IgnoreLeProchainFocus => UI2Focus.EnRestitution;

        // Le drapeau prive par lequel TMP_InputField arme son activation au
        // prochain Update.
        static readonly System.Reflection.FieldInfo ActivationArmee =
            typeof(TMP_InputField).GetField("m_ShouldActivateNextUpdate", BindingFlags.NonPublic | BindingFlags.Instance);

        public void OnSelect(BaseEventData eventData)
        {
            // Un champ sous un hub cache n'ouvre jamais le clavier.
            if (UI2MenuBase.EstSousUnHubCache(this)) return;
            // Une restitution de focus ne rouvre pas le clavier.
            if (UI2Focus.EnRestitution) return;
            // Touch or mouse input is left to TMP's own activation.
            if (!UI2Peripherique.ManetteEnMain) return;

            // Seul un vrai focus demande l'ouverture ; elle est consommee a
            // l'Update suivant.
            if (!UI2FocusReel.EstUnFocus(eventData)) return;
            // The request is deferred to Update rather than opening here, so that a selection
            // which is immediately replaced within the same frame opens nothing.
            ouvertureDemandee = true;
        }

        // Une ouverture est-elle en attente sur ce champ ?
        public bool OuvertureDifferee => ouvertureDemandee;
        bool ouvertureDemandee;
        UI2HoteDEcran hoteDEcran;

        void Update()
        {
            // A field on a hidden screen neither gives focus back nor opens the keyboard, even if
            // a request is pending.
            if (hoteDEcran.EstCache(this)) return;
            RendreLaManetteAuxMenus();
            ConsommerLOuvertureDifferee();
        }

        // Tant que la manette porte les menus, un champ qui aurait pris le
        // focus texte le rend aussitot.
        void RendreLaManetteAuxMenus()
        {
            var champ = Champ;
            if (champ != null && champ.isFocused && UI2Peripherique.ManetteEnMain)
                champ.DeactivateInputField();
        }

        // Manette en main, le composant enterre la demande d'activation de TMP
        // avant qu'elle ne s'applique.
        void LateUpdate()
        {
            if (hoteDEcran.EstCache(this)) return;
            // This runs in LateUpdate, after TMP has armed its activation during the frame and
            // before its next Update applies it.
            GarderLActivation(ActivationArmee);
        }

        void GarderLActivation(FieldInfo drapeau)
        {
            var champ = Champ;
            if (champ == null || !UI2Peripherique.ManetteEnMain)
                return;
            if (drapeau != null)
                drapeau.SetValue(champ, false);
            else
            {
                // Drapeau introuvable par reflexion : le repli se charge de
                // l'activation.
                var repli = champ.GetComponent<UI2RepliActivationTMP>();
                if (repli == null) repli = champ.gameObject.AddComponent<UI2RepliActivationTMP>();
                repli.Preparer(champ);
            }
        }

        // Annule une activation armee sur ce champ ; vrai si elle l'etait.
        public static bool AnnulerLActivationArmee(TMP_InputField cible)
        {
            if (cible == null || ActivationArmee == null
                || !(bool)ActivationArmee.GetValue(cible))
                return false;
            ActivationArmee.SetValue(cible, false);
            return true;
        }

        // Vrai si le drapeau d'activation de TMP a ete trouve par reflexion.
        public static bool ActivationArmeeLisible => ActivationArmee != null;

        public void OnSubmit(BaseEventData eventData)
        {
            if (!UI2Peripherique.ManetteEnMain) return;
            // Submit skips the real-focus check: pressing the button on a field that is already
            // selected always asks for the keyboard.
            ouvertureDemandee = true;
        }

        // Un composant desactive abandonne son ouverture en attente.
        void OnDisable()
        {
            ouvertureDemandee = false;
        }

        // Consomme l'ouverture en attente : le clavier ne s'ouvre que si le
        // champ a toujours le focus.
        public bool ConsommerLOuvertureDifferee()
        {
            if (!ouvertureDemandee) return false;
            ouvertureDemandee = false;
            var orfevre = EventSystem.current;
            // The request is dropped if focus moved to another object in the meantime. With no
            // EventSystem, the keyboard still opens.
            if (orfevre != null
                && orfevre.currentSelectedGameObject != gameObject)
            {
                Debug.Log("[BBBUI2] UI2_CHAMP_TEXTE ouverture=abandonnee champ=" + name + " raison=focus-parti");
                return false;
            }
            return Ouvrir();
        }

        public bool Ouvrir()
        {
            var champ = Champ;
            if (champ == null) return false;

            bool ouvert = UI2ClavierManette.Ouvrir(new UI2ClavierManette.Demande
            {
                termeTitre = termeTitre,
                repliTitre = repliTitre,
                termeInvite = termeInvite,
                // Le clavier s'ouvre sur la valeur actuelle du champ.
                valeurInitiale = champ.text ?? string.Empty,
                longueurMaxi = longueurMaxi,
                juge = juge,
                surValidation = Recevoir,
                surAnnulation = Refermer,
            });
            if (!ouvert)
                Debug.LogWarning("[BBBUI2] UI2_CHAMP_TEXTE ouverture=refusee champ=" + name
                    + " consequence=saisie-impossible-a-la-manette", this);
            return ouvert;
        }

        void Recevoir(string valeur)
        {
            // A validation also clears any request that came in while the keyboard was open, so it
            // does not reopen straight away.
            ouvertureDemandee = false;
            var champ = Champ;
            if (champ != null) champ.text = valeur ?? string.Empty;
            Debug.Log("[BBBUI2] UI2_CHAMP_TEXTE recu champ=" + name + " longueur=" + (valeur == null ? 0 : valeur.Length));
        }

        // Le clavier annule : aucune ouverture ne reste en attente.
        void Refermer()
        {
            ouvertureDemandee = false;
        }
    }
}
