using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Les contrats du chat, de la messagerie privée, de la société, de l'escouade et des apparences d'autrui.
    public static partial class UI2BackendContractParser
    {
        // ---------------------------------------------------------------------------------------
        // Chat (salon et messagerie privée)
        // ---------------------------------------------------------------------------------------

        public static bool ParseChatEnvoi(string corps, out string intention, out string acceptation, out string raison)
        {
            intention = string.Empty;
            acceptation = string.Empty;
            raison = string.Empty;
            JObject objet = Objet(corps);
            if (objet == null) { raison = "chat-envoi-illisible"; return false; }
            acceptation = ChaineOuVide(objet, "status");
            intention = ChaineOuVide(objet, "message_id");
            if (acceptation.Length == 0) { raison = "chat-envoi-hors-contrat"; return false; }
            return true;
        }

        /// <summary>
        /// Une page de messages d'une room : les messages, le curseur suivant, s'il en reste, la
        /// cadence servie, le droit d'écrire et la room servie.
        /// </summary>
        public static bool ParseChatPage(string corps, out List<UI2ChatSalon.Message> messages, out string curseurSuivant,
            out bool partiel, out float delaiSecondes, out bool ecritureOuverte, out string room, out string raison)
        {
            messages = new List<UI2ChatSalon.Message>();
            curseurSuivant = string.Empty;
            partiel = false;
            delaiSecondes = 0f;
            ecritureOuverte = true;
            room = string.Empty;
            raison = string.Empty;
            JObject objet = Objet(corps);
            JArray servis = Tableau(objet, "messages");
            if (servis == null) { raison = "chat-page-hors-contrat"; return false; }
            for (int i = 0; i < servis.Count; i++)
            {
                JObject m = servis[i] as JObject;
                if (m == null) { raison = "chat-message-hors-contrat:" + i; return false; }
                string id = ChaineOuVide(m, "message_id");
                if (id.Length == 0) { raison = "chat-message-sans-id:" + i; return false; }
                messages.Add(new UI2ChatSalon.Message
                {
                    messageId = id,
                    authorId = ChaineOuVide(m, "author_id"),
                    authorName = ChaineOuVide(m, "author_name"),
                    authorHandle = ChaineOuVide(m, "author_handle"),
                    auteurAnonymise = Booleen(m, "author_anonymized", false),
                    body = ChaineOuVide(m, "body"),
                    sentAt = InstantOuDefaut(Chaine(m, "sent_at")),
                });
            }
            curseurSuivant = ChaineOuVide(objet, "next_cursor");
            partiel = Booleen(objet, "has_more", false);
            delaiSecondes = Mathf.Max(0f, Reel(objet, "poll_after_seconds", 0f));
            ecritureOuverte = Booleen(objet, "can_write", true);
            room = ChaineOuVide(objet, "room");
            return true;
        }

        public static bool ParseChatRead(string corps, out bool acquitte, out string raison)
        {
            acquitte = false;
            raison = string.Empty;
            JObject objet = Objet(corps);
            if (objet == null || objet["acknowledged"] == null || objet["acknowledged"].Type != JTokenType.Boolean)
            {
                raison = "chat-lecture-hors-contrat";
                return false;
            }
            acquitte = (bool)objet["acknowledged"];
            return true;
        }

        public static bool ParseConversations(string corps, out List<UI2MessagesPrives.Conversation> conversations,
            out string suite, out int taillePage, out string raison)
        {
            conversations = new List<UI2MessagesPrives.Conversation>();
            suite = string.Empty;
            taillePage = 0;
            raison = string.Empty;
            JObject objet = Objet(corps);
            JArray servies = Tableau(objet, "items");
            if (servies == null) { raison = "conversations-hors-contrat"; return false; }
            for (int i = 0; i < servies.Count; i++)
            {
                JObject c = servies[i] as JObject;
                if (c == null) { raison = "conversation-hors-contrat:" + i; return false; }
                JObject pair = SousObjet(c, "peer");
                conversations.Add(new UI2MessagesPrives.Conversation
                {
                    room = ChaineOuVide(c, "room"),
                    solvedexId = ChaineOuVide(pair, "solvedex_id"),
                    displayName = ChaineOuVide(pair, "display_name"),
                    handle = ChaineOuVide(pair, "handle"),
                    anonymise = Booleen(pair, "anonymized", false),
                    apercu = ChaineOuVide(c, "last_message_preview"),
                    nonLu = Booleen(c, "unread", false),
                    dernierMessage = InstantOuDefaut(Chaine(c, "last_message_at")),
                });
            }
            suite = ChaineOuVide(objet, "next_cursor");
            taillePage = Entier(objet, "page_size", servies.Count);
            return true;
        }

        /// <summary>Le droit d'écrire en privé, lu de <c>/me/capabilities</c> ; faux si le droit n'est pas servi.</summary>
        public static bool ParseDroitDeMessagerie(string corps, out UI2MessagesPrives.Droit droit)
        {
            droit = default(UI2MessagesPrives.Droit);
            JObject bloc = SousObjet(Objet(corps), "dm");
            if (bloc == null || bloc["allowed"] == null || bloc["allowed"].Type != JTokenType.Boolean) return false;
            droit.permis = (bool)bloc["allowed"];
            droit.raison = ChaineOuVide(bloc, "reason");
            return true;
        }

        // ---------------------------------------------------------------------------------------
        // Présences
        // ---------------------------------------------------------------------------------------

        /// <summary>Le battement accepté : l'état que le serveur en a gardé (renvoyé sous le nom de la requête) et sa cadence.</summary>
        public static bool ParsePresence(string corps, out string etatServi, out float intervalle, out string raison)
        {
            etatServi = string.Empty;
            intervalle = 0f;
            raison = string.Empty;
            JObject objet = Objet(corps);
            if (objet == null) { raison = "presence-illisible"; return false; }
            etatServi = ChaineOuVide(objet, "state");
            intervalle = Mathf.Max(0f, Reel(objet, "heartbeat_interval_seconds", 0f));
            if (ChaineOuVide(objet, "presence_id").Length == 0) { raison = "presence-hors-contrat"; return false; }
            return true;
        }

        /// <summary>La présence dans un salon : sa durée de vie servie et la room de son chat (vide sans chat).</summary>
        public static bool ParseContextPresence(string corps, out float duree, out string room, out string erreur)
        {
            duree = 0f;
            room = string.Empty;
            erreur = string.Empty;
            JObject objet = Objet(corps);
            if (objet == null) { erreur = "context_presence_illisible"; return false; }
            duree = Reel(objet, "ttl_seconds", 0f);
            if (duree <= 0f) { erreur = "context_presence_hors_contrat"; return false; }
            room = ChaineOuVide(objet, "chat_room");
            return true;
        }

        // ---------------------------------------------------------------------------------------
        // Apparences d'autrui
        // ---------------------------------------------------------------------------------------

        /// <summary>Le loadout servi d'un joueur ; une apparence non servie sans loadout.</summary>
        private static UI2Loadout.Apparence ApparenceServie(JObject loadout)
        {
            var apparence = new UI2Loadout.Apparence();
            if (loadout == null) return apparence;
            apparence.servi = true;
            apparence.creatureId = ChaineOuVide(loadout, "creature");
            apparence.chapeaux = ChaineOuVide(loadout, "hats");
            apparence.lunettes = ChaineOuVide(loadout, "glasses");
            apparence.chaussures = ChaineOuVide(loadout, "shoes");
            apparence.boomerangs = ChaineOuVide(loadout, "boomerangs");
            JObject personnage = SousObjet(loadout, "character");
            if (personnage != null)
            {
                apparence.personnage = new UI2Loadout.PersonnageGenere
                {
                    characterId = ChaineOuVide(personnage, "character_id"),
                    packageSha256 = ChaineOuVide(personnage, "package_sha256"),
                    packageUrl = ChaineOuVide(personnage, "package_url"),
                };
            }
            return apparence;
        }

        /// <summary>Les membres du contexte de la salle ; l'apparence de chacun est notée.</summary>
        public static bool ParseRosterDeContexte(string corps, out List<UI2RosterDeContexte.Membre> membres, out string refus)
        {
            membres = new List<UI2RosterDeContexte.Membre>();
            refus = string.Empty;
            JArray servis = Tableau(Objet(corps), "members");
            if (servis == null) { refus = "roster-hors-contrat"; return false; }
            for (int i = 0; i < servis.Count; i++)
            {
                JObject m = servis[i] as JObject;
                string id = ChaineOuVide(m, "solvedex_id");
                if (m == null || id.Length == 0) { refus = "roster-membre-hors-contrat:" + i; return false; }
                var membre = new UI2RosterDeContexte.Membre
                {
                    solvedexId = id,
                    displayName = ChaineOuVide(m, "display_name"),
                    handle = ChaineOuVide(m, "handle"),
                    moi = Booleen(m, "is_me", false),
                    anonymise = Booleen(m, "anonymized", false),
                };
                membres.Add(membre);
                UI2LoadoutsDAutrui.Noter(id, membre.displayName, ApparenceServie(SousObjet(m, "loadout")));
            }
            return true;
        }

        /// <summary>Le profil public d'un joueur ; son apparence partagée est notée.</summary>
        public static bool ParseProfilPublic(string corps, out string id, out string nom, out string partage,
            out bool marqueDEntreprise, out string refus)
        {
            id = string.Empty;
            nom = string.Empty;
            partage = string.Empty;
            marqueDEntreprise = false;
            refus = string.Empty;
            JObject objet = Objet(corps);
            if (objet == null) { refus = "profil-illisible"; return false; }
            id = ChaineOuVide(objet, "solvedex_id");
            if (id.Length == 0) { refus = "profil-sans-identite"; return false; }
            nom = ChaineOuVide(objet, "display_name");
            partage = ChaineOuVide(objet, "loadout_sharing");
            marqueDEntreprise = Booleen(objet, "enterprise_brand", false);
            UI2LoadoutsDAutrui.Noter(id, nom, ApparenceServie(SousObjet(objet, "loadout")));
            return true;
        }

        // ---------------------------------------------------------------------------------------
        // Société
        // ---------------------------------------------------------------------------------------

        private static UI2Presence.PresenceDAmi PresenceServie(JObject p)
        {
            var presence = new UI2Presence.PresenceDAmi
            {
                online = Booleen(p, "online", false),
                state = ChaineOuVide(p, "state"),
                detail = ChaineOuVide(p, "detail"),
                lobbyCode = ChaineOuVide(p, "lobby_code"),
            };
            if (p != null && p["joinable"] != null && p["joinable"].Type == JTokenType.Boolean)
                presence.joinable = (bool)p["joinable"];
            return presence;
        }

        public static bool ParseAmis(string corps, out List<UI2Amis.Ami> amis, out string suite, out int taille,
            out int taillePage, out float cadence, out string raison)
        {
            amis = new List<UI2Amis.Ami>();
            suite = string.Empty;
            taille = 0;
            taillePage = 0;
            cadence = 0f;
            raison = string.Empty;
            JObject objet = Objet(corps);
            JArray servis = Tableau(objet, "items");
            if (servis == null) { raison = "amis-hors-contrat"; return false; }
            for (int i = 0; i < servis.Count; i++)
            {
                JObject a = servis[i] as JObject;
                string id = ChaineOuVide(a, "solvedex_id");
                if (a == null || id.Length == 0) { raison = "ami-hors-contrat:" + i; return false; }
                amis.Add(new UI2Amis.Ami
                {
                    solvedexId = id,
                    displayName = ChaineOuVide(a, "display_name"),
                    handle = ChaineOuVide(a, "handle"),
                    since = ChaineOuVide(a, "since"),
                    dmRoom = ChaineOuVide(a, "dm_room"),
                    presence = PresenceServie(SousObjet(a, "presence")),
                    anonymise = Booleen(a, "anonymized", false),
                });
            }
            suite = ChaineOuVide(objet, "next_cursor");
            taille = Entier(objet, "total", amis.Count);
            taillePage = Entier(objet, "page_size", servis.Count);
            cadence = Mathf.Max(0f, Reel(objet, "poll_after_seconds", 0f));
            return true;
        }

        public static bool ParseDemandes(string corps, bool sortantes, out List<UI2Amis.Demande> demandes, out string suivant, out string erreur)
        {
            demandes = new List<UI2Amis.Demande>();
            suivant = string.Empty;
            erreur = string.Empty;
            JObject objet = Objet(corps);
            JArray servies = Tableau(objet, "items");
            if (servies == null) { erreur = "demandes-hors-contrat"; return false; }
            for (int i = 0; i < servies.Count; i++)
            {
                JObject d = servies[i] as JObject;
                string id = ChaineOuVide(d, "request_id");
                if (d == null || id.Length == 0) { erreur = "demande-hors-contrat:" + i; return false; }
                demandes.Add(new UI2Amis.Demande
                {
                    requestId = id,
                    solvedexId = ChaineOuVide(d, "solvedex_id"),
                    displayName = ChaineOuVide(d, "display_name"),
                    handle = ChaineOuVide(d, "handle"),
                    createdAt = ChaineOuVide(d, "created_at"),
                    expiresAt = ChaineOuVide(d, "expires_at"),
                    sortante = sortantes,
                    anonymise = Booleen(d, "anonymized", false),
                });
            }
            suivant = ChaineOuVide(objet, "next_cursor");
            return true;
        }

        public static bool ParseVerdictDeDemande(string corps, out string requestId, out string statut, out string erreur)
        {
            requestId = string.Empty;
            statut = string.Empty;
            erreur = string.Empty;
            JObject objet = Objet(corps);
            if (objet == null) { erreur = "demande-illisible"; return false; }
            requestId = ChaineOuVide(objet, "request_id");
            statut = ChaineOuVide(objet, "status");
            if (statut.Length == 0) { erreur = "demande-sans-statut"; return false; }
            return true;
        }

        /// <summary>Le droit d'agir sur la société, lu de <c>/me/capabilities</c> ; faux s'il n'est pas servi.</summary>
        public static bool ParseDroitDAmitie(string corps, out UI2Amis.DroitDAgir droit)
        {
            droit = default(UI2Amis.DroitDAgir);
            JObject bloc = SousObjet(Objet(corps), "social_friends");
            if (bloc == null || bloc["allowed"] == null || bloc["allowed"].Type != JTokenType.Boolean) return false;
            droit.servi = true;
            droit.autorise = (bool)bloc["allowed"];
            droit.raison = ChaineOuVide(bloc, "reason");
            droit.jusquA = ChaineOuVide(bloc, "until");
            return true;
        }

        /// <summary>La liste des comptes bloqués, posée dans <see cref="UI2Blocage"/> ; les entrées hors forme sont comptées et écartées.</summary>
        public static bool ParseBlocages(string corps, out int refusees, out string raison)
        {
            refusees = 0;
            raison = string.Empty;
            JArray servis = Tableau(Objet(corps), "items");
            if (servis == null) { raison = "blocages-hors-contrat"; return false; }
            var liste = new List<UI2Blocage.Bloque>(servis.Count);
            for (int i = 0; i < servis.Count; i++)
            {
                JObject b = servis[i] as JObject;
                string id = ChaineOuVide(b, "solvedex_id");
                if (b == null || !UI2Blocage.FormeValide(id)) { refusees++; continue; }
                liste.Add(new UI2Blocage.Bloque
                {
                    solvedexId = id,
                    displayName = ChaineOuVide(b, "display_name"),
                    bloqueLe = InstantOuDefaut(Chaine(b, "blocked_at")),
                    anonymise = Booleen(b, "anonymized", false),
                });
            }
            UI2Blocage.PoserLaListe(liste);
            return true;
        }

        /// <summary>
        /// Les invitations à rejoindre un salon portées par une réponse ; <paramref name="presentes"/>
        /// est faux quand le corps ne porte pas le champ.
        /// </summary>
        public static bool ParseInvitations(string corps, DateTime maintenantServeur, double maintenantPoste,
            out List<UI2Invitations.Invitation> entrantes, out bool presentes)
        {
            entrantes = new List<UI2Invitations.Invitation>();
            presentes = false;
            JObject objet = Objet(corps);
            if (objet == null) return false;
            JToken champ = objet["invitations"];
            if (champ == null) return true;
            JArray servies = champ as JArray;
            if (servies == null) return false;
            presentes = true;
            for (int i = 0; i < servies.Count; i++)
            {
                JObject v = servies[i] as JObject;
                string id = ChaineOuVide(v, "invitation_id");
                if (v == null || id.Length == 0) continue;
                JObject de = SousObjet(v, "from");
                string expire = ChaineOuVide(v, "expires_at");
                entrantes.Add(new UI2Invitations.Invitation
                {
                    invitationId = id,
                    solvedexId = ChaineOuVide(de, "solvedex_id"),
                    displayName = ChaineOuVide(de, "display_name"),
                    handle = ChaineOuVide(de, "handle"),
                    anonymise = Booleen(de, "anonymized", false),
                    code = ChaineOuVide(v, "code"),
                    expiresAt = expire,
                    echeanceLocale = UI2Invitations.EcheanceLocale(expire, maintenantServeur, maintenantPoste),
                });
            }
            return true;
        }

        // ---------------------------------------------------------------------------------------
        // Escouade
        // ---------------------------------------------------------------------------------------

        /// <summary>L'escouade servie ; null quand le compte n'en a pas.</summary>
        public static bool ParseParty(string corps, out UI2Escouade.Groupe groupe)
        {
            groupe = null;
            JObject objet = Objet(corps);
            if (objet == null) return false;
            JToken servie = objet["party"];
            if (servie == null || servie.Type == JTokenType.Null) return servie != null;
            if (!(servie is JObject)) return false;
            try { groupe = JsonUtility.FromJson<UI2Escouade.Groupe>(servie.ToString(Newtonsoft.Json.Formatting.None)); }
            catch (ArgumentException) { return false; }
            return groupe != null && !string.IsNullOrEmpty(groupe.party_id);
        }

        public static bool ParsePartyInvitationsCompletes(string corps, double maintenant, DateTime maintenantServeur,
            out UI2Escouade.Invitation[] recues, out UI2Escouade.InvitationSortante[] envoyees, out string raison)
        {
            recues = Array.Empty<UI2Escouade.Invitation>();
            envoyees = Array.Empty<UI2Escouade.InvitationSortante>();
            raison = string.Empty;
            JObject objet = Objet(corps);
            JArray entrantes = Tableau(objet, "received");
            JArray sortantes = Tableau(objet, "sent");
            if (entrantes == null || sortantes == null) { raison = "invitations-escouade-hors-contrat"; return false; }
            var lues = new List<UI2Escouade.Invitation>(entrantes.Count);
            for (int i = 0; i < entrantes.Count; i++)
            {
                UI2Escouade.Invitation v = Lire<UI2Escouade.Invitation>(entrantes[i]);
                if (v == null || string.IsNullOrEmpty(v.invitation_id)) continue;
                v.echeanceLocale = UI2Invitations.EcheanceLocale(v.expires_at, maintenantServeur, maintenant);
                lues.Add(v);
            }
            var parties = new List<UI2Escouade.InvitationSortante>(sortantes.Count);
            for (int i = 0; i < sortantes.Count; i++)
            {
                UI2Escouade.InvitationSortante v = Lire<UI2Escouade.InvitationSortante>(sortantes[i]);
                if (v == null || string.IsNullOrEmpty(v.invitation_id)) continue;
                v.echeanceLocale = UI2Invitations.EcheanceLocale(v.expires_at, maintenantServeur, maintenant);
                parties.Add(v);
            }
            recues = lues.ToArray();
            envoyees = parties.ToArray();
            return true;
        }

        public static bool ParseAccuseInvitation(string corps, double maintenant, DateTime maintenantServeur,
            out UI2Escouade.InvitationSortante accuse)
        {
            accuse = Lire<UI2Escouade.InvitationSortante>(Objet(corps));
            if (accuse == null || string.IsNullOrEmpty(accuse.invitation_id)) { accuse = null; return false; }
            accuse.echeanceLocale = UI2Invitations.EcheanceLocale(accuse.expires_at, maintenantServeur, maintenant);
            return true;
        }

        private static T Lire<T>(JToken jeton) where T : class
        {
            if (!(jeton is JObject)) return null;
            try { return JsonUtility.FromJson<T>(jeton.ToString(Newtonsoft.Json.Formatting.None)); }
            catch (ArgumentException) { return null; }
        }
    }
}
