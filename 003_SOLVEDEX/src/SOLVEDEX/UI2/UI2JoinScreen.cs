using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Rejoindre une partie : un code à entrer pour rejoindre, ou héberger.
    /// Le code se colle aussi, depuis le presse-papier.
    ///
    /// Le bouton et sa phrase disent la MÊME chose. Rejoindre un code
    /// invalide reste un geste sérieux — la tentative refusée montre sa
    /// raison sur place, le code saisi reste au champ pour correction, et
    /// aucune entrée n'a lieu.
    /// </summary>
    public sealed class UI2JoinScreen : UI2HubScreen
    {
        /// <summary>
        /// Catalogue name and prefab path under Resources; renaming either breaks screen lookup.
        /// </summary>
        public const string CatalogName = "UI2JoinScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2JoinScreen";
        public const string JoinTag = "UI2_REJOINDRE";

        public TextMeshProUGUI titre;
        public TextMeshProUGUI consigne;
        public UI2CodeEntry saisie;
        public UI2ButtonStyle boutonColler;
        public UI2ButtonStyle boutonRejoindre;
        /// <summary>La validation au pad — cachée quand le bouton ne se
        /// valide pas.</summary>
        public GameObject promptValider;

        /// <summary>La plaque de la rangée Rejoindre, assombrie quand le
        /// geste n'est pas tenable.</summary>
        public Image plaqueRejoindre;

        /// <summary>La raison du refus, sous la rangée. Cachée quand il n'y
        /// a rien à dire.</summary>
        public TextMeshProUGUI rejoindreRaison;

        /// <summary>La rangée des champs, secouée par UI2Motion quand le
        /// geste aboutit au refus.</summary>
        public RectTransform rangeeSecouee;
        public UI2ButtonStyle boutonHeberger;

        /// <summary>
        /// La vedette : la créature du joueur, nommée sur la plaque avec ses
        /// traits et son humeur.
        /// </summary>
        public TextMeshProUGUI vedetteNom;
        public TextMeshProUGUI vedetteTraits;
        public TextMeshProUGUI vedetteHumeur;

        private TextMeshProUGUI legendeDHeberger;
        private bool legendeDHebergerCherchee;
        private bool blocDeLaRaisonCherche;
        private UI2BlocDeRefus blocDeLaRaison;
        private string libelleDuRetourDOrigine;
        /// <summary>Le dernier refus du lobby, gardé le temps d'un tour
        /// d'écran — vide au repos.</summary>
        private string refusDeLaTentative = string.Empty;

        protected override void WireButtons()
        {
            base.WireButtons();
            Cliquer(boutonColler, Coller);
            Cliquer(boutonRejoindre, Rejoindre);
            Cliquer(boutonHeberger, Heberger);
            if (saisie != null)
            {
                saisie.Cabler();
                saisie.Change = SaisieChangee;
                // Submit in the field routes to Rejoindre, which checks EstComplet itself, so an
                // incomplete code submitted this way does nothing.
                saisie.Valide = Rejoindre;
            }
        }

        private void Cliquer(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            Lier(style != null ? style.GetComponent<Button>() : null, action);
        }

        protected override Selectable[] OrdreDeFocus()
        {
            // Le bouton Rejoindre passe avant le champ : le premier focus ne
            // tombe pas dans la saisie.
            var ordre = new System.Collections.Generic.List<Selectable>();
            Ajouter(ordre, boutonRejoindre);
            if (saisie != null && saisie.champ != null) ordre.Add(saisie.champ);
            Ajouter(ordre, boutonColler);
            Ajouter(ordre, boutonHeberger);
            Ajouter(ordre, promptRetour);
            return ordre.ToArray();
        }

        private static void Ajouter(System.Collections.Generic.List<Selectable> ordre, UI2ButtonStyle style)
        {
            var selectable = style != null ? style.GetComponent<Selectable>() : null;
            if (selectable != null) ordre.Add(selectable);
        }

        public override void Init()
        {
            var champ = saisie != null ? saisie.champ : null;
            // Un champ qui s'arme à la sélection consomme le Submit de la
            // manette qui l'a posée : l'activation à la sélection est coupée
            // pendant l'ouverture de l'écran, puis rendue.
            if (champ != null) champ.shouldActivateOnSelect = false;
            base.Init();
            if (champ != null && Application.isPlaying) LancerCoroutine(RendreLActivationALaSelection(champ));
        }

        private static IEnumerator RendreLActivationALaSelection(TMP_InputField champ)
        {
            // Une image d'attente, puis tant que le champ reste sélectionné ;
            // l'activation à la sélection revient dès que la sélection l'a
            // quitté.
            yield return null;
            // EventSystem.current is re-read each frame, so a missing EventSystem restores
            // activation at once instead of waiting.
            while (champ != null && UnityEngine.EventSystems.EventSystem.current != null
                   && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject
                      == champ.gameObject)
            {
                yield return null;
            }
            if (champ != null) champ.shouldActivateOnSelect = true;
        }

        protected override void ApplyData()
        {
            // Le champ garde son texte entre deux entrées d'écran.
            if (saisie != null) saisie.Rafraichir();
            AppliquerLaVedette();
            RafraichirLeBouton();
        }

        /// <summary>
        /// La créature du joueur se nomme sur la plaque ; sans nom, la scène
        /// de la vedette se vide.
        /// </summary>
        private void AppliquerLaVedette()
        {
            var aNom = !string.IsNullOrEmpty(UI2Stubs.CreatureNom);
            if (aNom)
            {
                SetText(vedetteNom, UI2Resultat.NomDansMesVues(UI2Stubs.CreatureNom));
                SetText(vedetteTraits, UI2Stubs.CreatureTraits);
                SetText(vedetteHumeur, UI2Stubs.CreatureHumeur);
            }
            if (vedetteSilhouette != null) vedetteSilhouette.SetActive(true);
            if (vedetteStage != null)
            {
                if (aNom) vedetteStage.Poser(UI2Stubs.CreatureNom,
                                            UI2TailleCreature.Vedette,
                                            UI2TenueDesJoueurs.DuJoueurLocal(UI2Stubs.CreatureNom));
                else vedetteStage.Vider();
            }
        }

        public UI2CreatureStage vedetteStage;
        public GameObject vedetteSilhouette;

        /// <summary>Le bouton tient ce que la phrase promet : un code
        /// incomplet attend, une tentative refusée montre sa raison.</summary>
        public void RafraichirLeBouton()
        {
            // The plain screen entry is checked first; only when it raises no refusal does the
            // code length get a say.
            var cible = UI2LobbyScreen.NomDEcran(UI2LobbySession.Disposition);
            var raison = ApplyEntry(boutonRejoindre,
                                    "custom_lobby",
                                    cible, false);
            // Seul un code complet se tente ; un champ incomplet
            // rend le bouton inutilisable.
            var saisieComplete = saisie != null && saisie.EstComplet;
            if (raison.Length == 0 && !saisieComplete)
            {
                raison = "code_incomplet";
                // SetUsable(false) is only called here. When ApplyEntry already refused, the
                // button state is left as ApplyEntry set it.
                if (boutonRejoindre != null) boutonRejoindre.SetUsable(false);
            }
            // Plaque, légende, prompt : l'incomplet est ATTENDRE ; un champ
            // vide ne montre que le refus de la dernière tentative.
            var raisonAffichee = raison.Length > 0
                ? raison
                : refusDeLaTentative;
            var attendre = raison == "code_incomplet";
            // An empty field shows only the last attempt's refusal, usually blank, so a fresh
            // screen does not scold about a code not yet typed.
            if (attendre && (saisie == null || string.IsNullOrEmpty(saisie.Code)))
            {
                raisonAffichee = RefusDeLaTentative;
            }
            PoserLeTonDeLaRaison(attendre
                ? UI2BlocDeRefus.Ton.Information
                : UI2BlocDeRefus.Ton.Danger);
            if (plaqueRejoindre != null)
            {
                // The plate darkens on any reason, including "code_incomplet", even when no text
                // is shown.
                plaqueRejoindre.color = raison.Length == 0
                    ? Color.white
                    : new Color(0.42f, 0.40f, 0.38f, 1.0f);
            }
            if (rejoindreRaison != null)
            {
                rejoindreRaison.gameObject.SetActive(!string.IsNullOrEmpty(raisonAffichee));
                if (!string.IsNullOrEmpty(raisonAffichee))
                {
                    rejoindreRaison.text = UI2ModesDeJeu.TexteDeLaRaison(
                        raisonAffichee, "custom_lobby");
                }
            }
            if (promptValider != null)
            {
                // The pad prompt is hidden on compact variants, even when the button can be used.
                promptValider.SetActive(raison.Length == 0 && !UI2VarianteCompacte.EstUneVariante(this));
            }
            ApplyEntry(boutonHeberger, "custom_lobby", cible, false);
            PoserLaLegendeDHeberger();
        }

        /// <summary>
        /// La légende de l'Héberger suit l'état de l'hébergement :
        /// son terme est résolu dans la langue courante, le texte en place
        /// servant de repli.
        /// </summary>
        public void PoserLaLegendeDHeberger()
        {
            var legende = LegendeDHeberger();
            if (legende == null) return;
            var terme = UI2CompteRequisEnLigne.TermeDeLaLegendeDHeberger(UI2CompteRequisEnLigne.HebergementReserve);
            var texte = UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), legende.text);
            // Text is only written, and the log only fires, when the resolved text differs, so
            // repeated refreshes stay quiet.
            if (!string.Equals(legende.text, texte, System.StringComparison.Ordinal))
            {
                legende.text = texte;
                Debug.Log("[BBBUI2] UI2_REJOINDRE legende-heberger=" + terme);
            }
        }

        private TextMeshProUGUI LegendeDHeberger()
        {
            // The lookup runs once; a miss is cached as null too, unless boutonHeberger was
            // absent, in which case it is retried.
            if (legendeDHebergerCherchee) return legendeDHeberger;
            if (boutonHeberger == null) return null;
            legendeDHebergerCherchee = true;
            var textes = boutonHeberger.GetComponentsInChildren<TextMeshProUGUI>(true);
            for (var i = 0; i < textes.Length; i++)
            {
                var loc = textes[i].GetComponent<I2.Loc.Localize>();
                if (loc != null && string.Equals(loc.mTerm, "ui2_rejoindre_heberger_resume",
                                                 System.StringComparison.Ordinal))
                {
                    legendeDHeberger = textes[i];
                    break;
                }
            }
            return legendeDHeberger;
        }

        /// <summary>Le ton du bloc de la raison suit l'état servi
        /// (attente au repos, refus à la tentative).</summary>
        public void PoserLeTonDeLaRaison(UI2BlocDeRefus.Ton ton)
        {
            if (!blocDeLaRaisonCherche)
            {
                blocDeLaRaisonCherche = true;
                // The search includes inactive parents, so the block is found even while the
                // reason is hidden.
                blocDeLaRaison = rejoindreRaison != null
                    ? rejoindreRaison.GetComponentInParent<UI2BlocDeRefus>(true)
                    : null;
            }
            if (blocDeLaRaison != null) blocDeLaRaison.PoserLeTon(ton);
        }

        /// <summary>La tentative refusée tient : le code saisi reste
        /// au champ pour correction, le refus est montré sur place.</summary>
        public string RefusDeLaTentative { get { return refusDeLaTentative; } }

        public void SaisieChangee()
        {
            refusDeLaTentative = string.Empty;
            RafraichirLeBouton();
        }

        public void Coller()
        {
            if (saisie != null && saisie.Coller())
            {
                // Un code collé efface le refus précédent ; le bouton
                // Rejoindre reflète l'état réel.
                refusDeLaTentative = string.Empty;
                RafraichirLeBouton();
            }
        }

        public void Rejoindre()
        {
            // This guard repeats the button state because the field's Valide also calls here.
            if (saisie == null || !saisie.EstComplet) return;
            // Le geste réel est délégué au pont quand il le prend.
            if (UI2GameBridge.PrendreLeGesteRejoindre())
            {
                Debug.Log("[BBBUI2] UI2_REJOINDRE role=invite route=reelle geste=delegue-au-pont");
                return;
            }
            // Le refus visible sur place remplace l'entrée silencieuse.
            var cible = UI2LobbyScreen.NomDEcran(UI2LobbySession.Disposition);
            // When the target screen is not registered, the code goes straight to OpenScreen
            // without validating the code or entering the session.
            if (!UI2Menus.Has(cible)) { OpenScreen(cible); return; }
            var raison = UI2LobbySession.RaisonDeRefusDeRejoindre(saisie.Code);
            if (raison.Length > 0)
            {
                // The refusal is stored before RafraichirLeBouton so the refresh shows it; the
                // next edit or paste clears it.
                refusDeLaTentative = raison;
                UI2Motion.Secouer(rangeeSecouee, gameObject);
                Debug.Log("[BBBUI2] UI2_REJOINDRE refuse=" + raison
                          + " code=" + saisie.Code
                          + " consequence=aucune-entree (la session n'a pas ete touchee)");
                RafraichirLeBouton();
                // A toast is the fallback only when the inline reason is not visible; the two are
                // never both shown for one refusal.
                if (rejoindreRaison == null || !rejoindreRaison.gameObject.activeInHierarchy)
                {
                    UI2Toasts.Montrer(UI2Toast.Type.Erreur, null,
                        UI2Capabilities.ReasonText(raison), Wrapper);
                }
                return;
            }
            // The session is only entered after validation passes, so a refused code leaves the
            // session untouched.
            if (!UI2LobbySession.EntrerCommeInvite(saisie.Code))
            {
                // Une partie sans place pour le joueur : le refus
                // est visible et le code reste au champ.
                refusDeLaTentative = "partie_pleine";
                RafraichirLeBouton();
                return;
            }
            refusDeLaTentative = string.Empty;
            Debug.Log("[BBBUI2] UI2_REJOINDRE role=invite code=" + saisie.Code
                      + " vers=" + cible);
            // The boundary decides when the open runs; the screen opens inside the callback, not
            // straight away.
            UI2SearchBoundary.Franchir(UI2SearchBoundary.Frontiere.LobbyCustom,
                () => { UI2Menus.Open(cible); });
        }

        public void Heberger()
        {
            // Geste réel : délégué au pont ; la route d'ordre reste
            // derrière.
            if (UI2GameBridge.PrendreLeGesteHeberger())
            {
                Debug.Log("[BBBUI2] UI2_REJOINDRE role=hote route=reelle geste=delegue-au-pont");
                return;
            }
            var cible = UI2LobbyScreen.NomDEcran(UI2LobbySession.Disposition);
            if (!UI2Menus.Has(cible)) { OpenScreen(cible); return; }
            UI2SearchBoundary.Franchir(UI2SearchBoundary.Frontiere.Heberger,
                () =>
                {
                    // Hosting is started inside the callback, so a crossing that never runs its
                    // callback creates no lobby.
                    UI2LobbySession.HebergerUnLobby();
                    Debug.Log("[BBBUI2] UI2_REJOINDRE role=hote vers=" + cible);
                    UI2Menus.Open(cible);
                });
        }

        protected override void OnCancel()
        {
            // Un champ ouvert absorbe le recul avant qu'il quitte l'écran :
            // le champ se ferme seul, et c'est le geste retour suivant qui
            // ressort.
            if (saisie != null && saisie.AbsorbeLAnnulation()) return;
            // L'attente réelle s'annule sur le retour ; l'écran reste.
            if (UI2GameBridge.AnnulerLAttenteDuSalon())
            {
                Debug.Log(
                    "[BBBUI2] UI2_REJOINDRE retour=pendant-l-attente"
                    + " consequence=attente-annulee ecran=garde");
                return;
            }
            base.OnCancel();
        }

        /// <summary>Pendant l'attente réelle le retour nomme l'annulation — le libellé
        /// d'origine revient par RendreLeLibelleDuRetour.</summary>
        public void PoserLeLibelleDuRetour(string libelle)
        {
            var label = promptRetour != null ? promptRetour.label : null;
            if (label == null || string.IsNullOrEmpty(libelle)) return;
            // Only the first original label is saved; repeated calls keep it until
            // RendreLeLibelleDuRetour clears it.
            if (libelleDuRetourDOrigine == null) libelleDuRetourDOrigine = label.text;
            if (!string.Equals(label.text, libelle, System.StringComparison.Ordinal))
            {
                label.text = libelle;
            }
        }

        public void RendreLeLibelleDuRetour()
        {
            var label = promptRetour != null ? promptRetour.label : null;
            if (label != null && libelleDuRetourDOrigine != null)
            {
                label.text = libelleDuRetourDOrigine;
            }
            // This is cleared even when no label exists, so the next PoserLeLibelleDuRetour
            // captures a fresh original.
            libelleDuRetourDOrigine = null;
            RafraichirLeBouton();
        }
    }
}
