using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace SOLVEDEX.UI2
{
    /// <summary>Une ligne de la liste des amis : avatar, pseudo, pastille de connexion.</summary>
    public sealed class UI2AmiLigne : MonoBehaviour
    {
        public Image avatar;
        public Image camee;
        public Image pastille;
        public TextMeshProUGUI pseudo;
        public TextMeshProUGUI activite;
        public TextMeshProUGUI heureConversation;
        public UI2ButtonStyle boutonInviter;
        public UI2ButtonStyle boutonRejoindre;
        public UI2ButtonStyle boutonMessage;
        public UI2ButtonStyle boutonRetirer;
        public UI2ButtonStyle boutonAccepter;
        public UI2ButtonStyle boutonRefuser;
        public UI2ButtonStyle boutonLigne;
        /// <summary>Le bouton ⋯ qui ouvre le menu contextuel de la ligne.</summary>
        public UI2ButtonStyle boutonMenu;
        /// <summary>Appui long sur la ligne.</summary>
        public UI2AppuiLong appuiLong;
        /// <summary>Identifiant du compte visé par les gestes de la ligne, posé par
        /// <see cref="RetenirLAmi"/>.</summary>
        [System.NonSerialized]
        public string cibleDuGeste;
        /// <summary>Vrai une fois les gestes de la ligne câblés.</summary>
        [System.NonSerialized]
        public bool cablee;
        /// <summary>L'ami retenu par la ligne.</summary>
        [System.NonSerialized]
        private UI2Social.Ami amiAffiche;
        [System.NonSerialized]
        private bool amiRetenu;
        /* La marque de focus discrète (voile + filets) de la ligne. */
        public Image voileFocus;
        public Image filetFocusHaut;
        public Image filetFocusBas;

        /// <summary>Vrai pour la présentation claire de la ligne.</summary>
        public bool clair;
        public const string CapabiliteInvitation = "social_invitations";
        public const float LargeurDuTexteEnAmi = 260f;
        public const float LargeurDuTexteEnDemande = 190f;
        public const float LargeurDeLAireDActions = 238f;
        public const float LargeurDuTexteEnConversation = 498f;

        /// <summary>Largeur minimale du nom d'une ligne : en dessous, les gestes se réduisent
        /// d'abord en icônes avant que la colonne du nom ne se réduise.</summary>
        public const float NomMinimalDeLigne = 176f;

        /// <summary>Ouvre le menu contextuel via le bouton ⋯ ; faux si ce bouton est absent,
        /// caché ou inactif.</summary>
        public bool OuvrirLeMenu()
        {
            if (boutonMenu == null || !boutonMenu.gameObject.activeInHierarchy)
            {
                return false;
            }
            Button bouton = boutonMenu.GetComponent<Button>();
            // The button must be interactable as well as visible. A greyed-out ⋯ must not open the
            // menu by invoking onClick directly.
            if (bouton == null || !bouton.IsInteractable())
            {
                return false;
            }
            bouton.onClick.Invoke();
            return true;
        }

        /// <summary>Vrai si cette ligne a retenu un ami.</summary>
        public bool ARetenuSonAmi => amiRetenu;

        /// <summary>Ami exact attaché à la ligne quand <see cref="ARetenuSonAmi"/> est vrai.</summary>
        public UI2Social.Ami AmiAffiche => amiAffiche;

        public void RetenirLAmi(UI2Social.Ami ami)
        {
            amiAffiche = ami;
            amiRetenu = true;
            cibleDuGeste = ami.accountId;
        }

        public void OublierLAmi()
        {
            // cibleDuGeste is left as it was. Only the retained friend is cleared.
            amiAffiche = default;
            amiRetenu = false;
        }

        public void Montrer(UI2Social.Ami ami, string langue)
        {
            // The friend and request views undo any shrunk gestures, the hidden time, and the
            // conversation changes to the light layout before drawing. The conversation view does
            // not call this.
            RestaurerLaLigneClaire();
            PeindreLaMarqueDeFocus();
            if (pseudo != null) pseudo.text = UI2Handle.Riche(ami.handle, ami.displayName, UI2Clair.EncreDouce, ami.anonymise);
            if (activite != null)
            {
                string texte = TexteDActivite(ami, langue);
                // The activity is shown only when the text is not empty and the friend is online.
                // The text is still assigned even when hidden.
                activite.gameObject.SetActive(!string.IsNullOrEmpty(texte) && ami.enLigne);
                activite.text = texte;
                CentrerLeNomSansChip(activite.gameObject.activeSelf);
            }
            if (pastille != null) pastille.gameObject.SetActive(ami.enLigne);
            // An empty verdict from JugerLaJonction means the friend can be joined. Any text means
            // a reason why not.
            bool invitable = string.IsNullOrEmpty(UI2Social.JugerLaJonction(ami));
            if (boutonRejoindre != null) boutonRejoindre.gameObject.SetActive(invitable);
            // L'invitation n'apparaît que pour un ami en ligne qu'on ne peut pas rejoindre,
            // et seulement si le service d'invitations est disponible.
            if (boutonInviter != null) boutonInviter.gameObject.SetActive(!invitable && ami.enLigne && InvitationPossible);
            Montrer(boutonMessage, false);
            Montrer(boutonRetirer, false);
            Montrer(boutonAccepter, false);
            Montrer(boutonRefuser, false);
            Montrer(boutonMenu, true);
            PoserLaLargeurDuTexte(LargeurDuTexteEnAmi);
            PoserLAvatar(avatar, camee, UI2LoadoutsDAutrui.Creature(ami.accountId, ami.displayName, ami.characterId));
            UI2IconeDeLigne.PoserDuCompte(avatar, camee, ami.accountId);
            RangerLesActions();
        }

        /// <summary>
        /// Une conversation à reprendre sous la forme d'une ligne de la liste : son pseudo, sa
        /// phrase d'avant-goût, un point aux messages non lus et l'heure du dernier
        /// message.
        /// </summary>
        public void MontrerUneConversation(string handle, string displayName, string apercu, bool nonLu,
            DateTime dernierMessage, bool anonymise)
        {
            PeindreLaMarqueDeFocus();
            if (pseudo != null) pseudo.text = UI2Handle.Riche(handle, displayName, UI2Clair.EncreDouce, anonymise);
            if (activite != null)
            {
                activite.gameObject.SetActive(!string.IsNullOrEmpty(apercu));
                activite.text = UI2Handle.Neutraliser(apercu);
            }
            if (pastille != null)
            {
                pastille.gameObject.SetActive(nonLu);
                // In the light style the unread dot uses the danger colour. Otherwise it uses the
                // palette's bright gold.
                if (nonLu) pastille.color = clair ? UI2Clair.Danger : UI2Palette.Current.goldBright;
            }
            Montrer(boutonRejoindre, false);
            Montrer(boutonInviter, false);
            Montrer(boutonMessage, false);
            Montrer(boutonRetirer, false);
            Montrer(boutonAccepter, false);
            Montrer(boutonRefuser, false);
            // Le menu est un menu d'ami : une conversation n'en a pas.
            Montrer(boutonMenu, false);
            // A default DateTime means there is no last message. In that case the time is hidden
            // and its space goes to the preview.
            bool aUnMessage = dernierMessage != default;
            if (heureConversation != null)
            {
                heureConversation.gameObject.SetActive(aUnMessage);
                // The time is converted to local time and formatted with the invariant culture, so
                // it is always two-digit 24-hour time such as 09:05.
                heureConversation.text = aUnMessage ? dernierMessage.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            }
            // Another 104 units is left for the time when it is shown: 498 − 104 = 394.
            PoserLaLargeurDuTexte(aUnMessage ? LargeurDuTexteEnConversation - 104 : LargeurDuTexteEnConversation);
            if (clair && activite != null)
            {
                // La carte est masquée et l'aperçu passe sur une pilule blanche, pour qu'il se lise
                // comme un message plutôt que comme un second pseudo.
                Transform carte = transform.Find("Carte");
                if (carte != null) carte.gameObject.SetActive(false);
                if (pseudo != null)
                {
                    Vector2 p = pseudo.rectTransform.anchoredPosition;
                    pseudo.rectTransform.anchoredPosition = new Vector2(p.x, 32f);
                }
                LayoutElement le = GetComponent<LayoutElement>();
                // A conversation row is fixed at 128 high so the preview pill fits under the name,
                // which is raised to 32.
                if (le != null) { le.minHeight = 128f; le.preferredHeight = 128f; }
                UI2Surface siege = activite.transform.parent.GetComponent<UI2Surface>();
                if (siege != null)
                {
                    siege.PoserLePreset(UI2Surface.Preset.PiluleTeinte, true);
                    siege.GetComponent<Image>().color = UI2Clair.Blanc;
                    ((RectTransform)siege.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 48f);
                }
            }
            PoserLAvatar(avatar, camee, string.Empty);
            UI2IconeDeLigne.Retirer(avatar);
            RangerLesActions();
        }

        /// <summary>
        /// Une demande reçue (ou qu'on a envoyée) dans la liste : le pseudo, la phrase d'envoi et
        /// ses gestes de réponse.
        /// </summary>
        public void MontrerUneDemande(string handle, string displayName, bool sortante, string phrase,
            bool anonymise)
        {
            RestaurerLaLigneClaire();
            PeindreLaMarqueDeFocus();
            if (pseudo != null) pseudo.text = UI2Handle.Riche(handle, displayName, UI2Clair.EncreDouce, anonymise);
            if (activite != null)
            {
                activite.gameObject.SetActive(!string.IsNullOrEmpty(phrase));
                activite.text = phrase ?? string.Empty;
            }
            if (pastille != null) pastille.gameObject.SetActive(false);
            Montrer(boutonRejoindre, false);
            Montrer(boutonInviter, false);
            Montrer(boutonMessage, false);
            Montrer(boutonRetirer, false);
            // Une demande envoyée n'offre que le refus ; une demande reçue s'accepte ou se refuse.
            Montrer(boutonAccepter, !sortante);
            Montrer(boutonRefuser, true);
            Montrer(boutonMenu, false);
            PoserLaLargeurDuTexte(LargeurDuTexteEnDemande);
            PoserLAvatar(avatar, camee, string.Empty);
            UI2IconeDeLigne.Retirer(avatar);
            RangerLesActions();
        }

        public static bool InvitationPossible => UI2Capabilities.IsAvailable(CapabiliteInvitation);
        private void PoserLaLargeurDuTexte(float largeur)
        {
            if (activite == null) return;
            RectTransform rt = activite.rectTransform;
            rt.sizeDelta = new Vector2(largeur, rt.sizeDelta.y);
        }

        /// <summary>
        /// Range les gestes de droite à gauche et réserve le reste à la colonne de texte, pour
        /// que le nom et l'aperçu ne débordent jamais par-dessus les gestes.
        /// </summary>
        public void RangerLesActions()
        {
            // A row that has not been laid out yet has no width, so every edge measured below
            // would be meaningless. Leave the layout alone until Unity has given the row a real
            // rect.
            if (!(transform is RectTransform ligne) || ligne.rect.width <= 0f) return;
            float bord = RangerDeDroiteAGauche(ligne);
            // Gestures are shrunk to icons only when the name would get less than
            // NomMinimalDeLigne. Shrinking changes their widths to 48, so the row is laid out a
            // second time to get the new free edge. If nothing could be shrunk, the first edge is
            // kept and the name simply narrows.
            if (PlaceDuNom(ligne, bord) < NomMinimalDeLigne && ReduireLesGestesEnIcones())
            {
                bord = RangerDeDroiteAGauche(ligne);
            }
            PoserLaColonneDeTexte(ligne, bord);
        }

        /// <summary>Les formes des gestes avant leur réduction en icônes, pour qu'une ligne
        /// réutilisée les repose pleins.</summary>
        [System.NonSerialized]
        private readonly System.Collections.Generic.List<FormeDuGeste> formesAvantReduction = new System.Collections.Generic.List<FormeDuGeste>();
        public void RestaurerLesGestesReduits()
        {
            for (int i = 0; i < formesAvantReduction.Count; i++)
            {
                FormeDuGeste g = formesAvantReduction[i];
                if (g.geste == null) continue;
                if (g.geste.label != null) g.geste.label.gameObject.SetActive(true);
                RectTransform contenu = g.geste.transform.Find("Contenu") as RectTransform;
                if (contenu != null) { contenu.offsetMin = g.offsetMin; contenu.offsetMax = g.offsetMax; }
                if (g.geste.transform is RectTransform tr) tr.sizeDelta = g.taille;
                LayoutElement le = g.geste.GetComponent<LayoutElement>();
                if (le != null && g.mesuree) { le.preferredWidth = g.preferee; le.minWidth = g.minimale; }
            }
            // The saved shapes are dropped once they are put back, so a later shrink records fresh
            // ones.
            formesAvantReduction.Clear();
        }

        /// <summary>Réduit chaque geste texte+icône visible en bouton d'icône ; vrai si au moins
        /// un geste a été réduit.</summary>
        private bool ReduireLesGestesEnIcones()
        {
            bool reduit = false;
            // Only these gestures can be shrunk. The ⋯ menu and Retirer always keep their shape.
            UI2ButtonStyle[] gestes = { boutonMessage, boutonInviter, boutonRejoindre, boutonAccepter, boutonRefuser };
            foreach (UI2ButtonStyle geste in gestes)
            {
                // A gesture is shrunk only if it is visible, its label is showing, and it has a
                // visible pictogram. Otherwise it would end up as an empty 48-wide button.
                if (geste == null || !geste.gameObject.activeSelf || geste.label == null || !geste.label.gameObject.activeSelf) continue;
                UI2BoutonClair clair = geste.GetComponent<UI2BoutonClair>();
                if (clair == null || clair.pictogramme == null || !clair.pictogramme.gameObject.activeSelf) continue;
                // The full shape is saved before anything is changed, so RestaurerLesGestesReduits
                // can put it back when the row is reused.
                formesAvantReduction.Add(new FormeDuGeste
                {
                    geste = geste,
                    offsetMin = geste.transform.Find("Contenu") is RectTransform c ? c.offsetMin : Vector2.zero,
                    offsetMax = geste.transform.Find("Contenu") is RectTransform c2 ? c2.offsetMax : Vector2.zero,
                    taille = geste.transform is RectTransform tr ? tr.sizeDelta : new Vector2(48f, 48f),
                    preferee = geste.GetComponent<LayoutElement>() != null ? geste.GetComponent<LayoutElement>().preferredWidth : 0f,
                    minimale = geste.GetComponent<LayoutElement>() != null ? geste.GetComponent<LayoutElement>().minWidth : 0f,
                    mesuree = geste.GetComponent<LayoutElement>() != null
                });
                geste.label.gameObject.SetActive(false);
                if (geste.transform.Find("Contenu") is RectTransform contenu)
                {
                    // Only the horizontal padding is set to 4 on each side so the icon centres
                    // itself. The vertical offsets are kept.
                    contenu.offsetMin = new Vector2(4f, contenu.offsetMin.y);
                    contenu.offsetMax = new Vector2(-4f, contenu.offsetMax.y);
                }
                // The button becomes 48 wide and keeps its height.
                if (geste.transform is RectTransform tr2) tr2.sizeDelta = new Vector2(48f, tr2.sizeDelta.y);
                LayoutElement le = geste.GetComponent<LayoutElement>();
                if (le != null) { le.preferredWidth = 48f; le.minWidth = 48f; }
                reduit = true;
            }
            return reduit;
        }

        /// <summary>Pose les gestes visibles en commençant à l'extrême droite de la ligne
        /// et retourne le bord libre qui reste à gauche du dernier geste posé.</summary>
        private float RangerDeDroiteAGauche(RectTransform ligne)
        {
            // This is the order from right to left, so the ⋯ menu always sits at the far right and
            // Accepter sits furthest left. Hidden gestures are skipped, so the visible ones close
            // up with no gaps.
            UI2ButtonStyle[] gestes = { boutonMenu, boutonRetirer, boutonRefuser, boutonMessage, boutonInviter, boutonRejoindre, boutonAccepter };
            // This is a 16-unit margin from the row's right edge. For example, with xMax = 300 the
            // first gesture's right edge goes to 284. If it is 48 wide, the next one ends at 284 −
            // 48 − 8 = 228.
            float bord = ligne.rect.xMax - 16f;
            Vector3[] coins = new Vector3[4];
            for (int i = 0; i < gestes.Length; i++)
            {
                UI2ButtonStyle geste = gestes[i];
                if (geste == null || !geste.gameObject.activeSelf) continue;
                // The move below is done through anchoredPosition in the row's space. That is only
                // correct for direct children of the row, so gestures nested elsewhere are neither
                // moved nor counted.
                if (!(geste.transform is RectTransform rt) || rt.parent != ligne) continue;
                UI2ActionLayout actionLayout = geste.GetComponent<UI2ActionLayout>();
                // The gesture is adjusted first so that its rect width is final before it is
                // measured and placed.
                if (actionLayout != null) actionLayout.Ajuster();
                rt.GetWorldCorners(coins);
                // Corner 2 is the top-right corner. Converting it into row space gives the
                // gesture's current right edge, whatever its pivot or anchors are.
                float droiteActuelle = ligne.InverseTransformPoint(coins[2]).x;
                float delta = bord - droiteActuelle;
                // The move only happens when it is larger than 0.01, so repeated layouts do not
                // push sub-pixel changes.
                if (Mathf.Abs(delta) > 0.01f) rt.anchoredPosition += new Vector2(delta, 0f);
                // The edge steps past the width of this gesture plus an 8-unit gap before the next
                // gesture.
                bord -= rt.rect.width + 8f;
            }
            return bord;
        }

        /// <summary>Largeur restante entre le bord gauche du nom et le bord libre laissé par les
        /// gestes, ou <see cref="float.MaxValue"/> sans nom.</summary>
        private float PlaceDuNom(RectTransform ligne, float bord)
        {
            if (pseudo == null) return float.MaxValue;
            Vector3[] coins = new Vector3[4];
            pseudo.rectTransform.GetWorldCorners(coins);
            // Corner 0 is the bottom-left corner of the name, which gives the left edge where the
            // text column starts.
            float droiteAvant = ligne.InverseTransformPoint(coins[0]).x;
            // This keeps the same 8-unit gap between the name and the nearest gesture. For
            // example, with an edge of 228 and a name starting at 40, the name gets 228 − 8 − 40 =
            // 180.
            return bord - 8f - droiteAvant;
        }

        /// <summary>Ajuste le nom et l'aperçu à la place restante dans la ligne.</summary>
        private void PoserLaColonneDeTexte(RectTransform ligne, float bord)
        {
            float place = PlaceDuNom(ligne, bord);
            // MaxValue means there is no name to measure. Zero or less means there is no room at
            // all. In both cases the text widths are left unchanged instead of being set to
            // nonsense.
            if (place <= 0f || place == float.MaxValue) return;
            if (pseudo != null)
            {
                RectTransform rt = pseudo.rectTransform;
                rt.sizeDelta = new Vector2(place, rt.sizeDelta.y);
            }
            // The activity line is only narrowed, never widened. Its width for each mode (ami,
            // demande, conversation) has already been set before this call.
            if (activite != null && activite.rectTransform.sizeDelta.x > place) PoserLaLargeurDuTexte(place);
            BornerLeChipDActivite(place);
        }

        /// <summary>
        /// Borne la largeur préférée du chip d'activité pour que son groupe horizontal
        /// tienne dans la place donnée.
        /// </summary>
        private void BornerLeChipDActivite(float place)
        {
            if (activite == null || !activite.gameObject.activeSelf || place <= 0f) return;
            // If the chip sits directly on the row, there is no horizontal group to fit, so there
            // is nothing to cap.
            if (activite.transform.parent is not RectTransform parent || parent == transform) return;
            if (!parent.TryGetComponent(out HorizontalLayoutGroup groupe)) return;
            if (!activite.TryGetComponent(out LayoutElement le))
            {
                le = activite.gameObject.AddComponent<LayoutElement>();
            }
            // The previous cap is cleared first so the group's preferred width is measured without
            // it. Otherwise a cap from an earlier, narrower layout would stay forever.
            le.preferredWidth = -1;
            groupe.CalculateLayoutInputHorizontal();
            // For example, if the group prefers 300 and the place is 250, the overflow is 50. A
            // chip that prefers 200 is then capped at 150. It never goes below 0.
            float depassement = LayoutUtility.GetPreferredWidth(parent) - place;
            if (depassement <= 0f) return;
            le.preferredWidth = Mathf.Max(0f, activite.preferredWidth - depassement);
        }

        private void CentrerLeNomSansChip(bool chipVisible)
        {
            if (!clair || pseudo == null) return;
            Vector2 p = pseudo.rectTransform.anchoredPosition;
            // In the light style the name is raised to 16 above a chip, or centred at 0 when there
            // is no chip.
            pseudo.rectTransform.anchoredPosition = new Vector2(p.x, chipVisible ? 16f : 0f);
        }

        /// <summary>Le suivi d'invitation prend la place de l'activité sur la ligne. Un texte vide
        /// laisse l'activité intacte.</summary>
        public void PoserLeSuiviDInvitation(string texte)
        {
            if (activite == null || string.IsNullOrEmpty(texte)) return;
            activite.text = texte;
            activite.gameObject.SetActive(true);
            // In the light style the chip's parent may have been hidden, so it is shown too;
            // otherwise the follow-up text would stay invisible.
            if (clair && activite.transform.parent != null) activite.transform.parent.gameObject.SetActive(true);
            CentrerLeNomSansChip(true);
        }

        /// <summary>Teinte le fond de l'activité selon le statut de l'invitation : acceptée, en
        /// cours ou autre.</summary>
        public void PeindreLeStatutDInvitation(string statut)
        {
            if (activite == null || string.IsNullOrEmpty(statut)) return;
            Image siege = activite.transform.parent != null ? activite.transform.parent.GetComponent<Image>() : null;
            // "accepted" is shown pale green. "pending", "sending" and "sent" are shown pale blue.
            // Any other status uses the default tint.
            if (siege != null) siege.color = statut == "accepted"
                ? UI2Clair.SuccesPale
                : statut == "pending" || statut == "sending"
                    || statut == "sent"
                    ? UI2Clair.BleuPale
                    : UI2Clair.Teinte;
        }

        private static void Montrer(UI2ButtonStyle entree, bool visible)
        {
            // SetActive is only called when the state actually changes, so no extra enable or
            // disable events fire on reused rows.
            if (entree != null && entree.gameObject.activeSelf != visible) entree.gameObject.SetActive(visible);
        }

        /// <summary>Peint le voile et les filets de la marque de focus.</summary>
        private void PeindreLaMarqueDeFocus()
        {
            if (voileFocus != null) voileFocus.color = UI2HistoriqueManette.TeinteDuVoileDeFocus;
            if (filetFocusHaut != null) filetFocusHaut.color = UI2HistoriqueManette.TeinteDesFiletsDeFocus;
            if (filetFocusBas != null) filetFocusBas.color = UI2HistoriqueManette.TeinteDesFiletsDeFocus;
        }

        /// <summary>
        /// Pose le portrait carré du profil ; sans portrait, la silhouette est montrée à sa place.
        /// </summary>
        public static void PoserLAvatar(Image portrait, Image silhouette, string identifiantDuCast)
        {
            // Repeint l'avatar quand le portrait suivi change.
            UI2PortraitSuivi.Observer(portrait, identifiantDuCast, () => PoserLAvatar(portrait, silhouette, identifiantDuCast));
            // An empty id means there is no portrait. Conversation and request rows pass one on
            // purpose, so they always show the silhouette.
            Sprite carre = string.IsNullOrEmpty(identifiantDuCast)
                ? null
                : UI2LeaderboardRow.CarreDeProfil(identifiantDuCast);
            if (portrait != null)
            {
                portrait.sprite = carre;
                // The image is turned off when there is no sprite, so it does not draw as a white
                // square over the silhouette.
                portrait.enabled = carre != null;
                if (carre != null) UI2MasqueDeForme.Assurer(portrait);
            }
            if (silhouette != null) silhouette.gameObject.SetActive(carre == null);
        }

        /// <summary>La phrase d'activité d'un ami : présence servie, hors ligne, en partie ou
        /// dans les menus ; vide si la présence est inconnue.</summary>
        public static string TexteDActivite(UI2Social.Ami ami, string langue)
        {
            // A presence sent by the server takes priority. An unknown presence gives empty text,
            // which hides the activity line in Montrer.
            if (ami.presenceServie) return UI2Presence.PhraseDeLaPresence(ami.presence, langue);
            if (!ami.presenceConnue) return string.Empty;
            if (!ami.enLigne) return UI2Strings.Resolve("ui2_social_statut_hors_ligne", langue, "Offline");
            if (ami.activite.genre == UI2Social.GenreDActivite.EnPartie)
            {
                return string.Format(
                    UI2Strings.Resolve("ui2_social_en_partie", langue, "In Match — {0}"),
                    ami.activite.mapName ?? string.Empty);
            }
            return UI2Strings.Resolve("ui2_social_dans_les_menus", langue, "In Menus");
        }

        private struct FormeDuGeste
        {
            public UI2ButtonStyle geste;
            public Vector2 offsetMin;
            public Vector2 offsetMax;
            public Vector2 taille;
            public float preferee;
            public float minimale;
            public bool mesuree;
        }

        private void RestaurerLaLigneClaire()
        {
            // Shrunk gestures are restored before anything else, so the new layout starts from
            // full-size buttons.
            RestaurerLesGestesReduits();
            if (heureConversation != null) heureConversation.gameObject.SetActive(false);
            if (!clair) return;
            Transform carte = transform.Find("Carte");
            if (carte != null) carte.gameObject.SetActive(true);
            LayoutElement le = GetComponent<LayoutElement>();
            // This resets the height to the friend-row height, because the conversation view sets
            // it to 128.
            if (le != null) { le.minHeight = UI2Clair.LigneAmi.y; le.preferredHeight = UI2Clair.LigneAmi.y; }
            if (pseudo != null)
            {
                Vector2 p = pseudo.rectTransform.anchoredPosition;
                // The name starts at 16 here. CentrerLeNomSansChip then sets it to 0 when there is
                // no activity chip.
                pseudo.rectTransform.anchoredPosition = new Vector2(p.x, 16f);
            }
            if (activite != null)
            {
                UI2Surface siege = activite.transform.parent.GetComponent<UI2Surface>();
                if (siege != null)
                {
                    siege.PoserLePreset(UI2Surface.Preset.ChipPeint, true);
                    ((RectTransform)siege.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                        28f);
                }
            }
        }
    }
}
