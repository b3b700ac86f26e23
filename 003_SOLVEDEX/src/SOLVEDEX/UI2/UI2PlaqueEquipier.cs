/*
 * Fills one teammate plate with the name, a bot badge and the avatar, showing a localized
 * disconnected label and no creature when the member is absent.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed class UI2PlaqueEquipier : MonoBehaviour
    {
        public Image disque;
        public Image portrait;
        public Image silhouette;
        public Image anneau;
        public TextMeshProUGUI nom;
        public RectTransform badgeBot;
        public TextMeshProUGUI etiquetteBot;

        public void Montrer(UI2Stubs.MembreDEquipe membre, string langue)
        {
            // A member with no pseudo counts as absent, and the bot badge shows only for a present
            // bot.
            bool absent = membre.absent || string.IsNullOrEmpty(membre.pseudo);
            if (nom != null)
                UI2Handle.PoserLeTexteDAutrui(nom,
                    absent ? UI2Strings.Resolve("ui2_match_deconnecte", langue, "DISCONNECTED") : membre.pseudo);
            if (badgeBot != null) badgeBot.gameObject.SetActive(!absent && membre.bot);
            if (etiquetteBot != null) etiquetteBot.text = UI2Strings.Resolve("ui2_match_bot", langue, "BOT");
            UI2AmiLigne.PoserLAvatar(portrait, silhouette, absent ? string.Empty : membre.creature);
        }
    }
}
