/*
 * Lets the player change their display name. Init fills the field with the current name, then sets
 * the counter, the preview line and whether the capability allows editing; every later edit
 * refreshes the counter and the preview. Confirming goes through Confirmer, whether from either
 * button pair, the submit key or a refused press on the confirm button. Confirmer rejects a second
 * send while a request is pending, asks UI2Profil to judge the name locally, and only then sends
 * the request with a fresh nonce. The response clears the pending flag, then either closes the
 * screen with a success toast or shows the reason under the field with a shake.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'écran de renommage du pseudo. Le geste passe par
    /// `UI2Profil.DemanderLeRenommage` : nonce unique par geste, toast au
    /// succès, raison dite au refus.
    /// </summary>
    public sealed class UI2RenameScreen : UI2MenuBase
    {
        public const string CatalogName = "UI2RenameScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2RenameScreen";
        public const string GesteTag = "UI2_RENAME_GESTE";
        // Le terme du succès : le préfixe (Format) et le nom suivent la langue.
        public const string TermeRenommageReussi = "ui2_rename_reussi";

        public TextMeshProUGUI titre;

        public TMP_InputField champ;
        public TextMeshProUGUI mention;     // 'Tu seras <nom>#<numéro>. Gratuit.'
        public UI2ButtonStyle boutonConfirmer;
        public UI2ButtonStyle boutonAnnuler;

        // La raison refusée — jamais un toast.
        public TextMeshProUGUI raison;

        public UI2ButtonStyle promptConfirmer;
        public UI2ButtonStyle promptAnnuler;
        public TextMeshProUGUI compteur;

        /// <summary>
        /// Guards CablerUneFois, which both OnSetup and Init call, so listeners are added once and
        /// a single press never runs Confirmer twice.
        /// </summary>
        private bool cable;             // une fois par vie objet
        /// <summary>
        /// Counts only gestures that passed the local judgment and were sent; it feeds the nonce,
        /// so each sent request gets a distinct one.
        /// </summary>
        private int gestes;             // le rang du geste — au nonce, à la trace

        // Vrai ENTRE l'envoi de la requête et sa réponse : plus de deuxième
        // nonce.
        private bool enVol;

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            base.Init();
            CablerUneFois();
            Poser();
        }

        private void CablerUneFois()
        {
            if (cable)
            {
                return;
            }
            cable = true;
            Brancher(boutonConfirmer, Confirmer);
            Brancher(boutonAnnuler, Fermer);
            Brancher(promptConfirmer, Confirmer);
            Brancher(promptAnnuler, Fermer);
            if (boutonConfirmer != null)
            {
                // A press refused by the button style still goes through Confirmer, so the player
                // is shown a reason instead of nothing happening.
                boutonConfirmer.onRefuse += _ => Confirmer();
            }
            if (champ != null)
            {
                champ.onSubmit.AddListener(UI2MenuBase.EnSaisieSeulement(champ, Confirmer));
                // Zero removes the TMP input limit; length is reported by the counter instead,
                // which turns to the danger colour past 64.
                champ.characterLimit = 0;
                champ.onValueChanged.AddListener(_ =>
                {
                    PoserLeCompteur();
                    PoserLaMention();
                });
            }
        }

        private static void Brancher(UI2ButtonStyle style, UnityAction action)
        {
            Button bouton = style != null ? style.GetComponent<Button>() : null;
            if (bouton != null)
            {
                bouton.onClick.AddListener(action);
            }
        }

        private void Update()
        {
            if (!Application.isPlaying || !IsOpen || !IsTopMenu())
            {
                return;
            }
            // Cancel input closes only when this screen is open and on top, so a menu stacked
            // above keeps its own cancel.
            if (UI2MenuBase.ReadCancelDown())
            {
                Fermer();
            }
        }

        public void Fermer()
            => UI2Menus.CloseTop();

        /// <summary>Pose le nom actuel — appelée à l'ouverture.</summary>
        public void Poser()
        {
            if (champ != null)
            {
                champ.text = UI2Profil.Pseudo;
            }
            if (raison != null)
            {
                raison.text = string.Empty;
                raison.gameObject.SetActive(false);
            }
            PoserLeCompteur();
            PoserLaMention();
            AppliquerLaCapacite();
        }

        public void PoserLeCompteur()
        {
            if (compteur == null)
            {
                return;
            }
            // Example: a 70-character entry shows "70 / 64" in the danger colour; an empty or
            // missing field shows "0 / 64".
            int nombre = champ != null && champ.text != null ? champ.text.Length : 0;
            const int plafond = 64;
            compteur.text = nombre.ToString() + " / " + plafond.ToString();
            compteur.color = nombre > plafond ? UI2Clair.DangerTexte : UI2Clair.EncreDouce;
        }

        /// <summary>'You'll be Pseudo#1234 — the number stays the same. It's free.'</summary>
        public void PoserLaMention()
        {
            if (mention == null)
            {
                return;
            }
            string langue = UI2Strings.CurrentLanguageCode();
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            // The tag is used only while the backend is online and a snapshot exists; otherwise it
            // is empty, fails TagValide, and the line falls back to the plain free-change message.
            string tag = snapshot != null && UI2Stubs.BackendEnLigne
                ? (snapshot.Tag ?? string.Empty).Trim()
                : string.Empty;
            string pseudo = champ != null ? (champ.text ?? string.Empty).Trim() : string.Empty;
            if (!UI2Handle.TagValide(tag) || pseudo.Length == 0)
            {
                mention.text = UI2Strings.Resolve("ui2_rename_gratuit", langue, "NAME CHANGES ARE FREE");
                return;
            }
            // Rich text is switched on only here because the preview wraps name#tag in a colour
            // tag; the fallback branch writes plain text.
            mention.richText = true;
            mention.text = UI2Strings.Format(
                "ui2_rename_numero",
                langue,
                "You'll be {0} — the number stays the same. It's free.",
                "<color=#" + ColorUtility.ToHtmlStringRGB(UI2Clair.Encre) + ">" + UI2Handle.Neutraliser(pseudo + "#" + tag) + "</color>");
        }

        private void AppliquerLaCapacite()
        {
            // When display_name_change is unavailable, both the confirm button and the field are
            // disabled while the rest of the screen stays readable.
            bool disponible = UI2Capabilities.IsAvailable("display_name_change");
            if (boutonConfirmer != null)
            {
                boutonConfirmer.SetUsable(disponible);
            }
            if (champ != null)
            {
                champ.interactable = disponible;
            }
        }

        public void Confirmer()
        {
            string nom = champ != null ? champ.text : string.Empty;
            // The pending check comes first, so a second press during the round trip shows the
            // in-progress reason without judging the name again or using up a gesture rank.
            if (enVol)
            {
                AfficherLaRaison("pseudo_geste_en_cours");
                return;
            }
            // Le client tranche AVANT l'aller-retour.
            string hors = UI2Profil.JugerLeRenommage(nom);
            if (!string.IsNullOrEmpty(hors))
            {
                AfficherLaRaison(hors);
                return;
            }
            gestes++;
            // Example: the third sent gesture with a 7-character name gives "rename-3-7".
            string nonce = "rename-" + gestes + "-" + nom.Length;
            enVol = true;
            UI2Profil.DemanderLeRenommage(nom, nonce, verdict =>
            {
                // Cleared before branching so that both success and refusal allow a new gesture.
                enVol = false;
                Debug.Log("[BBBUI2] " + GesteTag + " resultat=" + (verdict.reussi ? "renomme" : "refus") + " raison=" + (string.IsNullOrEmpty(verdict.raison) ? "(aucune)" : verdict.raison) + " nonce=" + nonce, this);
                if (verdict.reussi)
                {
                    // Closes before the toast; the toast fills {0} with the name as typed in the
                    // field, untrimmed.
                    Fermer();
                    string succes = UI2Strings.CurrentLanguageCode();
                    UI2Toasts.Succes(
                        UI2Strings.Resolve("ui2_toast_succes", succes, "Success!"),
                        string.Format(UI2Strings.Resolve(TermeRenommageReussi, succes, "Name changed: {0}"), nom));
                    return;
                }
                AfficherLaRaison(verdict.raison);
            });
        }

        /// <summary>La raison, dite — jamais le jeton, et le panneau
        /// revient à sa place sous le bloc.</summary>
        private void AfficherLaRaison(string code)
        {
            // The code becomes readable text through UI2Capabilities.ReasonText; the raw code only
            // reaches the log.
            string texte = UI2Capabilities.ReasonText(code);
            if (raison != null)
            {
                raison.gameObject.SetActive(true);
                raison.text = texte;
                // The search includes inactive parents; applying the row and rebuilding its
                // parent's layout at once puts the panel under the block in this same frame,
                // before the shake starts.
                UI2RangeeVivante rangee = raison.GetComponentInParent<UI2RangeeVivante>(true);
                if (rangee != null)
                {
                    rangee.Appliquer();
                    if (rangee.transform.parent is RectTransform panneau)
                    {
                        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(panneau);
                    }
                }
                // The shake targets the reason's grandparent when that is a RectTransform, and
                // null otherwise.
                UI2Motion.Secouer(raison.transform.parent != null ? raison.transform.parent.parent as RectTransform : null, this.gameObject);
            }
            Debug.Log("[BBBUI2] " + GesteTag + " resultat=refus raison=" + code + " texte=" + texte, this);
        }
    }
}
