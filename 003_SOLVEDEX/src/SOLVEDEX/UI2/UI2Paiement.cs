using System;
using System.Text;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// <para>La porte du paiement : ce que l'UI2 est autorisée à afficher et à
    /// faire au titre du paiement. Tant qu'elle retombe à « Fermée », le menu
    /// se rend tel quel — aucune offre, aucun bouton de recharge.</para>
    ///
    /// <para>Le flux que son appelant doit respecter : ① rafraîchir les offres,
    /// ② une requête en cours vaut pour tout le monde — les appelants qui arrivent
    /// attendent qu'elle finisse, ③ les offres valent jusqu'au relevé suivant.</para>
    /// </summary>
    public static class UI2Paiement
    {
        /// <summary>Le relevé des factures passe par ici.</summary>
        public interface ITransportDesFactures
        {
            void LireLesFactures(string avant, int limite, Action<UI2PaiementContrat.Reponse> fini);
            void LireUneFacture(string id, Action<UI2PaiementContrat.Reponse> fini);
        }
        /// <summary>Le parcours de paiement passe par ici, et avec lui le relevé de
        /// l'historique des dépenses.</summary>
        public interface ITransport : UI2ParcoursDePaiement.ITransport
        {
            void LireLHistorique(string avant, int limite, Action<UI2PaiementContrat.Reponse> fini);
        }

        /// <summary>Les relevés passent par la coquille, sauf transport forcé.</summary>
        public static ITransportDesFactures TransportDesFacturesForce;
        public static ITransportDesFactures TransportDesFactures
        { get { return TransportDesFacturesForce ?? (ITransportDesFactures)UI2BackendClient.Courant; } }

        /// <summary>Les relevés passent par la coquille, sauf transport forcé.</summary>
        public static ITransport TransportForce;
        public static ITransport Transport
        { get { return TransportForce ?? (ITransport)UI2BackendClient.Courant; } }

        public static UI2PaiementContrat.Porte Porte { get; private set; }
        public static string RaisonDeFermeture { get; private set; }
        public static UI2PaiementContrat.Offres Offres { get; private set; }
        public static int Releve { get; private set; }
        public static string Signature { get; private set; }
        public static bool LectureEnCours { get; private set; }
        static int sessionDuReleve = -1;
        /// <summary>Quand s'est faite la dernière relecture de la porte non ouverte — sert
        /// à espacer les relectures, pour ne pas interroger le backend à chaque entrée en
        /// boutique tant que ça revient « fermée ».</summary>
        static double derniereRelectureDeLaPorte = double.NegativeInfinity;

        /// <summary>Il y a un relevé, pour <b>cette</b> session et avec une porte connue.
        /// Faux en entrant en boutique avant le premier relevé, et faux à la seconde
        /// d'après une reconnexion : le relevé de la session précédente ne dit plus rien
        /// de la session en cours.</summary>
        public static bool ReleveCourant
        { get { return sessionDuReleve == UI2Stubs.GenerationDeSession && Porte != UI2PaiementContrat.Porte.Inconnue; } }

        /// <summary>La porte est ouverte <b>dans ce relevé</b> — jamais dans un ancien.</summary>
        public static bool Ouvert => ReleveCourant && Porte == UI2PaiementContrat.Porte.Ouverte;

        /// <summary>Demande la porte au backend si le relevé manque, puis dit si une
        /// recharge se propose. Fermé ou indécidable, la recharge est inexistante.</summary>
        public static bool RechargeProposee
        {
            get
            {
                // Reading this property can start a network request; the value returned is still
                // the current state, so the first read before any relevé gives false.
                DemanderLaPorteSiInconnue();
                return Ouvert;
            }
        }

        /// <summary>Demande les offres au backend et applique la réponse. Un seul
        /// appel réseau à la fois : une requête déjà partie vaut aussi pour les
        /// appelants qui arrivent pendant qu'elle vole.</summary>
        public static void RafraichirLesOffres(Action fini = null)
        {
            var t = Transport;
            if (t == null)
            {
                // Sans coquille : la porte reste fermée, et cette session le saura.
                Porte = UI2PaiementContrat.Porte.Fermee;
                RaisonDeFermeture = "paiement_session";
                sessionDuReleve = UI2Stubs.GenerationDeSession;
                Releve++;
                fini?.Invoke();
                return;
            }
            // A read is already in flight: this caller joins its callback list and gets the same
            // answer, so there is only ever one network call at a time.
            if (LectureEnCours) { enAttente += fini; return; }

            LectureEnCours = true;
            enAttente += fini;
            // The generation is captured at send time; the reply is judged against this value, not
            // against whatever session is current when it returns.
            var session = UI2Stubs.GenerationDeSession;
            t.LireLesOffres(reponse =>
            {
                LectureEnCours = false;
                // The callbacks are detached before any of them runs, so a callback that calls
                // RafraichirLesOffres again starts a fresh request instead of being appended to
                // the list being invoked.
                var rappels = enAttente;
                enAttente = null;
                // A reply that lands after the session generation moved on is dropped rather than
                // applied, so an old account's offers never show under a new session; its waiting
                // callers are still released so none hangs forever.
                if (session != UI2Stubs.GenerationDeSession) { rappels?.Invoke(); return; }
                Appliquer(reponse, session);
                rappels?.Invoke();
            });
        }
        static Action enAttente;

        /// <summary>Le manque de crédits que la recharge montre, gardé au dernier
        /// passage vers la recharge. <c>0</c> sinon.</summary>
        public static int ManqueDeCredits;

        /// <summary>L'offre choisie dans la boutique, en attente de confirmation.</summary>
        public static UI2PaiementContrat.Offre OffreAConfirmer;

        /// <summary>Une commande à reprendre naît <b>sous un compte</b> : gardée sous une
        /// autre identité de session, elle s'oublie <b>à la lecture</b>, pas seulement au
        /// changement de session.</summary>
        static UI2PaiementContrat.Commande commandeAReprendre;
        static long identiteDeLaCommandeAReprendre;
        public static UI2PaiementContrat.Commande CommandeAReprendre
        {
            get
            {
                // The pending order is checked against the session identity at every read: if the
                // account changed since it was stored, it is cleared here even if no session
                // change was signalled.
                if (commandeAReprendre != null
                    && identiteDeLaCommandeAReprendre != UI2BackendClient.IdentiteDeSession)
                    commandeAReprendre = null;
                return commandeAReprendre;
            }
            set
            {
                commandeAReprendre = value;
                identiteDeLaCommandeAReprendre = UI2BackendClient.IdentiteDeSession;
            }
        }

        /// <summary>Un blocage que le serveur a servi, gardé jusqu'au <b>prochain relevé</b>
        /// et pour la session où il a été servi seulement.</summary>
        static string blocageServi;
        static int releveDuBlocage = -1, sessionDuBlocage = -1;
        public static string BlocageServi
        {
            get
            {
                // A served block counts only for the relevé and session in which it was stored;
                // once Releve advances or the session generation changes, the getter returns null
                // without needing an explicit clear.
                if (blocageServi == null
                    || releveDuBlocage != Releve
                    || sessionDuBlocage != UI2Stubs.GenerationDeSession) return null;
                return blocageServi;
            }
        }

        /// <summary>Garde un code servi s'il bloque les achats du compte —
        /// <see cref="UI2PaiementContrat.BloqueLesAchatsDuCompte"/> en décide.</summary>
        public static bool RetenirLeBlocageServi(string code)
        {
            if (!UI2PaiementContrat.BloqueLesAchatsDuCompte(code)) return false;
            blocageServi = code;
            releveDuBlocage = Releve;
            sessionDuBlocage = UI2Stubs.GenerationDeSession;
            Debug.Log($"[BBBUI2] UI2_PAIEMENT blocage servi par la commande={code} (jusqu'au relevé suivant)");
            return true;
        }

        /// <summary>N'oublie la commande gardée que si c'est <b>cette</b> commande — un
        /// retour tardif de l'ancienne ne défait pas la reprise.</summary>
        public static void OublierLaCommande(string id)
        {
            // Only an exact ordinal match on a non-empty id clears the order, so a late reply for
            // a previous order leaves the newer pending order in place.
            if (commandeAReprendre != null && !string.IsNullOrEmpty(id)
                && string.Equals(commandeAReprendre.id, id, StringComparison.Ordinal))
                commandeAReprendre = null;
        }

        /// <summary>Construit un parcours de paiement branché sur le transport, sur
        /// l'horloge du jeu et sur la coquille annoncée — <c>null</c> sans transport.</summary>
        public static UI2ParcoursDePaiement NouveauParcours()
        {
            var t = Transport;
            // Without a transport no payment flow can be built, so callers must handle null.
            return t == null ? null : new UI2ParcoursDePaiement(
                t, HorlogeDuJeu.Instance,
                UI2BackendClient.CoquilleAnnoncee);
        }

        sealed class HorlogeDuJeu : UI2ParcoursDePaiement.IHorloge
        {
            public static readonly HorlogeDuJeu Instance = new HorlogeDuJeu();
            /// <summary>
            /// Wall-clock UTC is provided for timestamps, and realtimeSinceStartup for durations,
            /// which keeps counting when the game time scale changes.
            /// </summary>
            public DateTime MaintenantUtc => DateTime.UtcNow;
            public double Secondes => Time.realtimeSinceStartupAsDouble;
        }

        /// <summary>
        /// Le chemin qu'un manque de crédits propose : la recharge quand la porte est
        /// ouverte, l'onglet Rotation de la boutique sinon, indisponible quand il n'y a
        /// ni l'un ni l'autre.
        /// </summary>
        public enum CheminDuManque { Recharge, RotationEnBaps, Indisponible }

        /// <summary>Le chemin d'un manque de crédits : la recharge seulement avec une
        /// porte ouverte dans le relevé courant, la rotation si elle a des articles,
        /// indisponible sinon. Un appel déclenche le relevé s'il manque.</summary>
        public static CheminDuManque CheminPourUnManqueDeCredits()
        {
            DemanderLaPorteSiInconnue();
            // Top-up is chosen only if the gate is open in the current relevé; a gate opened in an
            // earlier session does not count.
            if (Ouvert) return CheminDuManque.Recharge;
            var rotation = UI2Boutique.Rotation;
            return rotation != null && rotation.Count > 0
                ? CheminDuManque.RotationEnBaps : CheminDuManque.Indisponible;
        }

        /// <summary>Le libellé du bouton qui mène au chemin d'un manque de crédits.</summary>
        public static string LibelleDuManqueDeCredits(string langue)
        {
            switch (CheminPourUnManqueDeCredits())
            {
                case CheminDuManque.Recharge:
                    return UI2Strings.Resolve("ui2_recharge_titre", langue, "GET CREDITS");
                case CheminDuManque.RotationEnBaps:
                    return UI2Strings.Resolve("ui2_paiement_voir_rotation", langue, "SEE THE BAPS ROTATION");
                default:
                    return UI2Strings.Resolve("ui2_paiement_credits_indisponibles", langue, "CREDITS UNAVAILABLE");
            }
        }

        /// <summary>Le message joint au chemin d'un manque de crédits — l'avis de la
        /// porte, et la nouvelle de la rotation en Baps quand elle est ce chemin. Vide
        /// quand la recharge est proposée.</summary>
        public static string AvisDuManqueDeCredits(string langue)
        {
            if (CheminPourUnManqueDeCredits() == CheminDuManque.Recharge) return string.Empty;
            var avis = UI2Strings.Resolve(
                UI2PaiementContrat.TermeDeRaison(
                    ReleveCourant && !string.IsNullOrEmpty(RaisonDeFermeture)
                        ? RaisonDeFermeture : "payments_disabled"),
                langue, "Buying credits isn't available right now.");
            // CheminPourUnManqueDeCredits is evaluated again here; between the two calls a read
            // that completes synchronously could change the answer, so the notice and the button
            // label follow the state at each call.
            return CheminPourUnManqueDeCredits() == CheminDuManque.RotationEnBaps
                ? avis + " " + UI2Strings.Resolve("ui2_paiement_rotation_en_baps", langue, "Today's rotation can be bought with Baps.")
                : avis;
        }

        /// <summary>Ouvre le chemin qu'<see cref="CheminPourUnManqueDeCredits"/> désigne
        /// : la recharge qui montre le manque, ou l'onglet Rotation de la boutique.
        /// Refuse hors d'un chemin ouvert.</summary>
        public static bool AllerAuManqueDeCredits(string contexte, int manque)
        {
            switch (CheminPourUnManqueDeCredits())
            {
                case CheminDuManque.Recharge:
                    // Negative shortages are clamped to 0 before being stored and shown.
                    ManqueDeCredits = Mathf.Max(0, manque);
                    return UI2Recharge.OuvrirPourUnManque(ManqueDeCredits);
                case CheminDuManque.RotationEnBaps:
                    return OuvrirLaRotation();
                default:
                    Debug.Log($"[BBBUI2] UI2_PAIEMENT manque-de-credits chemin=indisponible raison={RaisonDeFermeture}");
                    return false;
            }
        }

        /// <summary>Ouvre la boutique sur le rayon des offres du jour.</summary>
        static bool OuvrirLaRotation()
        {
            if (!UI2BoutiqueScreen.OuvrirSurLeRayon(UI2ModeleDeLaBoutique.Rayon.OffresDuJour))
                return false;
            Debug.Log("[BBBUI2] UI2_PAIEMENT manque-de-credits chemin=rotation-en-baps");
            return true;
        }

        static void DemanderLaPorteSiInconnue()
        {
            // Only asks when there is no relevé for this session, no read in flight, a transport,
            // and a live login, so reading RechargeProposee or the shortage path repeatedly causes
            // at most one request.
            if (Application.isPlaying && !ReleveCourant && !LectureEnCours && Transport != null
                && UI2Auth.SessionVivante)
                RafraichirLesOffres();
        }

        /// <summary>Une fermeture due à une panne rattrapable — réseau, session, session
        /// changée, réponse illisible.</summary>
        public static bool FermetureSurUnePanne(string raison)
        {
            return raison == "paiement_reseau" || raison == "paiement_session"
                || raison == "paiement_session_changee" || raison == "paiement_reponse_illisible";
        }

        /// <summary>Vrai s'il faut relire la porte : aucun relevé pour cette session, ou
        /// la porte est fermée ET la dernière relecture remonte à assez longtemps. Une
        /// porte ouverte ne se relit pas ici.</summary>
        public static bool DoitRelireLaPorte(double maintenant)
        {
            // While a read is in flight no second one is started; the one already sent answers
            // everyone.
            if (LectureEnCours) return false; // La requête déjà en vol vaut pour tout le monde.
            if (!ReleveCourant) return true;
            // An open gate is never re-read through this path; only a closed gate is polled again
            // after a delay.
            if (Porte != UI2PaiementContrat.Porte.Fermee) return false;
            // A recoverable failure (network, session, unreadable reply) is retried after 5 s, any
            // other closure after 60 s; for example a "paiement_reseau" closure at t=100 allows a
            // new read from t=105.
            var delai = FermetureSurUnePanne(RaisonDeFermeture) ? RelectureApresUnePanne : RelectureDeLaPorteFermee;
            return maintenant - derniereRelectureDeLaPorte >= delai;
        }

        /// <summary>Le plancher d'une relecture motivée par une porte non ouverte — une
        /// minute d'un relevé à l'autre, sauf pour une panne rattrapable où il retombe à
        /// <see cref="RelectureApresUnePanne"/>.</summary>
        public const double RelectureDeLaPorteFermee = 60;
        public const double RelectureApresUnePanne = 5;

        public static void RelireLaPorteSiFermee()
        {
            RelireLaPorteSiFermee(Time.realtimeSinceStartupAsDouble);
        }

        public static void RelireLaPorteSiFermee(double maintenant)
        {
            // Hors jeu et sans transport forcé, on ne touche pas le serveur pour ça.
            if (!Application.isPlaying && TransportForce == null) return;
            // A forced transport does not need a live session; the real transport does.
            if (Transport == null || TransportForce == null && !UI2Auth.SessionVivante
                || !DoitRelireLaPorte(maintenant)) return;
            // The timestamp is taken before the request goes out, so calls that arrive while it is
            // in flight or shortly after fall inside the delay.
            derniereRelectureDeLaPorte = maintenant;
            RafraichirLesOffres();
        }

        /// <summary>Applique une lecture des offres à l'état et émet un relevé.</summary>
        public static void Appliquer(UI2PaiementContrat.Reponse reponse, int session)
        {
            UI2PaiementContrat.Offres offres;
            string raison;
            Porte = UI2PaiementContrat.JugerLesOffres(reponse, out offres, out raison);
            Offres = offres;
            RaisonDeFermeture = raison;
            sessionDuReleve = session;
            // The signature joins gate, reason, purchase state, debt, waiver version and every
            // shown pack (sku:cents:base:bonus), so two relevés with the same signature display
            // the same thing.
            Signature = SignatureDe(Porte, raison, offres);
            Releve++;
            // Clearing here backs up the Releve check in BlocageServi: a block stored before this
            // relevé would already read as null, and this also drops the stored code.
            blocageServi = null; // Le fait d'un blocage servi ne dure qu'un relevé.
            Debug.Log($"[BBBUI2] UI2_PAIEMENT offres porte={Porte}"
                      + (string.IsNullOrEmpty(raison) ? string.Empty : " raison=" + raison)
                      + (offres != null
                          ? " packs=" + offres.packs.Count
                            + " achat=" + (offres.achatPermis ? "permis" : offres.raisonDeBlocage)
                            + " dette=" + offres.detteDeCredits
                          : string.Empty));
        }

        /// <summary>Résume le relevé : porte, raison, état de l'achat et offres montrées.</summary>
        static string SignatureDe(UI2PaiementContrat.Porte porte, string raison,
                                  UI2PaiementContrat.Offres offres)
        {
            var sb = new StringBuilder();
            // A null reason appends nothing, so a null reason and an empty one produce the same
            // signature.
            sb.Append(porte).Append('|').Append(raison);
            if (offres != null)
            {
                sb.Append('|').Append(offres.achatPermis)
                  .Append('|').Append(offres.raisonDeBlocage)
                  .Append('|').Append(offres.detteDeCredits)
                  .Append('|').Append(offres.renonciationVersion);
                foreach (var o in offres.AMontrer())
                    sb.Append('|').Append(o.sku).Append(':').Append(o.centimes)
                      .Append(':').Append(o.creditsDeBase).Append(':').Append(o.creditsBonus);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Ramène l'état aux offres <b>inconnues</b> — porte inconnue, offres effacées,
        /// relevé à zéro, transports et ouvreur forcés retirés. L'état est du
        /// <b>statique</b> : ce qu'un relevé précédent a écrit y survit sans cet appel.
        /// </summary>
        public static void OublierPourLesTests()
        {
            // Resets every static field, including the forced transports and opener, since static
            // state outlives each test otherwise.
            Porte = UI2PaiementContrat.Porte.Inconnue;
            RaisonDeFermeture = null;
            Offres = null;
            Signature = null;
            Releve = 0;
            LectureEnCours = false;
            sessionDuReleve = -1;
            enAttente = null;
            ManqueDeCredits = 0;
            OffreAConfirmer = null;
            commandeAReprendre = null;
            identiteDeLaCommandeAReprendre = 0L;
            blocageServi = null;
            releveDuBlocage = sessionDuBlocage = -1;
            TransportForce = null;
            TransportDesFacturesForce = null;
            OuvreurForce = null;
            // Negative infinity makes the first DoitRelireLaPorte check after reset always pass
            // the delay test.
            derniereRelectureDeLaPorte = double.NegativeInfinity;
        }

        /// <summary>Remplace l'ouverture du navigateur — les tests n'ouvrent rien.</summary>
        public static Func<string, bool> OuvreurForce;

        public static bool OuvrirDansLeNavigateur(string adresse)
        {
            // Une adresse non acceptable, ou un lien que la plateforme ne peut pas
            // ouvrir, est refusée.
            if (!AdresseAcceptable(adresse) || !UI2LiensOfficiels.PeutOuvrirUnLien)
            {
                Debug.LogWarning("[BBBUI2] UI2_PAIEMENT page-de-paiement statut=refus");
                return false;
            }
            // A forced opener replaces the browser but only after the address and platform checks,
            // so tests still go through the same refusals.
            if (OuvreurForce != null) return OuvreurForce(adresse);
            Debug.Log("[BBBUI2] UI2_PAIEMENT page-de-paiement statut=ouverte");
            Application.OpenURL(adresse);
            return true;
        }

        /// <summary>Une page qu'on ouvre est une adresse absolue en https, ou en http
        /// sur la boucle locale. Jamais un autre schéma.</summary>
        public static bool AdresseAcceptable(string adresse)
        {
            // Relative or unparsable addresses are refused, since the scheme could not be checked.
            if (string.IsNullOrEmpty(adresse)
                || !Uri.TryCreate(adresse, UriKind.Absolute, out var uri)) return false;
            // Only https is accepted from anywhere; plain http passes only for a loopback host,
            // and every other scheme is refused.
            if (uri.Scheme == Uri.UriSchemeHttps) return true;
            return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
        }
    }
}
