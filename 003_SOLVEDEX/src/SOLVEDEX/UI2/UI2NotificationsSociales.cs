using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le social qui rejoint le joueur au lieu de compter sur lui.
    ///
    /// Les messages prives, les demandes d'ami, le courrier et les changements d'escouade sont compares a ce qui a
    /// deja ete vu ; ce qui est nouveau s'annonce par une notice cliquable qui ouvre l'ecran concerne. Les notices
    /// disent QUI ecrit et ce qu'il dit, pas seulement un compteur. En match, rien ne s'annonce, mais ce qui a
    /// ete vu est retenu.
    /// </summary>
    public static class UI2NotificationsSociales
    {
        public const string Tag = "UI2_NOTIF_SOCIALE";
        public const string Son = "event:/ui/show_alert";

        public const string TermeMessageTitre = "ui2_notif_message_titre";
        public const string TermeMessagesTitre = "ui2_notif_messages_titre";
        public const string TermeDemandeTitre = "ui2_notif_demande_titre";
        public const string TermeDemandeTexte = "ui2_notif_demande_texte";
        public const string TermeDemandesTexte = "ui2_notif_demandes_texte";
        public const string TermeCourrierTitre = "ui2_notif_courrier_titre";
        public const string TermeCourrierTexte = "ui2_notif_courrier_texte";
        public const string TermeTuEsMeneur = "ui2_notif_escouade_tu_es_meneur";
        public const string TermeTuEsMeneurTexte = "ui2_notif_escouade_tu_es_meneur_texte";
        public const string TermeNouveauMeneur = "ui2_notif_escouade_meneur";
        public const string TermeArrivee = "ui2_notif_escouade_arrivee";
        public const string TermeDepart = "ui2_notif_escouade_depart";
        public const string TermeEscouadeTitre = "ui2_notif_escouade_titre";

        public enum Genre
        {
            Message = 0,
            Demande = 1,
            Courrier = 2,
            Escouade = 3,
        }

        /// <summary>Le compte pour lequel l'etat vu est tenu.</summary>
        private static string compte = string.Empty;

        private static readonly Dictionary<string, DateTime> filsVus = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private static readonly HashSet<string> demandesVues = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> courriersJuges = new HashSet<string>(StringComparer.Ordinal);
        private static bool filsSemes;
        private static bool demandesSemees;
        private static bool courrierSeme;
        private static int courrierVu;

        private static string escouadeVue = string.Empty;
        private static string meneurVu = string.Empty;
        private static readonly Dictionary<string, UI2Escouade.Membre> membresVus = new Dictionary<string, UI2Escouade.Membre>(StringComparer.Ordinal);
        private static readonly Dictionary<string, UI2Escouade.Membre> membresServis = new Dictionary<string, UI2Escouade.Membre>(StringComparer.Ordinal);
        private static readonly List<UI2Escouade.Membre> arrivees = new List<UI2Escouade.Membre>();
        private static readonly List<UI2Escouade.Membre> departs = new List<UI2Escouade.Membre>();

        private static bool courrierSemeSurResume;
        private static readonly List<UI2MessagesPrives.Conversation> filsNeufs = new List<UI2MessagesPrives.Conversation>();
        private static readonly List<UI2Amis.Demande> demandesNeuves = new List<UI2Amis.Demande>();

        private static double prochain;
        public const double Pas = 0.25;

        private static readonly Dictionary<Genre, int> annonces = new Dictionary<Genre, int>();

        /// <summary>Combien de notices ont ete montrees pour un type.</summary>
        public static int Annonces(Genre genre)
        {
            return annonces.TryGetValue(genre, out int n) ? n : 0;
        }

        /// <summary>A appeler depuis l'hote : juge l'etat social au plus une fois par Pas.</summary>
        public static void Battre(double maintenant)
        {
            // Throttle: with Pas = 0.25, a call at 10.0 sets the next allowed run to 10.25. Calls
            // before that return at once, so none of the judging below runs more than four times
            // per time unit.
            if (maintenant < prochain) return;
            prochain = maintenant + Pas;

            string leCompte = UI2Escouade.MonCompte ?? string.Empty;
            if (!string.Equals(leCompte, compte, StringComparison.Ordinal))
            {
                // Oublier also empties compte, so the new value must be assigned after it, never
                // before.
                Oublier();
                compte = leCompte;
            }
            // With no account, nothing is judged. Oublier has already run on the switch to empty,
            // so the seen state starts fresh when an account appears.
            if (compte.Length == 0) return;

            // En match, une notice sociale n'est que du bruit : on n'annonce pas, mais l'etat vu est quand meme
            // mis a jour.
            bool silence = string.Equals(UI2BattementSocial.EtatDuJoueur(), "in_match", StringComparison.Ordinal);

            // Every judge still runs in silence so the seen state keeps advancing. Without that,
            // everything received during a match would be announced on leaving it.
            JugerLesMessages(silence);
            JugerLesDemandes(silence);
            JugerLeCourrier(silence);
            JugerLEscouade(silence);
            JugerLesResultats(silence);
        }

        /// <summary>Les fils nouveaux : inconnus, ou avec un message plus recent que vu. Public pour le banc.</summary>
        public static List<UI2MessagesPrives.Conversation> FilsNeufs(
            IList<UI2MessagesPrives.Conversation> liste, Dictionary<string, DateTime> vus)
        {
            List<UI2MessagesPrives.Conversation> neufs = new List<UI2MessagesPrives.Conversation>();
            FilsNeufs(liste, vus, neufs);
            return neufs;
        }

        /// <summary>Variante sans allocation : remplit la liste fournie, laissee vide sans liste.</summary>
        public static void FilsNeufs(
            IList<UI2MessagesPrives.Conversation> liste, Dictionary<string, DateTime> vus, List<UI2MessagesPrives.Conversation> neufs)
        {
            neufs.Clear();
            if (liste == null) return;

            for (int i = 0; i < liste.Count; i++)
            {
                UI2MessagesPrives.Conversation fil = liste[i];
                if (string.IsNullOrEmpty(fil.room)) continue;

                // A thread counts as new only if it is unread and either unknown or carries a
                // later last message than the recorded one.
                bool connu = vus.TryGetValue(fil.room, out DateTime cote);
                if (fil.nonLu && (!connu || fil.dernierMessage > cote))
                {
                    neufs.Add(fil);
                }
                // The mark advances even for read threads. A thread read elsewhere then never
                // comes back as new for an older message; only a later dernierMessage reopens it.
                if (!connu || fil.dernierMessage > cote) vus[fil.room] = fil.dernierMessage;
            }
        }

        private static void JugerLesMessages(bool silence)
        {
            if (!UI2MessagesPrives.ListeChargee) return;

            List<UI2MessagesPrives.Conversation> neufs = filsNeufs;
            FilsNeufs(UI2MessagesPrives.Liste, filsVus, neufs);

            // The first pass after a reset only records what exists. Conversations already present
            // on arrival are never announced.
            if (!filsSemes)
            {
                filsSemes = true;
                return;
            }
            if (silence || neufs.Count == 0) return;

            // Dans SA conversation, on ne s'annonce pas son message : on l'a sous les yeux.
            string ouverte = UI2SocialScreen.VueEstMontree("chat") ? UI2MessagesPrives.ConversationOuverte : null;
            // When the chat view is not shown, ouverte is null. Rooms here are never empty or
            // null, so nothing is removed.
            neufs.RemoveAll(fil => string.Equals(fil.room, ouverte, StringComparison.Ordinal));
            if (neufs.Count == 0) return;

            string langue = UI2Strings.CurrentLanguageCode();
            // Despite its name, dernier is the first thread in list order. Both the single-message
            // text and the click target come from it.
            UI2MessagesPrives.Conversation dernier = neufs[0];
            string titre, texte;
            if (neufs.Count == 1)
            {
                titre = UI2Strings.Resolve(TermeMessageTitre, langue, "New message");
                texte = string.IsNullOrEmpty(dernier.apercu) ? dernier.TexteRiche() : dernier.TexteRiche() + " : " + Apercu(dernier.apercu);
            }
            else
            {
                titre = UI2Strings.Format(TermeMessagesTitre, langue, "{0} new messages", neufs.Count.ToString());
                List<string> apercus = new List<string>();
                // At most three names are listed. For example, 5 new threads give three names
                // followed by "…", while the title carries the full count of 5.
                for (int i = 0; i < neufs.Count && i < 3; i++) apercus.Add(neufs[i].TexteRiche());
                texte = string.Join(", ", apercus.ToArray()) + (neufs.Count > 3 ? "…" : string.Empty);
            }

            // Un clic ouvre LA conversation. Captures : le lieu, pas l'etat courant.
            string room = dernier.room;
            // The room and the peer are copied into locals so the click opens this conversation
            // even after the list has changed.
            string pair = dernier.solvedexId;
            Annoncer(Genre.Message, titre, texte, () => OuvrirLaConversation(room, pair));
        }

        /// <summary>
        /// L'apercu tient sur une ligne, borne a 60 caracteres, puis neutralise.
        /// </summary>
        public static string Apercu(string corps)
        {
            string doux = (corps ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ').Trim();
            // The cut keeps 59 characters and adds one ellipsis, so a long preview is exactly 60
            // characters. Line breaks are already turned into spaces, so it stays on one line.
            if (doux.Length > 60) doux = doux.Substring(0, 59) + "…";
            return UI2Handle.Neutraliser(doux);
        }

        /// <summary>Les demandes d'ami recues vues pour la premiere fois. Public pour le banc.</summary>
        public static List<UI2Amis.Demande> DemandesNeuves(IList<UI2Amis.Demande> entrantes, HashSet<string> vues)
        {
            List<UI2Amis.Demande> neuves = new List<UI2Amis.Demande>();
            DemandesNeuves(entrantes, vues, neuves);
            return neuves;
        }

        /// <summary>Variante sans liste allouée à chaque passage.</summary>
        public static void DemandesNeuves(IList<UI2Amis.Demande> entrantes, HashSet<string> vues, List<UI2Amis.Demande> neuves)
        {
            neuves.Clear();
            if (entrantes == null) return;

            for (int i = 0; i < entrantes.Count; i++)
            {
                UI2Amis.Demande demande = entrantes[i];
                // HashSet.Add returns false for an id already seen. This drops duplicates both
                // across passes and within one list. Outgoing requests and requests without an id
                // are never recorded.
                if (!demande.sortante && !string.IsNullOrEmpty(demande.requestId) && vues.Add(demande.requestId))
                    neuves.Add(demande);
            }
        }

        private static void JugerLesDemandes(bool silence)
        {
            if (!UI2Amis.EntrantesChargees) return;

            List<UI2Amis.Demande> neuves = demandesNeuves;
            // Requests are added to demandesVues before any announcement decision. Those
            // suppressed by silence or by the open requests tab are therefore never announced
            // later.
            DemandesNeuves(UI2Amis.Entrantes, demandesVues, neuves);

            // Celles qu'on recoit au premier passage ne se racontent pas : ouvrir le jeu ne devient
            // pas une serie d'interruptions pour les demandes arrivees pendant l'absence.
            if (!demandesSemees)
            {
                demandesSemees = true;
                return;
            }

            // Sous les yeux : l'onglet des demandes les montre deja, pas besoin de le dire.
            if (silence || neuves.Count == 0 || UI2SocialScreen.VueEstMontree("requests")) return;

            string langue = UI2Strings.CurrentLanguageCode();
            // Only the first requester is named. The others are reduced to a count, for example 4
            // new requests give "X and 3 more".
            UI2Amis.Demande premiere = neuves[0];
            // Le pseudo du demandeur est mis en forme dans le texte.
            string demandeur = UI2Handle.Riche(premiere.handle, premiere.displayName, UI2Clair.EncreDouce, premiere.anonymise);
            string texte = neuves.Count == 1
                ? UI2Strings.Format(TermeDemandeTexte, langue, "{0} wants to be your friend.", demandeur)
                : UI2Strings.Format(TermeDemandesTexte, langue, "{0} and {1} more want to be your friend.",
                    demandeur, (neuves.Count - 1).ToString());

            Annoncer(Genre.Demande, UI2Strings.Resolve(TermeDemandeTitre, langue, "Friend request"), texte, () => OuvrirLeSocial("requests"));
        }

        private static void JugerLeCourrier(bool silence)
        {
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot == null || (!snapshot.MailboxLoaded && !snapshot.MailboxSummaryLoaded)) return;

            // Negative counts are clamped to 0, so a bad value cannot drive courrierVu below zero.
            int nouveau = Math.Max(0, UI2Social.CourrierAConsulter);
            bool teteListeRecente = snapshot.MailboxSummaryLoaded;
            // An announcement needs an earlier seed, a rise in the count, and a seed consistent
            // with the summary. When a summary is loaded but the seed was taken without one, the
            // rise is not trusted and the pass reseeds instead.
            bool annoncer = courrierSeme && nouveau > courrierVu && (courrierSemeSurResume || !teteListeRecente);
            // The covered items must be counted before JugerLesCourriersPresents marks the present
            // items as judged. Otherwise every item would already be judged and the count would
            // fall back to 1.
            int courriersNeufs = annoncer ? CourriersNeufsHorsCreation(snapshot) : 0;
            // The count is recorded on every pass, including in silence, so a rise seen during a
            // match is not announced afterwards.
            courrierVu = nouveau;

            // Premier passage, ou premier resume apres un passage sans resume : on marque l'existant sans
            // rien annoncer.
            if (!courrierSeme || (teteListeRecente && !courrierSemeSurResume))
            {
                courrierSeme = true;
                courrierSemeSurResume = teteListeRecente;
                JugerLesCourriersPresents(snapshot);
                return;
            }

            // Une boite ouverte montre deja ses objets : ils sont marques comme juges.
            if (annoncer || CourrierOuvert()) JugerLesCourriersPresents(snapshot);

            // Si tous les objets nouveaux sont deja couverts par une notice de creation, on ne l'annonce pas
            // une seconde fois.
            if (silence || !annoncer || CourrierOuvert()) return;
            // Zero means every new consultable item is matched by CouvreLaNotice, so that mail is
            // not announced a second time.
            if (courriersNeufs <= 0)
            {
                UnityEngine.Debug.Log("[BBBUI2] " + Tag + " genre=" + Genre.Courrier + " statut=deja-annonce-par-la-creation");
                return;
            }

            string langue = UI2Strings.CurrentLanguageCode();
            Annoncer(Genre.Courrier,
                UI2Strings.Resolve(TermeCourrierTitre, langue, "New mail"),
                UI2Strings.Resolve(TermeCourrierTexte, langue, "Something just arrived in your mailbox."),
                OuvrirLeCourrier);
        }

        /// <summary>
        /// Compte les objets a consulter non encore juges que ne couvre aucune notice de creation. Sans liste
        /// ou sans tel objet, l'increment du resume suffit : on en compte un.
        /// </summary>
        private static int CourriersNeufsHorsCreation(UI2BackendSnapshot snapshot)
        {
            int consultables = 0;
            int noticesCreation = 0;
            IList<UI2BackendMailboxItem> items = snapshot.MailboxLoaded ? snapshot.Mailbox : null;
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    UI2BackendMailboxItem item = items[i];
                    // Items without an id, already judged, or with nothing left to consult are
                    // skipped. A delivery counts until claimed, any other kind until read.
                    if (item == null || string.IsNullOrEmpty(item.Id) || courriersJuges.Contains(item.Id) || !AConsulter(item)) continue;
                    consultables++;
                    if (!UI2NotificationsDeCreation.CouvreLaNotice(item.TitleKey, item.Reference)) noticesCreation++;
                }
            }
            // If no consultable item was found, for example when only the summary is loaded, the
            // rise in the summary count alone is taken as one new item.
            return consultables <= 0 ? 1 : noticesCreation;
        }

        /// <summary>Ce qui reste a consulter : une livraison non recuperee, un autre objet non lu.</summary>
        private static bool AConsulter(UI2BackendMailboxItem item)
        {
            return string.Equals(item.Kind, "delivery", StringComparison.Ordinal) ? !item.Claimed : !item.Lu;
        }

        /// <summary>Marque comme juges tous les objets que la liste chargee montre deja.</summary>
        private static void JugerLesCourriersPresents(UI2BackendSnapshot snapshot)
        {
            if (snapshot == null || !snapshot.MailboxLoaded) return;
            for (int i = 0; i < snapshot.Mailbox.Count; i++)
            {
                UI2BackendMailboxItem item = snapshot.Mailbox[i];
                if (item != null && !string.IsNullOrEmpty(item.Id)) courriersJuges.Add(item.Id);
            }
        }

        private static void JugerLEscouade(bool silence)
        {
            // On compare l'instantane de l'escouade au precedent : arrivees, departs et changement de meneur.
            UI2Escouade.Groupe party = UI2Escouade.Party;
            // Without a party, the whole squad snapshot is cleared. Joining a party later is then
            // a new group, and its members are not announced as arrivals.
            if (party == null || string.IsNullOrEmpty(party.party_id))
            {
                escouadeVue = string.Empty;
                meneurVu = string.Empty;
                membresVus.Clear();
                return;
            }

            membresServis.Clear();
            IReadOnlyList<UI2Escouade.Membre> membres = UI2Escouade.Membres;
            for (int i = 0; i < membres.Count; i++)
            {
                UI2Escouade.Membre membre = membres[i];
                if (membre != null && !string.IsNullOrEmpty(membre.solvedex_id)) membresServis[membre.solvedex_id] = membre;
            }

            string meneur = party.leader ?? string.Empty;
            // Arrivals and departures are computed only within the same party_id. Switching
            // parties announces nothing about the members and just records the new roster.
            bool memeGroupe = string.Equals(escouadeVue, party.party_id, StringComparison.Ordinal);
            arrivees.Clear();
            departs.Clear();
            if (memeGroupe)
            {
                foreach (KeyValuePair<string, UI2Escouade.Membre> arrive in membresServis)
                {
                    // The player's own account is never announced as arriving or leaving.
                    if (!membresVus.ContainsKey(arrive.Key) && !string.Equals(arrive.Key, compte, StringComparison.Ordinal)) arrivees.Add(arrive.Value);
                }
                foreach (KeyValuePair<string, UI2Escouade.Membre> sorti in membresVus)
                {
                    if (!membresServis.ContainsKey(sorti.Key) && !string.Equals(sorti.Key, compte, StringComparison.Ordinal)) departs.Add(sorti.Value);
                }
            }
            // A leader change is announced only within the same party and only for a non-empty
            // leader.
            bool ceMeneurSaitQuEllEst = memeGroupe && meneur.Length > 0 && !string.Equals(meneur, meneurVu, StringComparison.Ordinal);

            // The snapshot is updated before the silence check, so squad changes during a match
            // are absorbed and never announced later.
            escouadeVue = party.party_id;
            meneurVu = meneur;
            membresVus.Clear();
            foreach (KeyValuePair<string, UI2Escouade.Membre> membre in membresServis) membresVus[membre.Key] = membre.Value;

            if (silence) return;
            string langue = UI2Strings.CurrentLanguageCode();
            string titre = UI2Strings.Resolve(TermeEscouadeTitre, langue, "Squad");
            if (ceMeneurSaitQuEllEst)
            {
                if (string.Equals(meneur, compte, StringComparison.Ordinal))
                    AnnoncerDuType(UI2Toast.Type.Succes, Genre.Escouade,
                        UI2Strings.Resolve(TermeTuEsMeneur, langue, "You're the squad leader"),
                        UI2Strings.Resolve(TermeTuEsMeneurTexte, langue, "You invite players and start the search."));
                else
                {
                    // If the new leader is not in the member list, nouveau stays null and NomRiche
                    // gives an empty name.
                    membresServis.TryGetValue(meneur, out UI2Escouade.Membre nouveau);
                    AnnoncerDuType(UI2Toast.Type.Info, Genre.Escouade, titre,
                        UI2Strings.Format(TermeNouveauMeneur, langue, "{0} is now the squad leader.", NomRiche(nouveau)));
                }
            }
            for (int i = 0; i < arrivees.Count; i++)
                AnnoncerDuType(UI2Toast.Type.Info, Genre.Escouade, titre, UI2Strings.Format(TermeArrivee, langue, "{0} joined the squad.", NomRiche(arrivees[i])));
            for (int i = 0; i < departs.Count; i++)
                AnnoncerDuType(UI2Toast.Type.Info, Genre.Escouade, titre, UI2Strings.Format(TermeDepart, langue, "{0} left the squad.", NomRiche(departs[i])));
        }

        private static string NomRiche(UI2Escouade.Membre membre)
        {
            return membre == null ? string.Empty : UI2Handle.Riche(membre.handle, membre.display_name, UI2Clair.EncreDouce, membre.anonymized);
        }

        /// <summary>
        /// La perte de l'escouade, le resultat d'une invitation envoyee et une amitie acceptee : chacun n'est
        /// acquitte qu'une fois la notice traitee.
        /// </summary>
        private static void JugerLesResultats(bool silence)
        {
            // These results are acknowledged only after they are shown. Returning early in
            // silence, or without an invitation host, keeps them pending until a later pass can
            // show them.
            if (silence || UI2ToastInvitation.HoteAutorise() == null) return;
            string langue = UI2Strings.CurrentLanguageCode();
            string escouade = UI2Strings.Resolve(TermeEscouadeTitre, langue, "Squad");
            // The loss is acknowledged only when AnnoncerDuType returns true. That includes the
            // case where the preference mutes it, so a muted loss is still cleared.
            if (UI2Escouade.PerteAAnnoncer && AnnoncerDuType(UI2Toast.Type.Info, Genre.Escouade, escouade,
                UI2Strings.Resolve("ui2_notif_escouade_perdue", langue, "You're no longer in the squad.")))
            {
                UI2Escouade.AcquitterLaPerte();
            }

            UI2Escouade.InvitationSortante resultat = UI2Escouade.ProchainResultat;
            if (resultat != null && AnnoncerDuType(UI2Toast.Type.Info, Genre.Escouade, escouade,
                UI2Strings.Format("ui2_party_resultat", langue, "Invitation to {0}: {1}",
                    NomRiche(resultat.to), UI2Escouade.LibelleDuStatut(resultat.status, langue)),
                () => OuvrirLeSocial("requests")))
            {
                UI2Escouade.AcquitterLeResultat();
            }

            if (UI2Amis.AUneAmitieAcceptee)
            {
                UI2Amis.Ami ami = UI2Amis.ProchaineAmitieAcceptee;
                if (AnnoncerDuType(UI2Toast.Type.Succes, Genre.Demande,
                    UI2Strings.Resolve("ui2_notif_amitie_titre", langue, "New friend"),
                    UI2Strings.Format("ui2_notif_amitie_acceptee", langue, "You and {0} are now friends.",
                        UI2Handle.Riche(ami.handle, ami.displayName, UI2Clair.EncreDouce, ami.anonymise)),
                    () => OuvrirLeSocial("friends")))
                {
                    UI2Amis.AcquitterLAmitieAcceptee();
                }
            }
        }

        /// <summary>Une notice d'information ordinaire.</summary>
        private static void Annoncer(Genre genre, string titre, string texte, Action geste)
        {
            AnnoncerDuType(UI2Toast.Type.Info, genre, titre, texte, geste);
        }

        /// <summary>Montre une notice sociale. Faux si elle n'a pas pu etre montree ; vrai aussi quand la preference la coupe.</summary>
        private static bool AnnoncerDuType(UI2Toast.Type type, Genre genre, string titre, string texte, Action geste = null)
        {
            if (!UI2PreferencesDeNotification.Allumee(UI2CategorieDeToast.Social))
            {
                UnityEngine.Debug.Log("[BBBUI2] " + Tag + " genre=" + genre + " statut=coupee-par-preference");
                // Returns true when muted so the caller acknowledges the event. Otherwise a
                // pending result would be retried on every pass. The counter and the sound are
                // skipped.
                return true;
            }
            // False is returned when the toast host refuses the notice. Callers then keep the
            // event pending, and the counter is not incremented.
            if (!UI2Toasts.MontrerDeLaCategorie(UI2CategorieDeToast.Social, type, titre, texte)) return false;
            annonces[genre] = annonces.TryGetValue(genre, out int n) ? n + 1 : 1;
            UI2Toasts hote = UI2Toasts.Hote;
            if (hote != null && hote.Pile.Count > 0)
            {
                // The last entry of the pile is taken as the notice just shown. Styling and the
                // click are applied to that one.
                UI2Toast notice = hote.Pile[hote.Pile.Count - 1];
                UI2Surface carteVerre = notice.transform.Find("Carte")?.GetComponent<UI2Surface>();
                if (carteVerre != null) carteVerre.PoserLePreset(UI2Surface.Preset.SocialVerre, false);
                if (notice.tuile != null) notice.tuile.enabled = false;
                RendreCliquable(notice, genre, geste);
            }
            JouerLeSon();
            UnityEngine.Debug.Log("[BBBUI2] " + Tag + " genre=" + genre + " statut=annonce");
            return true;
        }

        /// <summary>
        /// La notice emmene vers son ecran. Sous une modale qui n'est pas la destination, le clic est ignore et
        /// la notice reste a l'ecran.
        /// </summary>
        private static void RendreCliquable(UI2Toast toast, Genre genre, Action geste)
        {
            if (toast == null || geste == null) return;

            // La surface cliquable : la `Carte`, sinon l'image du toast, sinon sa tuile.
            Image surface = toast.transform.Find("Carte")?.GetComponent<Image>();
            if (surface == null) surface = toast.GetComponent<Image>();
            if (surface == null) surface = toast.tuile;
            if (surface == null) return;

            surface.raycastTarget = true;
            // Le bouton ne sert qu'au clic : ni transition, ni navigation.
            Button bouton = toast.gameObject.GetComponent<Button>();
            // A Button is added only when missing, so a reused toast object keeps a single Button.
            if (bouton == null) bouton = toast.gameObject.AddComponent<Button>();
            bouton.transition = Selectable.Transition.None;
            Navigation navigation = bouton.navigation;
            navigation.mode = Navigation.Mode.None;
            bouton.navigation = navigation;
            bouton.targetGraphic = surface;
            // Earlier listeners are removed so a reused toast does not also run a previous
            // notice's action.
            bouton.onClick.RemoveAllListeners();
            bouton.onClick.AddListener(() =>
            {
                UI2MenuBase tiroir = UI2Menus.SommetQuiReste();
                bool sessionGrille = tiroir != null && UI2Transitions.EstUneModale(tiroir);
                Type destination = DestinationDe(genre);
                if (!ClicPermis(tiroir, sessionGrille, destination))
                {
                    // Here tiroir cannot be null, because ClicPermis always returns true for a
                    // null top.
                    UnityEngine.Debug.Log("[BBBUI2] " + Tag + " genre=" + genre + " clic=ignore-sous-modale sommet=" + tiroir.ScreenName);
                    return;
                }
                geste();
                // The check uses Unity's null, so a toast already destroyed by the action is not
                // closed twice.
                if (toast != null) toast.Fermer();
            });
        }

        /// <summary>Le clic d'une notice respecte aussi la garde des modales : une modale ouverte ne se laisse quitter que vers sa propre destination.</summary>
        public static bool ClicPermis(UI2MenuBase sommet, bool sommetEstUneModale, Type destination)
        {
            // Allowed with no top menu or a non-modal top. Under a modal, only a destination type
            // matching that modal is allowed. The squad genre has a null destination, so it is
            // always refused under a modal.
            return sommet == null || !sommetEstUneModale || (destination != null && destination.IsInstanceOfType(sommet));
        }

        /// <summary>L'ecran vers lequel mene une notice de ce type.</summary>
        public static Type DestinationDe(Genre genre)
        {
            switch (genre)
            {
                case Genre.Message:
                case Genre.Demande:
                    return typeof(UI2SocialScreen);
                case Genre.Courrier:
                    return typeof(UI2MailboxScreen);
                default:
                    return null;
            }
        }

        private static void JouerLeSon() { UI2Sons.Notification(); }

        private static bool SocialOuvert()
        {
            UI2SocialScreen ecran = EcranAffiche<UI2SocialScreen>(nameof(UI2SocialScreen));
            return ecran != null && ecran.IsOpen;
        }

        private static bool CourrierOuvert()
        {
            UI2MailboxScreen ecran = EcranAffiche<UI2MailboxScreen>(nameof(UI2MailboxScreen));
            return ecran != null && ecran.IsOpen;
        }

        /// <summary>L'ecran enregistre s'il est actif dans la hierarchie, sinon le premier trouve dans la scene.</summary>
        private static T EcranAffiche<T>(string nom) where T : UI2MenuBase
        {
            T enregistre = UI2Menus.Get(nom) as T;
            // A registered screen that is inactive in the hierarchy gives null without searching
            // the scene. The scene search is used only when nothing is registered.
            if (enregistre != null) return enregistre.gameObject.activeInHierarchy ? enregistre : null;
            return UnityEngine.Object.FindFirstObjectByType<T>();
        }

        /// <summary>
        /// Ouvre la conversation avec ce pair, puis l'onglet du chat ; rien si la conversation ne peut pas s'ouvrir.
        /// </summary>
        public static void OuvrirLaConversation(string room, string pair)
        {
            // When the conversation cannot open, the social screen is not opened either.
            if (!UI2MessagesPrives.Ouvrir(room, pair)) return;
            OuvrirLeSocial("chat");
        }

        /// <summary>Social ouvert : on y emmene, sa coquille suffit. Ferme : on l'ouvre DIRECTEMENT sur l'onglet.</summary>
        private static void OuvrirLeSocial(string onglet)
        {
            UI2SocialScreen ecran = EcranAffiche<UI2SocialScreen>(nameof(UI2SocialScreen));
            // An open social screen only switches tabs, with no new modal.
            if (ecran != null && ecran.IsOpen) { ecran.AllerA(onglet); return; }
            if (!UI2Menus.Has(nameof(UI2SocialScreen))) return;
            // ProchainOnglet must be set before OpenModal so the screen opens directly on that
            // tab.
            UI2SocialScreen.ProchainOnglet = onglet;
            UI2Menus.OpenModal(nameof(UI2SocialScreen));
        }

        private static void OuvrirLeCourrier()
        {
            // An open mailbox is left as it is, so the modal is never stacked twice.
            if (CourrierOuvert() || !UI2Menus.Has(nameof(UI2MailboxScreen))) return;
            UI2Menus.OpenModal(nameof(UI2MailboxScreen));
        }

        /// <summary>Changement de compte : ce que l'ancien croyait savoir ne vaut pas pour le nouveau.</summary>
        public static void Oublier()
        {
            compte = string.Empty;
            filsSemes = false;
            demandesSemees = false;
            courrierSeme = false;
            filsVus.Clear();
            demandesVues.Clear();
            courrierVu = 0;
            courriersJuges.Clear();
            courrierSemeSurResume = false;
            // Resetting prochain to 0 lets the next Battre run immediately for the new account.
            prochain = 0.0;
            // The counters are per account and restart at zero on a switch.
            annonces.Clear();
            escouadeVue = string.Empty;
            meneurVu = string.Empty;
            membresVus.Clear();
            membresServis.Clear();
            arrivees.Clear();
            departs.Clear();
            filsNeufs.Clear();
            demandesNeuves.Clear();
        }
    }
}
