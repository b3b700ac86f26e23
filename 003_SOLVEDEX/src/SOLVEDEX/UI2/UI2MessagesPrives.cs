using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La messagerie privée : la liste des conversations, la conversation ouverte et son fil,
    /// le droit d'écrire servi par le compte, et la fermeture du mécanisme par son interrupteur.
    /// </summary>
    public static class UI2MessagesPrives
    {
        public const string Tag = "UI2_DM";
        public const string Capacite = "dm";
        // La cadence du fil quand le serveur n'en sert pas.
        public const double CadenceParDefaut = 3d;
        public const int MessagesGardes = 500;

        /// <summary>Une conversation de la liste servie.</summary>
        public sealed class Conversation
        {
            public string room = string.Empty;
            public string solvedexId = string.Empty;
            public string displayName = string.Empty;
            public string handle = string.Empty;
            public bool anonymise;
            public string apercu = string.Empty;
            public bool nonLu;
            public DateTime dernierMessage;

            /// <summary>Le nom et le pseudo sur une ligne, encre douce pour le pseudo.</summary>
            public string TexteRiche()
            {
                return UI2Handle.Riche(handle, displayName, UI2Clair.EncreDouce, anonymise);
            }
        }

        /// <summary>Le droit d'écrire en privé servi par le compte, et sa raison quand il est refusé.</summary>
        public struct Droit
        {
            public bool permis;
            public string raison;
        }

        private static readonly List<Conversation> liste = new List<Conversation>();
        private static readonly List<UI2ChatSalon.Message> fil = new List<UI2ChatSalon.Message>();
        private static readonly HashSet<string> idsDuFil = new HashSet<string>(StringComparer.Ordinal);
        private static string conversationOuverte = string.Empty;
        private static string pairOuvert = string.Empty;
        private static string curseur = string.Empty;
        private static string suiteDeLaListe = string.Empty;
        private static bool listeChargee;
        private static bool filARepondu;
        private static bool historiqueBorne;
        private static bool ecritureDuFil = true;
        private static bool mecanismeFerme;
        private static bool relectureDeLaListe;
        private static bool pollDuFil;
        private static double cadence = CadenceParDefaut;
        private static Droit droit = new Droit { permis = true, raison = string.Empty };

        /// <summary>La liste, le fil ouvert ou le droit ont changé.</summary>
        public static event Action Change;

        public static IList<Conversation> Liste => liste;
        public static bool ListeChargee => listeChargee;
        public static string SuiteDeLaListe => suiteDeLaListe;
        public static IList<UI2ChatSalon.Message> Fil => fil;
        public static string ConversationOuverte => conversationOuverte;
        public static string PairOuvert => pairOuvert;
        public static string Curseur => curseur;
        public static double Cadence => cadence;
        public static bool FilARepondu => filARepondu;
        /// <summary>Le fil servi ne remonte pas tout l'historique : des messages plus anciens existent.</summary>
        public static bool HistoriqueBorne => historiqueBorne;

        /// <summary>Le mécanisme est ouvert : capacité servie et interrupteur non fermé.</summary>
        public static bool Ouvert => !mecanismeFerme && UI2Capabilities.IsAvailable(Capacite);

        public static bool DoitLireLaListe => Ouvert;
        public static bool DoitInterrogerLeFil => Ouvert && RoomValide(conversationOuverte);

        /// <summary>Le nombre de conversations non lues.</summary>
        public static int FilsNonLus
        {
            get
            {
                int n = 0;
                for (int i = 0; i < liste.Count; i++) if (liste[i].nonLu) n++;
                return n;
            }
        }

        public static bool PeutEcrire => string.IsNullOrEmpty(RaisonDuGeste);

        /// <summary>Pourquoi l'écriture est close ; vide quand elle est permise.</summary>
        public static string RaisonDuGeste
        {
            get
            {
                if (!Ouvert) return UI2Capabilities.ResolveReasonCode(Capacite);
                if (!droit.permis) return string.IsNullOrEmpty(droit.raison) ? "chat_muted" : droit.raison;
                if (!RoomValide(conversationOuverte)) return "chat_room_not_found";
                if (!ecritureDuFil) return "chat_room_closed";
                return string.Empty;
            }
        }

        public static bool RoomValide(string room) => UI2ChatSalon.RoomValide(room);

        public static string RouteDeLaListe(string depuis, int limite)
        {
            string route = "/chat/conversations?limit=" + limite;
            return string.IsNullOrEmpty(depuis) ? route : route + "&cursor=" + Uri.EscapeDataString(depuis);
        }

        public static string RaisonDuRefus(string code)
        {
            return string.IsNullOrEmpty(code) ? "backend_unreachable" : code;
        }

        /// <summary>Ouvre la conversation d'une room ; une autre conversation repart d'un fil vide.</summary>
        public static bool Ouvrir(string room, string pair)
        {
            if (!Ouvert || !RoomValide(room)) return false;
            if (!string.Equals(room, conversationOuverte, StringComparison.Ordinal))
            {
                ViderLeFil();
                conversationOuverte = room;
            }
            pairOuvert = pair ?? string.Empty;
            pollDuFil = true;
            Prevenir();
            return true;
        }

        public static void Fermer()
        {
            if (conversationOuverte.Length == 0 && pairOuvert.Length == 0) return;
            conversationOuverte = string.Empty;
            pairOuvert = string.Empty;
            ViderLeFil();
            Prevenir();
        }

        public static void DemanderUneRelectureDeLaListe() { relectureDeLaListe = true; }
        public static void DemanderUnPollDuFilPrive() { pollDuFil = true; }

        /// <summary>Consomme la relecture de la liste demandée ; vrai si elle l'était.</summary>
        public static bool ConsommerLaRelectureDeLaListe()
        {
            bool demandee = relectureDeLaListe;
            relectureDeLaListe = false;
            return demandee;
        }

        /// <summary>Consomme le poll du fil demandé ; vrai s'il l'était.</summary>
        public static bool ConsommerLePollDuFil()
        {
            bool demande = pollDuFil;
            pollDuFil = false;
            return demande;
        }

        public static void PoserLesConversations(List<Conversation> servies, string suite, int taillePage)
        {
            liste.Clear();
            if (servies != null)
                for (int i = 0; i < servies.Count; i++)
                    if (servies[i] != null && RoomValide(servies[i].room)) liste.Add(servies[i]);
            suiteDeLaListe = suite ?? string.Empty;
            listeChargee = true;
            Prevenir();
        }

        /// <summary>La page du fil d'une room ; une page d'une autre room que l'ouverte est ignorée.</summary>
        public static void NoterLePoll(string room, List<UI2ChatSalon.Message> lus, string suite, bool plusAncien,
            float cadenceServie, bool ecritureOuverte, string roomAutoritaire)
        {
            if (!string.Equals(room, conversationOuverte, StringComparison.Ordinal)) return;
            if (!string.IsNullOrEmpty(roomAutoritaire) && !string.Equals(roomAutoritaire, room, StringComparison.Ordinal)) return;
            if (lus != null)
            {
                for (int i = 0; i < lus.Count; i++)
                {
                    string id = lus[i].messageId ?? string.Empty;
                    if (id.Length > 0 && !idsDuFil.Add(id)) continue;
                    fil.Add(lus[i]);
                }
            }
            if (fil.Count > MessagesGardes) fil.RemoveRange(0, fil.Count - MessagesGardes);
            if (!string.IsNullOrEmpty(suite)) curseur = suite;
            // Le premier poll dit si l'historique est borné ; les suivants ne lisent que du neuf.
            if (!filARepondu) historiqueBorne = plusAncien;
            cadence = cadenceServie > 0f ? cadenceServie : CadenceParDefaut;
            ecritureDuFil = ecritureOuverte;
            filARepondu = true;
            Prevenir();
        }

        public static void NoterLAcquittement(string room, bool acquitte)
        {
            if (!acquitte) return;
            for (int i = 0; i < liste.Count; i++)
                if (string.Equals(liste[i].room, room, StringComparison.Ordinal)) liste[i].nonLu = false;
            Prevenir();
        }

        /// <summary>Un envoi accepté : le fil et la liste se relisent.</summary>
        public static void NoterLEnvoi(string room, string acceptation, string intention, string texte)
        {
            if (string.Equals(room, conversationOuverte, StringComparison.Ordinal)) pollDuFil = true;
            relectureDeLaListe = true;
            Debug.Log("[BBBUI2] " + Tag + " envoi=" + (string.IsNullOrEmpty(acceptation) ? "-" : acceptation)
                + " intention=" + (string.IsNullOrEmpty(intention) ? "-" : intention)
                + " longueur=" + (texte ?? string.Empty).Length);
            Prevenir();
        }

        /// <summary>La room n'existe plus : son fil quitte la liste, et se ferme s'il était ouvert.</summary>
        public static void OublierLeFil(string room)
        {
            liste.RemoveAll(c => string.Equals(c.room, room, StringComparison.Ordinal));
            if (string.Equals(room, conversationOuverte, StringComparison.Ordinal))
            {
                conversationOuverte = string.Empty;
                pairOuvert = string.Empty;
                ViderLeFil();
            }
            Prevenir();
        }

        /// <summary>L'interrupteur du service a fermé la messagerie privée.</summary>
        public static void NoterLaFermetureDuMecanisme()
        {
            if (mecanismeFerme) return;
            mecanismeFerme = true;
            Debug.Log("[BBBUI2] " + Tag + " mecanisme=ferme raison=dm_disabled");
            conversationOuverte = string.Empty;
            pairOuvert = string.Empty;
            ViderLeFil();
            Prevenir();
        }

        public static void PoserLeDroit(Droit servi)
        {
            droit = servi;
            Prevenir();
        }

        /// <summary>Le compte a changé : liste, fil, droit et fermeture sont oubliés.</summary>
        public static void OublierLeCompte()
        {
            liste.Clear();
            listeChargee = false;
            suiteDeLaListe = string.Empty;
            conversationOuverte = string.Empty;
            pairOuvert = string.Empty;
            ViderLeFil();
            mecanismeFerme = false;
            relectureDeLaListe = false;
            pollDuFil = false;
            droit = new Droit { permis = true, raison = string.Empty };
            Prevenir();
        }

        private static void ViderLeFil()
        {
            fil.Clear();
            idsDuFil.Clear();
            curseur = string.Empty;
            filARepondu = false;
            historiqueBorne = false;
            ecritureDuFil = true;
            cadence = CadenceParDefaut;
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
