using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le chat du salon : la room retenue (celle de l'escouade d'abord, sinon celle du salon),
    /// son curseur, ses messages relus par poll, ce qui reste à lire et le droit d'écrire.
    /// </summary>
    public static class UI2ChatSalon
    {
        public const string Tag = "UI2_CHAT_SALON";
        public const string CapabiliteDeLaRoom = "chat_lobby";
        // La cadence locale du poll quand le serveur n'en sert pas.
        public const float CadenceParDefaut = 3f;
        // Les messages gardés en mémoire ; le fil n'en rend que les 200 derniers.
        public const int MessagesGardes = 500;
        public const int LongueurMaximumDUneRoom = 128;

        /// <summary>Un message servi d'une room.</summary>
        public struct Message
        {
            public string messageId;
            public string authorId;
            public string authorName;
            public string authorHandle;
            public bool auteurAnonymise;
            public string body;
            public DateTime sentAt;
        }

        /// <summary>Ce que dit le chat d'un salon qui n'a pas (encore) de room.</summary>
        public enum EtatDuChatDeSalon
        {
            Connexion,
            Reessai,
            Absent,
        }

        private static readonly List<Message> messages = new List<Message>();
        private static readonly HashSet<string> idsVus = new HashSet<string>(StringComparer.Ordinal);
        private static string roomDuSalon = string.Empty;
        private static string room = string.Empty;
        private static string provenance = string.Empty;
        private static string curseur = string.Empty;
        private static string curseurAcquitte = string.Empty;
        private static string dernierMatchDuSalon = string.Empty;
        private static string raisonDEcriture = string.Empty;
        private static int generationDuCurseur;
        private static float cadence = CadenceParDefaut;
        private static bool aRepondu;
        private static bool nonLu;
        private static bool pollEnEchec;
        private static bool relectureDemandee;
        private static bool ecritureAutorisee = true;

        /// <summary>La room, ses messages ou son état ont changé.</summary>
        public static event Action Change;

        /// <summary>La room retenue ; vide sans chat.</summary>
        public static string Room => room;
        /// <summary>D'où vient la room : « escouade » ou « salon » ; vide sans room.</summary>
        public static string Provenance => provenance;
        public static string Curseur => curseur;
        /// <summary>Avance à chaque changement de room : un poll parti avant est ignoré.</summary>
        public static int GenerationDuCurseur => generationDuCurseur;
        public static IList<Message> Messages => messages;
        public static float Cadence => cadence;
        /// <summary>Un poll de la room courante a répondu.</summary>
        public static bool ARepondu => aRepondu;
        public static bool NonLu => nonLu;
        public static bool PollEnEchec => pollEnEchec;
        public static bool EcritureAutorisee => ecritureAutorisee;
        public static string RaisonDEcriture => string.IsNullOrEmpty(raisonDEcriture) ? "chat_room_closed" : raisonDEcriture;
        /// <summary>Le dernier salon dont la room a été posée, gardé jusqu'à l'oubli du salon fini.</summary>
        public static string DernierMatchDuSalon => dernierMatchDuSalon;

        /// <summary>Vrai quand le chat a une room valide et que la capacité est ouverte.</summary>
        public static bool IconeVisible => RoomValide(room) && UI2Capabilities.IsAvailable(CapabiliteDeLaRoom);

        /// <summary>Le chat s'interroge seulement avec une room montrable.</summary>
        public static bool DoitInterroger => IconeVisible;

        /// <summary>Le fil ouvert et montré.</summary>
        public static bool PanneauOuvert => UI2ZoneChatLobby.FilVisible;

        /// <summary>Des messages lus par poll, pas encore acquittés, sous un curseur connu.</summary>
        public static bool DemandeUnAcquittement => nonLu && !string.IsNullOrEmpty(curseur)
            && !string.Equals(curseur, curseurAcquitte, StringComparison.Ordinal);

        /// <summary>Une room : non vide, bornée, lettres, chiffres et « - _ : . ».</summary>
        public static bool RoomValide(string candidate)
        {
            if (string.IsNullOrEmpty(candidate) || candidate.Length > LongueurMaximumDUneRoom) return false;
            for (int i = 0; i < candidate.Length; i++)
            {
                char c = candidate[i];
                bool permis = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '-' || c == '_' || c == ':' || c == '.';
                if (!permis) return false;
            }
            return true;
        }

        public static string RouteDesMessages(string salon, string depuis, int limite)
        {
            string route = "/chat/rooms/" + Uri.EscapeDataString(salon ?? string.Empty) + "/messages?limit=" + limite;
            return string.IsNullOrEmpty(depuis) ? route : route + "&cursor=" + Uri.EscapeDataString(depuis);
        }

        public static string RouteDEcriture(string salon)
        {
            return "/chat/rooms/" + Uri.EscapeDataString(salon ?? string.Empty) + "/messages";
        }

        public static string RouteDeLecture(string salon)
        {
            return "/chat/rooms/" + Uri.EscapeDataString(salon ?? string.Empty) + "/read";
        }

        /// <summary>La raison montrée d'un refus servi ; un refus sans code est une panne de joignabilité.</summary>
        public static string RaisonDuRefus(string code)
        {
            return string.IsNullOrEmpty(code) ? "backend_unreachable" : code;
        }

        /// <summary>L'état du chat d'un salon sans room : la présence dit s'il se connecte, réessaie ou n'en a pas.</summary>
        public static EtatDuChatDeSalon EtatSansRoomAuSalon()
        {
            if (UI2PresenceDeContexte.Arrete || UI2PresenceDeContexte.EnEchec) return EtatDuChatDeSalon.Reessai;
            if (UI2PresenceDeContexte.Vivante && string.IsNullOrEmpty(roomDuSalon)) return EtatDuChatDeSalon.Absent;
            return EtatDuChatDeSalon.Connexion;
        }

        /// <summary>La room servie par la présence du salon.</summary>
        public static void PoserLaRoom(string servie)
        {
            roomDuSalon = RoomValide(servie) ? servie : string.Empty;
            if (roomDuSalon.Length > 0) dernierMatchDuSalon = roomDuSalon;
            ArbitrerLaRoom();
        }

        /// <summary>Le salon est quitté : sa room est oubliée.</summary>
        public static void OublierLaRoom()
        {
            roomDuSalon = string.Empty;
            ArbitrerLaRoom();
        }

        public static void OublierLeMatchDuSalon()
        {
            dernierMatchDuSalon = string.Empty;
        }

        /// <summary>Retient la room de l'escouade, sinon celle du salon ; un changement repart d'un fil vide.</summary>
        public static void ArbitrerLaRoom()
        {
            UI2Escouade.Groupe groupe = UI2Escouade.Party;
            string escouade = groupe != null && RoomValide(groupe.chat_room) ? groupe.chat_room : string.Empty;
            string retenue = escouade.Length > 0 ? escouade : roomDuSalon;
            string origine = escouade.Length > 0 ? "escouade" : roomDuSalon.Length > 0 ? "salon" : string.Empty;
            provenance = origine;
            if (string.Equals(retenue, room, StringComparison.Ordinal)) return;
            Debug.Log("[BBBUI2] " + Tag + " room=" + (retenue.Length == 0 ? "(aucune)" : retenue)
                + " provenance=" + (origine.Length == 0 ? "-" : origine));
            room = retenue;
            Repartir();
            Prevenir();
        }

        /// <summary>Demande une relecture au prochain battement ; sans room, la présence réessaie.</summary>
        public static void Rafraichir()
        {
            relectureDemandee = true;
            if (!RoomValide(room)) UI2PresenceDeContexte.ForcerUnEssai();
            Prevenir();
        }

        /// <summary>Consomme la relecture demandée ; vrai si elle l'était.</summary>
        public static bool ConsommerLaRelecture()
        {
            bool demandee = relectureDemandee;
            relectureDemandee = false;
            return demandee;
        }

        /// <summary>
        /// La page lue d'un poll. Une page d'une génération passée ou d'une autre room est ignorée.
        /// </summary>
        public static void NoterLePoll(List<Message> lus, string curseurSuivant, bool partiel, float delaiSecondes,
            bool ecritureOuverte, string roomLue, int generation)
        {
            if (generation != generationDuCurseur) return;
            if (!string.IsNullOrEmpty(roomLue) && !string.Equals(roomLue, room, StringComparison.Ordinal)) return;
            bool nouveaux = false;
            if (lus != null)
            {
                for (int i = 0; i < lus.Count; i++)
                {
                    string id = lus[i].messageId ?? string.Empty;
                    if (id.Length > 0 && !idsVus.Add(id)) continue;
                    messages.Add(lus[i]);
                    nouveaux = true;
                }
            }
            if (messages.Count > MessagesGardes) messages.RemoveRange(0, messages.Count - MessagesGardes);
            if (!string.IsNullOrEmpty(curseurSuivant)) curseur = curseurSuivant;
            cadence = delaiSecondes > 0f ? delaiSecondes : CadenceParDefaut;
            ecritureAutorisee = ecritureOuverte;
            raisonDEcriture = ecritureOuverte ? string.Empty : "chat_room_ended";
            // Une page partielle laisse la suite à relire au plus vite.
            if (partiel) relectureDemandee = true;
            if (nouveaux) nonLu = true;
            aRepondu = true;
            pollEnEchec = false;
            Prevenir();
        }

        /// <summary>Un poll a échoué ; un curseur refusé repart d'un fil vide.</summary>
        public static void NoterUnEchecDePoll(string raison)
        {
            pollEnEchec = true;
            if (string.Equals(raison, "chat_cursor_invalid", StringComparison.Ordinal)) Repartir();
            Prevenir();
        }

        /// <summary>Un envoi accepté : le fil se relit pour le montrer.</summary>
        public static void NoterLEnvoi(string acceptation, string intention, string texte)
        {
            relectureDemandee = true;
            Debug.Log("[BBBUI2] " + Tag + " envoi=" + (string.IsNullOrEmpty(acceptation) ? "-" : acceptation)
                + " intention=" + (string.IsNullOrEmpty(intention) ? "-" : intention)
                + " longueur=" + (texte ?? string.Empty).Length);
            Prevenir();
        }

        public static void NoterLAcquittement(bool acquitte)
        {
            if (!acquitte) return;
            curseurAcquitte = curseur;
            nonLu = false;
            Prevenir();
        }

        private static void Repartir()
        {
            messages.Clear();
            idsVus.Clear();
            curseur = string.Empty;
            curseurAcquitte = string.Empty;
            generationDuCurseur++;
            cadence = CadenceParDefaut;
            aRepondu = false;
            nonLu = false;
            pollEnEchec = false;
            ecritureAutorisee = true;
            raisonDEcriture = string.Empty;
        }

        private static void Prevenir()
        {
            Action change = Change;
            if (change == null) return;
            try { change(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
