/*
 * Keeps the client-side model of player creations for the current account and raises Change after
 * each visible update. That model holds the dossiers, which are one per server snapshot plus
 * provisional ones awaiting a verdict, along with saved drafts, rights, queue positions and the
 * typing flow (Saisie, Confirmation, Refus). Server work goes through two swappable transports:
 * IAtelier handles admission, gestures, lists and rights, and IAtelierEtendu handles the summary,
 * drafts, ideas, histories and marks. Each has a backend-client implementation and an in-memory
 * double (ForgeLocale, AtelierEtenduDePoche). Every gesture first persists an idempotency key
 * through UI2CreationCommandes and then emits. Answers are dropped when the account or display
 * generation has changed, snapshots are merged by revision in AppliquerLInstantane, and a lost
 * answer keeps its key so it can be verified later. An environment variable, read once on first
 * access, can force a demonstration state on a fresh ForgeLocale.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// All state is static and shared by every caller. OublierLeCompte purges it when the account
    /// changes, ReinitialiserLeModele also drops the transport and clock override, and
    /// ResetForTests resets the typing flow as well and unsubscribes every Change listener.
    /// </summary>
    public static class UI2Creation
    {
        /// <summary>
        /// Tiers travel to and from the server as letters: Lettre and PalierDeLaLettre map Bronze
        /// to C, Argent to A and Or to S. The int values also index UI2Stubs token counters and the
        /// creature catalog, and a stored tier is clamped to 0..2 before being cast back.
        /// </summary>
        public enum Palier { Bronze, Argent, Or }
        /// <summary>
        /// Only an accessory request carries a category, which UI2CreationContrat maps to a slot. A
        /// creature has no slot, and any served genre other than Creature is read back as
        /// Accessoire.
        /// </summary>
        public enum Sujet { Creature, Accessoire }

        /// <summary>
        /// Saisie, Confirmation and Refus describe the request the player is typing (see
        /// EtapeDeBrouillon); File and Prete are derived from the dossier in front through
        /// Dossier.etape, and Courante chooses between the two families.
        /// </summary>
        public enum Etape { Saisie, Confirmation, File, Prete, Refus }

        // État courant du modèle : une source externe ne doit pas apparaître
        // comme une fabrique vide quand la lecture est incertaine.
        public enum EtatDuModele { Chargement, Vide, Pret, ErreurRecuperable, Indisponible }

        /// <summary>
        /// Display state computed by Dossier.Etat from the served snapshot's phase and wait reason;
        /// Chargement and Reprise also cover provisional dossiers whose snapshot has not arrived,
        /// the second one when the answer was lost and the key awaits verification.
        /// </summary>
        public enum EtatDeDossier
        {
            Chargement,
            PreparationDesPlanches,
            AttenteDuChoix,
            Sculpture,
            Verification,
            Reprise,
            AtelierIndisponible,
            Examen,
            Prete,
            Echec,
            Annulee,
            Expiree,
            Inconnu,
            AttenteDeLAvis
        }

        /// <summary>
        /// State of an extended-workshop read; NonServie means the account's rights do not
        /// advertise the extended workshop, so callers fall back to the plain list read done by
        /// Reprendre.
        /// </summary>
        public enum EtatDeLecture { NonDemandee, EnCours, Prete, Echec, NonServie }

        /// <summary>
        /// Log tag printed when the extended transport is swapped through Etendu.
        /// </summary>
        public const string AtelierEtenduTag = "UI2_ATELIER_DONNEES";

        /// <summary>
        /// Transport for creation gestures. Mutating calls carry an idempotency key (clef), and
        /// most carry the snapshot revision the player saw so the server can answer a stale gesture
        /// with a conflict. Relire reads one creation by id, and RelireParRequete reads the
        /// creation that a request key produced.
        /// </summary>
        public interface IAtelier
        {
            /// <summary>
            /// Checked by RefusDeLaPorte and RefusDeLaLecture; false closes both new requests and
            /// reads with RaisonForgeIndisponible.
            /// </summary>
            bool Disponible { get; }
            void Admettre(string clef, Sujet sujet, string categorie, Palier palier,
                string voeu, string nomPrive, Action<Reponse> fini);
            void Reroller(string clef, string creationId, int revisionAttendue, Action<Reponse> fini);
            void Elire(string clef, string creationId, string candidatId,
                int revisionAttendue, Action<Reponse> fini);
            void Abandonner(string clef, string creationId, int revisionAttendue, Action<Reponse> fini);
            void Renommer(string clef, string creationId, string nomPrive,
                int revisionAttendue, Action<Reponse> fini);
            void Publier(string clef, string creationId, string contenuId, bool publique,
                Action<Reponse> fini);
            void Approuver(string clef, string creationId, int revisionAttendue,
                string empreinteDuPaquet, Action<Reponse> fini);
            void RefuserLAccord(string clef, string creationId, int revisionAttendue,
                Action<Reponse> fini);
            /// <summary>
            /// A 404 answer sets introuvable, which ChargerLeDossier turns into Absent and Relire
            /// turns into removal of the dossier.
            /// </summary>
            void Relire(string creationId, Action<Reponse> fini);
            // Relire une demande née sans son accusé : la clef de l'ordre est
            // le seul fil qui la tienne.
            void RelireParRequete(string clef, Action<Reponse> fini);
            /// <summary>
            /// The cursor pages the full history; a page with a non-empty next cursor is partial,
            /// and FusionnerLaPage then removes nothing.
            /// </summary>
            void Lister(string curseur, Action<ReponseDeListe> fini);
            /// <summary>
            /// Non-terminal creations only, used by CompleterLesActifs when the first page of
            /// Lister was partial and the server tracks the queue.
            /// </summary>
            void ListerLesActifs(Action<ReponseDeListe> fini);
            /// <summary>
            /// Answers (served, queue length, position per creation id); a false first argument
            /// means nothing was served and RafraichirLAtelier resets the length to -1.
            /// </summary>
            void LireLaFile(Action<bool, int, Dictionary<string, int>> fini);
            /// <summary>
            /// A default Droits, with servis false, stands for rights that could not be read;
            /// LancerLaLectureDesDroits then keeps the previous rights.
            /// </summary>
            void LireLesDroits(Action<UI2CreationContrat.Droits> fini);
        }

        /// <summary>
        /// Outcome handed to EnvoyerLaDemande's callback. Inconnue means the server may have
        /// committed without the client knowing, so the key stays pending. Differee means a rate
        /// limit asked the client to retry after a delay.
        /// </summary>
        public enum IssueDEnvoi { Admise, Refusee, Inconnue, Differee }

        /// <summary>
        /// Admise carries the served dossier, Inconnue the provisional one kept for verification,
        /// and Refusee the code; local is set when the refusal was decided before any request.
        /// </summary>
        public struct ResultatDEnvoi
        {
            public IssueDEnvoi issue;
            public Dossier dossier;
            public string code;
            /// <summary>
            /// Wait reason read from the raw refusal body on the draft path, empty otherwise and on
            /// replays.
            /// </summary>
            public string attenteServie;
            /// <summary>
            /// For Differee it is at least 1; for Refusee it is copied as served and may be 0.
            /// </summary>
            public int attenteSecondes;
            // Vrai quand le refus n'a jamais fait de voyage : la porte locale.
            public bool local;
        }

        /// <summary>
        /// Extended workshop transport. Most calls return the raw ReponseDAtelier and the caller
        /// parses its body with UI2CreationContrat. EnvoyerLeBrouillon returns a parsed Reponse
        /// through fini, shaped like an admission, and can also hand the raw answer to brut so its
        /// wait reason can be read.
        /// </summary>
        public interface IAtelierEtendu
        {
            /// <summary>
            /// The summary fills three sections of dossiers (aTonTour, enCours, terminees) plus the
            /// draft list, limit and count in one answer.
            /// </summary>
            void LireLaSynthese(Action<UI2BackendClient.ReponseDAtelier> fini);
            void LireLaRubrique(UI2CreationContrat.Rubrique rubrique, string curseur,
                Action<UI2BackendClient.ReponseDAtelier> fini);
            void LireLeBrouillon(string brouillonId, Action<UI2BackendClient.ReponseDAtelier> fini);
            void SauverLeBrouillon(string brouillonId, UI2CreationContrat.ContenuDeBrouillon contenu,
                int revisionAttendue, Action<UI2BackendClient.ReponseDAtelier> fini);
            /// <summary>
            /// garderLaBranche chooses which version survives: ResoudreLeConflit passes true for
            /// the device version. revisionDeBrancheAttendue lets the server refuse a branch that
            /// moved since it was seen.
            /// </summary>
            void ResoudreLeBrouillon(string brouillonId, int revisionAttendue,
                int revisionDeBrancheAttendue, bool garderLaBranche,
                Action<UI2BackendClient.ReponseDAtelier> fini);
            void SupprimerLeBrouillon(string brouillonId, int revisionAttendue,
                Action<UI2BackendClient.ReponseDAtelier> fini);
            /// <summary>
            /// clef is the same key across a first send and every replay, so the server can
            /// recognise a repeated submission.
            /// </summary>
            void EnvoyerLeBrouillon(string clef, string brouillonId, int revisionAttendue,
                Action<Reponse> fini, Action<UI2BackendClient.ReponseDAtelier> brut);
            void LireLIdee(string creationId, Action<UI2BackendClient.ReponseDAtelier> fini);
            void LireLHistoire(string creationId, string curseur,
                Action<UI2BackendClient.ReponseDAtelier> fini);
            /// <summary>
            /// The whole batch is sent at once; EnvoyerLesMarques never sends two batches
            /// concurrently.
            /// </summary>
            void PoserLesMarques(IList<UI2CreationContrat.Marque> marques,
                Action<UI2BackendClient.ReponseDAtelier> fini);
        }

        /// <summary>
        /// Save state of a draft. Local means unsaved edits. Enregistrement means a save is in
        /// flight or waiting out a rate limit. Enregistre means the server holds this content, and
        /// NonEnregistre means the last save failed or was refused for an unlisted reason. Limite
        /// and Echu report the draft cap and expiry, Conflit means two versions await a choice, and
        /// Fige means the draft is being or has been sent and no longer accepts edits.
        /// </summary>
        public enum EtatDEnregistrement {
            Local,
            Enregistrement,
            Enregistre,
            NonEnregistre,
            Limite,
            Echu,
            Conflit,
            Fige
        }

        /// <summary>
        /// A newer account version held aside when it differs from unsaved local edits; while
        /// rangee is true the draft is in conflict and cannot be saved until ResoudreLeConflit
        /// settles it.
        /// </summary>
        public struct VersionDuCompte
        {
            public bool rangee;
            public UI2CreationContrat.ContenuDeBrouillon contenu;
            public int revision;
            public DateTime sauveeLe;
        }

        /// <summary>
        /// Local view of one draft. contenu is what the player sees and edits; contenuAcquitte is
        /// the last content the server acknowledged, at revision. Their difference, together with
        /// revision 0, defines Modifie and so whether a save or send is needed.
        /// </summary>
        public sealed class Brouillon
        {
            public string id = string.Empty;
            public UI2CreationContrat.ContenuDeBrouillon contenu;
            public UI2CreationContrat.ContenuDeBrouillon contenuAcquitte;
            public int revision;
            public UI2CreationContrat.EtatDeBrouillon etat;
            public EtatDEnregistrement enregistrement;
            public bool expireServi;
            public DateTime expireLe;
            public DateTime sauveLe;
            public UI2CreationContrat.BrancheDeBrouillon branche;
            public UI2CreationContrat.EnvoiDeBrouillon envoi;
            public string creationIdEnvoye = string.Empty;
            public UI2CreationContrat.RefusDeBrouillon dernierRefus;
            public string repriseDe = string.Empty;
            /// <summary>
            /// Unix time before which a rate-limited save must not be retried; -1 means no
            /// deferral. ReprendreLesSauvegardesDifferees restarts the save once it passes.
            /// </summary>
            public double reessaiA = -1;
            /// <summary>
            /// Same role for sending: set by a first rate-limited send, cleared by EnvoiDiffereDu
            /// once due or by AnnulerLesEnvoisDifferes.
            /// </summary>
            public double envoiReessaiA = -1;
            public bool EnvoiDiffere { get { return envoiReessaiA >= 0; } }
            /// <summary>
            /// Revision expected back from the save in flight, set to revision + 1 when sent; an
            /// answer reaching it counts as accepted even if the content differs.
            /// </summary>
            public int revisionVisee;
            /// <summary>
            /// Content captured when the save left, so AppliquerUnBrouillonServi does not mistake
            /// the server's echo of it for a foreign newer version.
            /// </summary>
            public UI2CreationContrat.ContenuDeBrouillon contenuEnVol;
            public bool sauvegardeEnVol;
            /// <summary>
            /// Set when the player saves again while a save is in flight; the answer handler then
            /// saves once more instead of overlapping two requests on the same revision.
            /// </summary>
            public bool resauvegarderALArrivee;
            public VersionDuCompte versionDuCompte;
            /// <summary>
            /// Branch revision sent with ResoudreLeBrouillon; reset to 0 when a resolved draft is
            /// adopted.
            /// </summary>
            public int revisionDeBrancheVue;
            public string refusDeResolution = string.Empty;
            /// <summary>
            /// A draft stays unknown to the server while revision is 0, which is its value until a
            /// served answer carries a higher one.
            /// </summary>
            public bool ConnuDuServeur { get { return revision > 0; } }
            /// <summary>
            /// True in any of three cases: the save was refused as a conflict, a newer account
            /// version is held aside, or the server reports an open branch.
            /// </summary>
            public bool EnConflit
            {
                get { return enregistrement == EtatDEnregistrement.Conflit ||
                    versionDuCompte.rangee || (branche.servie && branche.ouverte); }
            }
            /// <summary>
            /// A draft never acknowledged counts as modified whatever its content, so it is always
            /// saved before it can be sent.
            /// </summary>
            public bool Modifie
            {
                get { return !contenu.MemeContenu(contenuAcquitte) || !ConnuDuServeur; }
            }
        }

        /// <summary>
        /// Parsed answer to a creation gesture. transport marks an answer that never arrived, so
        /// the outcome is unknown and the key is kept. It differs from a refusal, which the server
        /// actually gave. introuvable and conflit follow statuses 404 and 409 in the local doubles.
        /// </summary>
        public struct Reponse
        {
            public bool succes;
            public bool transport;
            public long statut;
            public string refus;
            public int attenteSecondes;
            public UI2CreationContrat.Instantane instantane;
            public bool introuvable;
            public bool conflit;
            /// <summary>
            /// A null reason becomes an empty string, so callers compare refus without a null
            /// check.
            /// </summary>
            public static Reponse Echouee(string raison, bool estUnTransport)
            {
                return new Reponse { succes = false, transport = estUnTransport,
                    refus = raison ?? string.Empty };
            }
            /// <summary>
            /// Success carries the parsed snapshot, which callers merge through
            /// AppliquerLInstantane.
            /// </summary>
            public static Reponse Aboutie(UI2CreationContrat.Instantane instantane)
            {
                return new Reponse { succes = true, instantane = instantane };
            }
        }

        /// <summary>
        /// List answer; on failure transport tells a lost answer (recoverable) from a refusal
        /// (model unavailable).
        /// </summary>
        public struct ReponseDeListe
        {
            public bool succes;
            public bool transport;
            public string refus;
            public UI2CreationContrat.Page page;
        }

        /// <summary>
        /// What the player submits: categorie only matters for accessories, idee is the wish text,
        /// and nomPrive an optional private name.
        /// </summary>
        public struct Demande { public Sujet sujet; public string categorie; public Palier palier; public string idee; public string nomPrive; }
        /// <summary>
        /// Display summary of a creation, built by Dossier.Resultat.
        /// </summary>
        public struct Creation { public string nom; public string identifiant; public Palier palier; public string traits; public string voeu; public string auteur; public int coeurs; }

        /// <summary>
        /// Returned by Confirmer: Ignoree when called outside the Confirmation step, Refusee when
        /// no key was reserved or the gate closed.
        /// </summary>
        public enum Verdict { Acceptee, Refusee, Ignoree }

        /// <summary>
        /// Default IAtelier that forwards each call to the current UI2BackendClient. Without a
        /// client, gesture methods answer a transport failure 'client-absent' through Client, and
        /// list methods answer a transport-flagged list refusal. Rights answer a default Droits,
        /// and the queue read answers (false, 0, null).
        /// </summary>
        public sealed class AtelierDuBackend : IAtelier
        {
            /// <summary>
            /// Needs both a current client and a live session; a client with a dead session makes
            /// the gate report the forge unavailable.
            /// </summary>
            public bool Disponible
            {
                get
                {
                    UI2BackendClient client = UI2BackendClient.Courant;
                    return client != null && client.SessionVivante;
                }
            }

            public void Admettre(string clef, Sujet sujet, string categorie, Palier palier,
                string voeu, string nomPrive, Action<Reponse> fini)
            {
                UI2BackendClient client = Client(fini);
                if (client == null) return;
                client.AdmettreUneCreation(clef, sujet, categorie, palier, voeu, nomPrive, fini);
            }

            public void Reroller(string clef, string creationId, int revisionAttendue,
                Action<Reponse> fini)
            {
                UI2BackendClient client = Client(fini);
                if (client == null) return;
                client.RerollerUneCreation(clef, creationId, revisionAttendue, fini);
            }

            public void Elire(string clef, string creationId, string candidatId,
                int revisionAttendue, Action<Reponse> fini)
            {
                UI2BackendClient client = Client(fini);
                if (client == null) return;
                client.ElireUnCandidat(clef, creationId, candidatId, revisionAttendue, fini);
            }

            public void Abandonner(string clef, string creationId, int revisionAttendue,
                Action<Reponse> fini)
            {
                UI2BackendClient client = Client(fini);
                if (client == null) return;
                client.AbandonnerUneCreation(clef, creationId, revisionAttendue, fini);
            }

            public void Renommer(string clef, string creationId, string nomPrive,
                int revisionAttendue, Action<Reponse> fini)
            {
                UI2BackendClient client = Client(fini);
                if (client == null) return;
                client.RenommerUneCreation(clef, creationId, nomPrive, revisionAttendue, fini);
            }

            public void Publier(string clef, string creationId, string contenuId,
                bool publique, Action<Reponse> fini)
            {
                UI2BackendClient client = Client(fini);
                if (client == null) return;
                client.PublierUneCreation(clef, contenuId, publique, fini);
            }

            public void Approuver(string clef, string creationId, int revisionAttendue,
                string empreinteDuPaquet, Action<Reponse> fini)
            {
                UI2BackendClient client = Client(fini);
                if (client == null) return;
                client.AccepterUneCreation(clef, creationId, revisionAttendue,
                    empreinteDuPaquet, fini);
            }

            public void RefuserLAccord(string clef, string creationId, int revisionAttendue,
                Action<Reponse> fini)
            {
                UI2BackendClient client = Client(fini);
                if (client == null) return;
                client.DeclinerUneCreation(clef, creationId, revisionAttendue, fini);
            }

            public void Relire(string creationId, Action<Reponse> fini)
            {
                UI2BackendClient client = Client(fini);
                if (client == null) return;
                client.RelireUneCreation(creationId, fini);
            }

            public void RelireParRequete(string clef, Action<Reponse> fini)
            {
                UI2BackendClient client = Client(fini);
                if (client == null) return;
                client.RelireParRequete(clef, fini);
            }

            /// <summary>
            /// List reads build their own missing-client answer because they return ReponseDeListe,
            /// not Reponse.
            /// </summary>
            public void Lister(string curseur, Action<ReponseDeListe> fini)
            {
                UI2BackendClient client = UI2BackendClient.Courant;
                if (client == null)
                {
                    if (fini != null) fini(new ReponseDeListe { refus = "client-absent",
                        transport = true });
                    return;
                }
                client.ListerMesCreations(curseur, fini);
            }

            /// <summary>
            /// Missing client gives unserved rights, which keeps whatever rights were read before.
            /// </summary>
            public void LireLesDroits(Action<UI2CreationContrat.Droits> fini)
            {
                UI2BackendClient client = UI2BackendClient.Courant;
                if (client == null) { if (fini != null) fini(default(UI2CreationContrat.Droits)); return; }
                client.LireLesDroitsDeCreation(fini);
            }

            public void ListerLesActifs(Action<ReponseDeListe> fini)
            {
                UI2BackendClient client = UI2BackendClient.Courant;
                if (client == null)
                {
                    if (fini != null) fini(new ReponseDeListe { refus = "client-absent",
                        transport = true });
                    return;
                }
                client.ListerMesCreationsActives(fini);
            }

            /// <summary>
            /// The queue read reports nothing served when no client exists.
            /// </summary>
            public void LireLaFile(Action<bool, int, Dictionary<string, int>> fini)
            {
                UI2BackendClient client = UI2BackendClient.Courant;
                if (client == null) { if (fini != null) fini(false, 0, null); return; }
                client.LireLaFileDesCreations(fini);
            }

            /// <summary>
            /// Shared guard for gesture methods: returns the client, or logs, answers fini with a
            /// transport failure and returns null so the caller just returns. The transport flag
            /// makes Commander keep the key pending rather than resolve it.
            /// </summary>
            static UI2BackendClient Client(Action<Reponse> fini)
            {
                UI2BackendClient client = UI2BackendClient.Courant;
                if (client != null) return client;
                Debug.LogWarning("[BBBUI2] UI2_CREATION_MODELE atelier sans client consequence=transport");
                if (fini != null) fini(Reponse.Echouee("client-absent", true));
                return null;
            }
        }

        /// <summary>
        /// Default IAtelierEtendu over the current client. Without a client every call answers at
        /// once with a transport refusal 'client-absent'. These methods invoke fini without a null
        /// check, so callers always pass one.
        /// </summary>
        public sealed class AtelierEtenduDuBackend : IAtelierEtendu
        {
            /// <summary>
            /// Read again at each access, so a client created or replaced later is used by the next
            /// call.
            /// </summary>
            static UI2BackendClient Client { get { return UI2BackendClient.Courant; } }
            static UI2BackendClient.ReponseDAtelier SansClient()
            {
                return new UI2BackendClient.ReponseDAtelier { transport = true, refus = "client-absent" };
            }

            public void LireLaSynthese(Action<UI2BackendClient.ReponseDAtelier> fini)
            {
                if (Client == null) { fini(SansClient()); return; }
                Client.LireLaSyntheseDeLAtelier(fini);
            }

            public void LireLaRubrique(UI2CreationContrat.Rubrique rubrique, string curseur,
                Action<UI2BackendClient.ReponseDAtelier> fini)
            {
                if (Client == null) { fini(SansClient()); return; }
                Client.LireUneRubriqueDeLAtelier(rubrique, curseur, fini);
            }
            public void LireLeBrouillon(string brouillonId, Action<UI2BackendClient.ReponseDAtelier> fini)
            {
                if (Client == null) { fini(SansClient()); return; }
                Client.LireUnBrouillon(brouillonId, fini);
            }
            public void SauverLeBrouillon(string brouillonId, UI2CreationContrat.ContenuDeBrouillon contenu,
                int revisionAttendue, Action<UI2BackendClient.ReponseDAtelier> fini)
            {
                if (Client == null) { fini(SansClient()); return; }
                Client.SauverUnBrouillon(brouillonId, contenu, revisionAttendue, fini);
            }
            public void ResoudreLeBrouillon(string brouillonId, int revisionAttendue,
                int revisionDeBrancheAttendue, bool garderLaBranche,
                Action<UI2BackendClient.ReponseDAtelier> fini)
            {
                if (Client == null) { fini(SansClient()); return; }
                Client.ResoudreUnBrouillon(brouillonId, revisionAttendue,
                    revisionDeBrancheAttendue, garderLaBranche, fini);
            }
            public void SupprimerLeBrouillon(string brouillonId, int revisionAttendue,
                Action<UI2BackendClient.ReponseDAtelier> fini)
            {
                if (Client == null) { fini(SansClient()); return; }
                Client.SupprimerUnBrouillon(brouillonId, revisionAttendue, fini);
            }
            public void EnvoyerLeBrouillon(string clef, string brouillonId, int revisionAttendue,
                Action<Reponse> fini, Action<UI2BackendClient.ReponseDAtelier> brut)
            {
                // The send without a client reports only through the parsed callback; brut is not
                // called.
                if (Client == null) { fini(Reponse.Echouee("client-absent", true)); return; }
                Client.EnvoyerUnBrouillon(clef, brouillonId, revisionAttendue, fini, brut);
            }
            public void LireLIdee(string creationId, Action<UI2BackendClient.ReponseDAtelier> fini)
            {
                if (Client == null) { fini(SansClient()); return; }
                Client.LireLIdeeAdmise(creationId, fini);
            }
            public void LireLHistoire(string creationId, string curseur,
                Action<UI2BackendClient.ReponseDAtelier> fini)
            {
                if (Client == null) { fini(SansClient()); return; }
                Client.LireLHistoireDUneCreation(creationId, curseur, fini);
            }
            public void PoserLesMarques(IList<UI2CreationContrat.Marque> marques,
                Action<UI2BackendClient.ReponseDAtelier> fini)
            {
                if (Client == null) { fini(SansClient()); return; }
                Client.PoserDesMarquesDeLAtelier(marques, fini);
            }
        }

        // Double pour test de poche: il retient les appels dans l'ordre et ne
        // répond que lorsque le test le lui demande.
        public sealed class AtelierEtenduDePoche : IAtelierEtendu
        {
            /// <summary>
            /// Operation names stored in Appel.operation; tests pass them to Nombre, EnVol, Rang
            /// and the Repondre methods to pick calls.
            /// </summary>
            public const string Synthese = "synthese";
            public const string Rubrique = "rubrique";
            public const string Lire = "lire";
            public const string Sauver = "sauver";
            public const string Resoudre = "resoudre";
            public const string Supprimer = "supprimer";
            public const string Envoyer = "envoyer";
            public const string Idee = "idee";
            public const string Histoire = "histoire";
            public const string Marques = "marques";

            /// <summary>
            /// One recorded call. Fields are reused across operations: clef is the key for a send
            /// but the cursor for section and history reads, brouillonId holds the creation id for
            /// idea and history reads, and revision holds the mark count for PoserLesMarques.
            /// </summary>
            public sealed class Appel
            {
                public string operation = string.Empty;
                public string brouillonId = string.Empty;
                public string clef = string.Empty;
                public int revision;
                public UI2CreationContrat.ContenuDeBrouillon contenu;
                public bool garderLaBranche;
                public int revisionDeBranche;
                /// <summary>
                /// Set once answered; the Repondre methods pick only unanswered calls, so each
                /// operation is answered oldest first.
                /// </summary>
                public bool repondu;
                /// <summary>
                /// Every operation except Envoyer stores fini. Envoyer stores verdict and brut
                /// instead, and the Repondre methods branch on whether verdict is set.
                /// </summary>
                internal Action<UI2BackendClient.ReponseDAtelier> fini;
                internal Action<Reponse> verdict;
                internal Action<UI2BackendClient.ReponseDAtelier> brut;
            }

            /// <summary>
            /// Every call in arrival order, answered or not; the double never removes entries.
            /// </summary>
            public readonly List<Appel> Appels = new List<Appel>();

            /// <summary>
            /// Counts answered and unanswered calls alike.
            /// </summary>
            public int Nombre(string operation)
            {
                int total = 0;
                for (int i = 0; i < Appels.Count; i++)
                    if (Appels[i].operation == operation) total++;
                return total;
            }
            /// <summary>
            /// Counts only calls still waiting for an answer.
            /// </summary>
            public int EnVol(string operation)
            {
                int total = 0;
                for (int i = 0; i < Appels.Count; i++)
                    if (Appels[i].operation == operation && !Appels[i].repondu) total++;
                return total;
            }
            /// <summary>
            /// Returns the rang-th call of the operation, 0-based, including answered ones.
            /// Example: with calls sauver, lire, sauver, Rang(Sauver, 1) decrements rang to 0 at
            /// the first sauver, skips lire without decrementing, and returns the second sauver.
            /// Null when there are fewer calls.
            /// </summary>
            public Appel Rang(string operation, int rang)
            {
                for (int i = 0; i < Appels.Count; i++)
                    if (Appels[i].operation == operation && rang-- == 0) return Appels[i];
                return null;
            }
            /// <summary>
            /// Null when no such call exists.
            /// </summary>
            public string Clef(string operation, int rang)
            {
                Appel appel = Rang(operation, rang);
                return appel == null ? null : appel.clef;
            }
            /// <summary>
            /// -1 when no such call exists.
            /// </summary>
            public int Revision(string operation, int rang)
            {
                Appel appel = Rang(operation, rang);
                return appel == null ? -1 : appel.revision;
            }
            /// <summary>
            /// Only Sauver calls record content, so for other operations this reads an unset
            /// content.
            /// </summary>
            public string IdeeEnvoyee(string operation, int rang)
            {
                Appel appel = Rang(operation, rang);
                return appel == null ? null : appel.contenu.idee;
            }

            /// <summary>
            /// Answers the oldest unanswered call of the operation with success, status 202 for a
            /// send and 200 otherwise. A send gets the raw answer through brut first, then verdict
            /// receives the body parsed as a snapshot: Aboutie, or a non-transport failure prefixed
            /// 'dto:' when the body is off contract. Returns false when nothing waits.
            /// </summary>
            public bool RepondreSucces(string operation, string corps)
            {
                Appel appel = PremierEnVol(operation);
                if (appel == null) return false;
                UI2BackendClient.ReponseDAtelier brute = new UI2BackendClient.ReponseDAtelier { succes = true,
                    statut = operation == Envoyer ? 202 : 200, corps = corps ?? string.Empty };
                // Calls without a verdict receive only the raw answer through Rendre.
                if (appel.verdict == null) { Rendre(appel, brute); return true; }
                // Marked answered before the callbacks run, so a callback that answers again
                // reaches the next waiting call and not this one.
                appel.repondu = true;
                if (appel.brut != null) appel.brut(brute);
                UI2CreationContrat.Instantane instantane;
                string motif;
                appel.verdict(UI2CreationContrat.LireInstantane(corps, out instantane, out motif)
                    ? Reponse.Aboutie(instantane) : Reponse.Echouee("dto:" + motif, false));
                return true;
            }
            /// <summary>
            /// Same as the full overload with no wait.
            /// </summary>
            public bool RepondreRefus(string operation, long statut, string code, string corps)
            {
                return RepondreRefus(operation, statut, code, corps, 0);
            }
            /// <summary>
            /// Builds a refusal with the given status and code. For a send, the parsed Reponse sets
            /// introuvable on 404 and conflit on 409, and attenteSecondes feeds the rate-limit path
            /// of TraiterLEnvoi.
            /// </summary>
            public bool RepondreRefus(string operation, long statut, string code, string corps,
                int attenteSecondes)
            {
                Appel appel = PremierEnVol(operation);
                if (appel == null) return false;
                UI2BackendClient.ReponseDAtelier brute = new UI2BackendClient.ReponseDAtelier { statut = statut,
                    refus = code ?? string.Empty, corps = corps ?? string.Empty,
                    attenteSecondes = attenteSecondes };
                // Non-send calls get the raw refusal, whose corps may carry the server's draft for
                // conflict handling.
                if (appel.verdict == null) { Rendre(appel, brute); return true; }
                appel.repondu = true;
                if (appel.brut != null) appel.brut(brute);
                appel.verdict(new Reponse { statut = statut, refus = code ?? string.Empty,
                    attenteSecondes = attenteSecondes, introuvable = statut == 404,
                    conflit = statut == 409 });
                return true;
            }
            /// <summary>
            /// Simulates a lost answer: refus 'network-error' with transport set, raw and parsed
            /// alike, which keeps keys pending in the model.
            /// </summary>
            public bool RepondreTransport(string operation)
            {
                Appel appel = PremierEnVol(operation);
                if (appel == null) return false;
                if (appel.verdict == null)
                {
                    Rendre(appel, new UI2BackendClient.ReponseDAtelier { transport = true, refus = "network-error" });
                    return true;
                }
                appel.repondu = true;
                if (appel.brut != null) appel.brut(new UI2BackendClient.ReponseDAtelier { transport = true,
                    refus = "network-error" });
                appel.verdict(Reponse.Echouee("network-error", true));
                return true;
            }

            /// <summary>
            /// Oldest unanswered call of the operation, or null.
            /// </summary>
            Appel PremierEnVol(string operation)
            {
                for (int i = 0; i < Appels.Count; i++)
                    if (Appels[i].operation == operation && !Appels[i].repondu) return Appels[i];
                return null;
            }
            /// <summary>
            /// Marks the call answered before invoking fini, for the same reentrancy reason as in
            /// RepondreSucces.
            /// </summary>
            static void Rendre(Appel appel, UI2BackendClient.ReponseDAtelier reponse)
            {
                appel.repondu = true;
                if (appel.fini != null) appel.fini(reponse);
            }
            /// <summary>
            /// Calls are only recorded; nothing is answered until a test calls a Repondre method.
            /// </summary>
            void Noter(Appel appel) { Appels.Add(appel); }

            public void LireLaSynthese(Action<UI2BackendClient.ReponseDAtelier> fini)
            { Noter(new Appel { operation = Synthese, fini = fini }); }
            /// <summary>
            /// A null cursor is recorded as empty.
            /// </summary>
            public void LireLaRubrique(UI2CreationContrat.Rubrique rubrique, string curseur,
                Action<UI2BackendClient.ReponseDAtelier> fini)
            { Noter(new Appel { operation = Rubrique, clef = curseur ?? string.Empty, fini = fini }); }
            public void LireLeBrouillon(string brouillonId, Action<UI2BackendClient.ReponseDAtelier> fini)
            { Noter(new Appel { operation = Lire, brouillonId = brouillonId ?? string.Empty, fini = fini }); }
            public void SauverLeBrouillon(string brouillonId, UI2CreationContrat.ContenuDeBrouillon contenu,
                int revisionAttendue, Action<UI2BackendClient.ReponseDAtelier> fini)
            { Noter(new Appel { operation = Sauver, brouillonId = brouillonId ?? string.Empty,
                contenu = contenu, revision = revisionAttendue, fini = fini }); }
            public void ResoudreLeBrouillon(string brouillonId, int revisionAttendue,
                int revisionDeBrancheAttendue, bool garderLaBranche,
                Action<UI2BackendClient.ReponseDAtelier> fini)
            { Noter(new Appel { operation = Resoudre, brouillonId = brouillonId ?? string.Empty,
                revision = revisionAttendue, revisionDeBranche = revisionDeBrancheAttendue,
                garderLaBranche = garderLaBranche, fini = fini }); }
            public void SupprimerLeBrouillon(string brouillonId, int revisionAttendue,
                Action<UI2BackendClient.ReponseDAtelier> fini)
            { Noter(new Appel { operation = Supprimer, brouillonId = brouillonId ?? string.Empty,
                revision = revisionAttendue, fini = fini }); }
            /// <summary>
            /// The send keeps the key, draft id and revision so tests can check that a replay
            /// reuses them.
            /// </summary>
            public void EnvoyerLeBrouillon(string clef, string brouillonId, int revisionAttendue,
                Action<Reponse> fini, Action<UI2BackendClient.ReponseDAtelier> brut)
            { Noter(new Appel { operation = Envoyer, clef = clef ?? string.Empty,
                brouillonId = brouillonId ?? string.Empty, revision = revisionAttendue,
                verdict = fini, brut = brut }); }
            public void LireLIdee(string creationId, Action<UI2BackendClient.ReponseDAtelier> fini)
            { Noter(new Appel { operation = Idee, brouillonId = creationId ?? string.Empty, fini = fini }); }
            public void LireLHistoire(string creationId, string curseur,
                Action<UI2BackendClient.ReponseDAtelier> fini)
            { Noter(new Appel { operation = Histoire, brouillonId = creationId ?? string.Empty,
                clef = curseur ?? string.Empty, fini = fini }); }
            /// <summary>
            /// Only the number of marks is kept, in revision; a null list records 0.
            /// </summary>
            public void PoserLesMarques(IList<UI2CreationContrat.Marque> marques,
                Action<UI2BackendClient.ReponseDAtelier> fini)
            { Noter(new Appel { operation = Marques, revision = marques == null ? 0 : marques.Count, fini = fini }); }
        }

        /// <summary>
        /// State of a creation requested by id through ChargerLeDossier. Inconnu means it was never
        /// requested or has since loaded, and Absent means the server answered not found.
        /// </summary>
        public enum EtatDUnDossierDemande { Inconnu, Chargement, Erreur, Absent }

        // Un dossier mémorisé porte l'instantané propre du serveur. Les champs
        // locaux restent séparés: ils décrivent l'intention du joueur.
        public sealed class Dossier
        {
            /// <summary>
            /// Server snapshot; its servi flag is false for a provisional dossier created before
            /// the server answered.
            /// </summary>
            public UI2CreationContrat.Instantane instantane;
            /// <summary>
            /// What the player asked for; Palier and Sujet use these until a snapshot is served,
            /// after which the served reservation tier and genre win.
            /// </summary>
            public Palier palierDemande;
            public Sujet sujetDemande;
            public string nomPrive = string.Empty;
            public string voeu = string.Empty;
            /// <summary>
            /// Key of the gesture awaiting an answer. Non-empty blocks any other command on this
            /// dossier and protects it from removal by FusionnerLaPage.
            /// </summary>
            public string clefEnVol = string.Empty;
            /// <summary>
            /// Key kept after a lost admission answer; DossierEnRepriseDe finds the provisional
            /// dossier by it, and VerifierLEnvoi replays or rereads with it.
            /// </summary>
            public string clefDeReprise = string.Empty;
            public UI2CreationCommandes.Operation operationEnVol;
            /// <summary>
            /// Makes an unserved dossier show Reprise instead of Chargement while its outcome is
            /// unknown.
            /// </summary>
            public bool repriseEnCours;
            /// <summary>
            /// Set when a gesture was refused as stale or the player's confirmation was outdated;
            /// cleared by the next merged snapshot.
            /// </summary>
            public bool conflit;
            public string dernierRefus = string.Empty;
            /// <summary>
            /// One-shot flags claimed by ReclamerLaCelebration and
            /// ReclamerLOuvertureDeLaRevelation.
            /// </summary>
            public bool celebree;
            public bool revelationDemandee;
            /// <summary>
            /// Set by Ranger; a kept dossier stays in the list but is skipped by DossierEnAvant.
            /// </summary>
            public bool gardee;
            public bool rappelDAvisDonne;
            public bool rappelDEcheanceDonne;
            public bool publiee;
            /// <summary>
            /// Copied from the snapshot's revoque flag on every merge; it blocks publishing and
            /// equipping and hides the dossier from DossierEnAttenteDAvisDe.
            /// </summary>
            public bool retireeParLaModeration;
            /// <summary>
            /// Empty until a snapshot is served, which is how provisional dossiers are recognised
            /// and why DossierDe never returns them.
            /// </summary>
            public string Identifiant { get { return instantane.servi ? instantane.creationId : string.Empty; } }
            // Le palier vient de la réservation servie quand elle existe.
            public Palier Palier
            {
                get
                {
                    // An unknown reservation tier letter falls back to the tier the player asked
                    // for; a served 'A' gives Argent whatever palierDemande says.
                    return instantane.servi
                        ? PalierDeLaLettre(instantane.reservation.tier, palierDemande)
                        : palierDemande;
                }
            }
            // Le sujet, comme le palier, vient du genre servi dès qu'il existe.
            public Sujet Sujet
            {
                get
                {
                    // Before a snapshot arrives the requested subject is shown; afterwards any
                    // genre other than Creature counts as an accessory.
                    if (!instantane.servi) return sujetDemande;
                    return instantane.genre == UI2CreationContrat.Genre.Creature
                        ? UI2Creation.Sujet.Creature : UI2Creation.Sujet.Accessoire;
                }
            }
            /// <summary>
            /// Order matters. Terminal phases are checked first, then the wait reason overrides the
            /// live phase, then an unknown phase, and finally the phase itself. Unlisted phases
            /// such as Admise or the board phases show as PreparationDesPlanches. Example:
            /// ModeleEnCours with wait reason Capacite reads AtelierIndisponible, not Sculpture.
            /// </summary>
            public EtatDeDossier Etat
            {
                get
                {
                    // Without a snapshot the dossier is either loading or awaiting verification of
                    // a lost answer by its key.
                    if (!instantane.servi) return repriseEnCours ? EtatDeDossier.Reprise : EtatDeDossier.Chargement;
                    if (instantane.phase == UI2CreationContrat.Phase.Prete) return EtatDeDossier.Prete;
                    if (instantane.phase == UI2CreationContrat.Phase.Echec) return EtatDeDossier.Echec;
                    if (instantane.phase == UI2CreationContrat.Phase.Annulee) return EtatDeDossier.Annulee;
                    if (instantane.phase == UI2CreationContrat.Phase.Expiree) return EtatDeDossier.Expiree;
                    // Wait reasons not listed here, including none, fall through to the phase
                    // mapping below.
                    switch (instantane.attente)
                    {
                        case UI2CreationContrat.RaisonDAttente.AtelierEteint:
                        case UI2CreationContrat.RaisonDAttente.IssueFournisseurInconnue:
                            return EtatDeDossier.Reprise;
                        case UI2CreationContrat.RaisonDAttente.QuotaFournisseur:
                        case UI2CreationContrat.RaisonDAttente.AuthFournisseur:
                        case UI2CreationContrat.RaisonDAttente.Capacite:
                            return EtatDeDossier.AtelierIndisponible;
                        case UI2CreationContrat.RaisonDAttente.ModerationEnCours:
                            return EtatDeDossier.Verification;
                    }
                    if (instantane.phase == UI2CreationContrat.Phase.Inconnue) return EtatDeDossier.Inconnu;
                    switch (instantane.phase)
                    {
                        case UI2CreationContrat.Phase.AttenteDuChoix: return EtatDeDossier.AttenteDuChoix;
                        case UI2CreationContrat.Phase.ModeleEnFile:
                        case UI2CreationContrat.Phase.ModeleEnCours: return EtatDeDossier.Sculpture;
                        case UI2CreationContrat.Phase.Verification: return EtatDeDossier.Verification;
                        case UI2CreationContrat.Phase.Examen: return EtatDeDossier.Examen;
                        case UI2CreationContrat.Phase.AttenteDeLAvis: return EtatDeDossier.AttenteDeLAvis;
                        default: return EtatDeDossier.PreparationDesPlanches;
                    }
                }
            }
            /// <summary>
            /// Only two values come from a dossier: Prete when ready and File for every other
            /// state, failed or cancelled ones included.
            /// </summary>
            public Etape etape
            {
                get { return Etat == EtatDeDossier.Prete ? Etape.Prete : Etape.File; }
            }
            /// <summary>
            /// True while a gesture on this dossier awaits its answer.
            /// </summary>
            public bool ActionEnVol { get { return clefEnVol.Length > 0; } }
            /// <summary>
            /// An unserved dossier reports a held reservation. AppliquerLInstantane compares this
            /// value before and after a merge to decide whether the wallet must be reread.
            /// </summary>
            public UI2CreationContrat.EtatDeReservation EtatDuJeton
            { get { return instantane.servi ? instantane.reservation.etat : UI2CreationContrat.EtatDeReservation.Reservee; } }
            /// <summary>
            /// Needs both a remaining reroll and the server's 'reroll' action open, since the
            /// server can close the action while the count is still positive.
            /// </summary>
            public bool RerollOuvert
            {
                get { return instantane.servi && instantane.rerollsRestants > 0 &&
                        instantane.ActionOuverte("reroll"); }
            }
            /// <summary>
            /// The name falls back to 'MIRLO' when no private name is held. The identifier stays
            /// empty until the snapshot carries a served result, which BasculerLaPublication and
            /// GarderEtEquiper test before acting.
            /// </summary>
            public Creation Resultat
            {
                get
                {
                    return new Creation { nom = nomPrive.Length > 0 ? nomPrive : "MIRLO",
                        identifiant = instantane.resultat.servi ? instantane.resultat.Identifiant : string.Empty,
                        palier = Palier,
                        traits = string.Empty, voeu = voeu };
                }
            }
        }

        /// <summary>
        /// In-memory IAtelier that plays the server. Each creation is stored as the JSON body a
        /// server would send, and every read or mutation parses that body back through
        /// UI2CreationContrat, so a fixture that drifts off contract fails loudly. Public one-shot
        /// flags inject a lost answer, a lost answer after commit, a conflict or an admission
        /// refusal. Avancer moves one creation a step along the pipeline, and every callback runs
        /// before the method returns.
        /// </summary>
        public sealed class ForgeLocale : IAtelier
        {
            public bool Disponible { get { return true; } }

            /// <summary>
            /// Decoded, mutable copy of one stored body, built by Lire and written back to JSON by
            /// Ecrire; a change is lost unless the new body is stored into instantanes.
            /// </summary>
            sealed class Etat
            {
                public string creationId = string.Empty;
                public int revision;
                public UI2CreationContrat.Genre genre;
                public UI2CreationContrat.Emplacement emplacement;
                public Palier palier;
                public UI2CreationContrat.Phase phase;
                public UI2CreationContrat.RaisonDAttente attente = UI2CreationContrat.RaisonDAttente.Aucune;
                public int rerollsRestants = 1;
                public int series = 1;
                public bool serieExposee;
                public string elu = string.Empty;
                public UI2CreationContrat.EtatDeReservation reservation;
                public bool resultat;
                public string nomPrive = string.Empty;
                public string empreinte = string.Empty;
                public string[] ecarts;
                public string motif;
            }

            /// <summary>
            /// Creation id to current JSON body; the forge's only source of truth.
            /// </summary>
            readonly Dictionary<string, string> instantanes = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Admission key to creation id, so an admission replayed with the same key returns the
            /// existing creation instead of storing a second one.
            /// </summary>
            readonly Dictionary<string, string> creationsParClef = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Creation ids in admission order; Lister walks it newest first, Avancer oldest first.
            /// </summary>
            readonly List<string> ordreDArrivee = new List<string>();
            /// <summary>
            /// Counter behind FabriquerUnIdentifiant; never reused within one forge.
            /// </summary>
            int prochainNumero = 1;

            /// <summary>
            /// Refusal code for the next new admission, cleared once used; a replay of a known key
            /// is answered before it is checked.
            /// </summary>
            public string ProchainRefusDAdmission = string.Empty;

            /// <summary>
            /// One-shot: the next admission or mutation fails as transport before anything is
            /// stored (checked by Intercepte); reads are not affected.
            /// </summary>
            public bool ProchaineReponsePerdue;

            /// <summary>Le prochain envoi perd sa réponse APRÈS avoir créé le
            /// dossier : le serveur a commité, le client ne sait pas.</summary>
            public bool ProchaineReponsePerdueApresCommit;

            /// <summary>
            /// When set, the next creation leaving Verification stops at AttenteDeLAvis with these
            /// deviations and EmpreinteServie as package hash; consumed by that one creation.
            /// </summary>
            public string[] EcartsDeLaProchaineFabrication;

            /// <summary>
            /// Package hash stamped on a creation that awaits approval; Approuver accepts only this
            /// exact value back.
            /// </summary>
            public string EmpreinteServie = "a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c6d7e8f90";

            /// <summary>
            /// One-shot: the next admission or mutation is refused with 409
            /// creation_revision_conflict.
            /// </summary>
            public bool ProchainConflit;

            /// <summary>
            /// Time accumulated toward the next simulated step; reset by each step and by
            /// admissions, rerolls and elections, so a fresh gesture waits a full period before
            /// anything moves.
            /// </summary>
            float secondesEcoulees;

            /// <summary>
            /// Lower-case words whose presence anywhere in a wish makes the forge refuse the
            /// admission with creation_prompt_refused.
            /// </summary>
            static readonly string[] MotsHorsPortee =
            {
                "mickey", "disney", "pokemon", "mario", "batman", "nintendo"
            };

            /// <summary>
            /// Written as next_cursor on every list page; non-empty makes each page look partial,
            /// which stops FusionnerLaPage from removing anything.
            /// </summary>
            public string CurseurSuivantServi = string.Empty;
            /// <summary>
            /// Rights JSON served by LireLesDroits and checked again on each new admission.
            /// </summary>
            public string CorpsDesDroits = DroitsOuvertsParDefaut;

            /// <summary>
            /// Null means the queue read reports nothing served; otherwise a copy of these
            /// positions is served with LongueurDeFileServie.
            /// </summary>
            public Dictionary<string, int> PositionsServies;
            public int LongueurDeFileServie;

            /// <summary>
            /// A body that does not parse answers default, unserved rights, as a missing backend
            /// client does.
            /// </summary>
            public void LireLesDroits(Action<UI2CreationContrat.Droits> fini)
            {
                UI2CreationContrat.Droits droits;
                if (!UI2CreationContrat.LireLesDroits(CorpsDesDroits, out droits)) { fini(default(UI2CreationContrat.Droits)); return; }
                fini(droits);
            }

            public void LireLaFile(Action<bool, int, Dictionary<string, int>> fini)
            {
                if (PositionsServies == null)
                {
                    fini(false, 0, null);
                    return;
                }
                // A copy is handed out so the model cannot alter the served positions.
                fini(true, LongueurDeFileServie, new Dictionary<string, int>(
                    PositionsServies, StringComparer.Ordinal));
            }

            /// <summary>
            /// Checks run in this order: injected faults, replay by key, injected refusal, wish
            /// words, closed rights, tokens. Only then is a creation stored, in phase Admise with
            /// its reservation held. Example: after a lost answer, a second call with the same key
            /// returns the stored snapshot in whatever phase it has reached.
            /// </summary>
            public void Admettre(string clef, Sujet sujet, string categorie, Palier palier,
                string voeu, string nomPrive, Action<Reponse> fini)
            {
                if (Intercepte(fini)) return;
                string local;
                // A null key is stored as empty, so every admission without a key shares one
                // entry.
                if (creationsParClef.TryGetValue(clef ?? string.Empty, out local))
                {
                    Rendre(fini, instantanes[local]);
                    return;
                }
                // The injected refusal is a plain refusal, not a transport failure, so the model
                // releases its key.
                if (ProchainRefusDAdmission.Length > 0)
                {
                    string refus = ProchainRefusDAdmission;
                    ProchainRefusDAdmission = string.Empty;
                    fini(Reponse.Echouee(refus, false));
                    return;
                }
                if (VoeuHorsPortee(voeu))
                {
                    fini(Reponse.Echouee("creation_prompt_refused", false));
                    return;
                }
                UI2CreationContrat.Droits droits;
                // Only rights that parse, are served and are closed block admission; unparsable
                // rights let it through.
                if (UI2CreationContrat.LireLesDroits(CorpsDesDroits, out droits) && droits.servis && !droits.ouverts)
                {
                    fini(Reponse.Echouee(droits.raison.Length > 0 ? droits.raison : "creation_workshop_unavailable", false));
                    return;
                }
                // Admission spends no token; the token is only taken through UI2Stubs when the
                // creation turns ready.
                if (UI2Creation.JetonsDisponibles(palier) <= 0)
                {
                    fini(Reponse.Echouee("creation_insufficient_balance", false));
                    return;
                }
                string creationId = FabriquerUnIdentifiant();
                // A creature carries no slot, and an accessory's category is mapped to its slot;
                // the body starts at revision 0 with one reroll and one unexposed set.
                string corps = UI2Creation.CorpsDInstantane(creationId, 0,
                    sujet == Sujet.Creature ? UI2CreationContrat.Genre.Creature : UI2CreationContrat.Genre.Accessoire,
                    sujet == Sujet.Creature
                        ? UI2CreationContrat.Emplacement.Aucun
                        : UI2CreationContrat.EmplacementDeLaCategorie(categorie),
                    palier, UI2CreationContrat.Phase.Admise, UI2CreationContrat.RaisonDAttente.Aucune,
                    1, 0, false, string.Empty, UI2CreationContrat.EtatDeReservation.Reservee,
                    false, null, nomPrive ?? string.Empty);
                // Body, key and order are recorded together before answering, so a later read by
                // id or key finds the creation.
                instantanes[creationId] = corps;
                creationsParClef[clef ?? string.Empty] = creationId;
                ordreDArrivee.Add(creationId);
                secondesEcoulees = 0f;
                // The creation is already committed here, so the model must recover it by
                // RelireParRequete with the same key rather than admit again.
                if (ProchaineReponsePerdueApresCommit)
                {
                    ProchaineReponsePerdueApresCommit = false;
                    fini(Reponse.Echouee("fixture-transport-apres-commit", true));
                    return;
                }
                Rendre(fini, corps);
            }

            /// <summary>
            /// Uses up the single reroll by adding a second, unexposed proposal set and sending the
            /// creation back to the board queue. A creation with no reroll left is refused without
            /// a revision bump.
            /// </summary>
            public void Reroller(string clef, string creationId, int revisionAttendue, Action<Reponse> fini)
            {
                Muter(creationId, revisionAttendue, fini, etat =>
                {
                    // Refusal codes returned by a mutation go back as non-transport failures, and
                    // the stored body is left unchanged.
                    if (etat.rerollsRestants <= 0) return "creation_transition_invalid";
                    etat.rerollsRestants = 0;
                    etat.series = 2;
                    etat.serieExposee = false;
                    etat.phase = UI2CreationContrat.Phase.PlanchesEnFile;
                    secondesEcoulees = 0f;
                    return string.Empty;
                });
            }

            /// <summary>
            /// Accepted only while the creation waits for the player's choice; the chosen candidate
            /// is stored and the model stage is queued.
            /// </summary>
            public void Elire(string clef, string creationId, string candidatId, int revisionAttendue, Action<Reponse> fini)
            {
                Muter(creationId, revisionAttendue, fini, etat =>
                {
                    if (etat.phase != UI2CreationContrat.Phase.AttenteDuChoix) return "creation_source_phase_conflict";
                    etat.elu = candidatId ?? string.Empty;
                    etat.phase = UI2CreationContrat.Phase.ModeleEnFile;
                    secondesEcoulees = 0f;
                    return string.Empty;
                });
            }

            /// <summary>
            /// Any non-terminal phase can be cancelled; the reservation is released, so no token is
            /// spent.
            /// </summary>
            public void Abandonner(string clef, string creationId, int revisionAttendue, Action<Reponse> fini)
            {
                Muter(creationId, revisionAttendue, fini, etat =>
                {
                    if (UI2CreationContrat.PhaseTerminale(etat.phase)) return "creation_source_phase_conflict";
                    etat.phase = UI2CreationContrat.Phase.Annulee;
                    etat.reservation = UI2CreationContrat.EtatDeReservation.Liberee;
                    return string.Empty;
                });
            }

            /// <summary>
            /// Allowed in any phase, terminal ones included; the revision still rises, so a later
            /// gesture sent at the old revision conflicts.
            /// </summary>
            public void Renommer(string clef, string creationId, string nomPrive, int revisionAttendue, Action<Reponse> fini)
            {
                Muter(creationId, revisionAttendue, fini, etat =>
                {
                    etat.nomPrive = nomPrive ?? string.Empty;
                    return string.Empty;
                });
            }

            // Même conformité que le vrai atelier: un contenu dont le genre ne
            // fournit pas de forme de publication est refusé sans voyage.
            public void Publier(string clef, string creationId, string contenuId,
                bool publique, Action<Reponse> fini)
            {
                if (UI2Galerie.RouteDePublication(contenuId).Length == 0)
                { fini(Reponse.Echouee("contenu-hors-forme", false)); return; }
                // Revision -1 skips the revision check. The mutation changes nothing but still
                // bumps the revision, so publishing or withdrawing yields a new snapshot. Only
                // ready creations or those under examination are accepted.
                Muter(creationId, -1, fini, etat =>
                {
                    return etat.phase == UI2CreationContrat.Phase.Prete
                        || etat.phase == UI2CreationContrat.Phase.Examen
                        ? string.Empty : "content_not_delivered";
                });
            }

            /// <summary>
            /// Checks run in order: the phase must be AttenteDeLAvis, the revision must match
            /// exactly with no -1 escape, and then the package hash must match. On success the
            /// creation is ready, the reservation is debited and a token is spent through UI2Stubs.
            /// </summary>
            public void Approuver(string clef, string creationId, int revisionAttendue, string empreinteDuPaquet, Action<Reponse> fini)
            {
                if (Intercepte(fini)) return;
                Etat etat = Lire(creationId);
                if (etat == null) { fini(Introuvable()); return; }
                if (etat.phase != UI2CreationContrat.Phase.AttenteDeLAvis)
                { fini(Conflit("creation_approval_unavailable")); return; }
                if (revisionAttendue != etat.revision)
                { fini(Conflit("creation_revision_conflict")); return; }
                // The hash sent back must be the one the player was shown; an empty or different
                // value is a conflict with its own code.
                if (!string.Equals(empreinteDuPaquet, etat.empreinte, StringComparison.Ordinal))
                { fini(Conflit("creation_approval_package_mismatch")); return; }
                // Same end state as a creation that passed Verification without deviations.
                etat.phase = UI2CreationContrat.Phase.Prete;
                etat.reservation = UI2CreationContrat.EtatDeReservation.Debitee;
                etat.resultat = true;
                UI2Stubs.DepenserUnJetonDeCreation((int)etat.palier);
                etat.revision++;
                string corps = Ecrire(etat);
                instantanes[etat.creationId] = corps;
                Rendre(fini, corps);
            }

            /// <summary>
            /// Declining ends in Echec with the reservation released and the player-refused failure
            /// motive, so no token is spent.
            /// </summary>
            public void RefuserLAccord(string clef, string creationId, int revisionAttendue, Action<Reponse> fini)
            {
                if (Intercepte(fini)) return;
                Etat etat = Lire(creationId);
                if (etat == null) { fini(Introuvable()); return; }
                if (etat.phase != UI2CreationContrat.Phase.AttenteDeLAvis)
                { fini(Conflit("creation_approval_unavailable")); return; }
                if (revisionAttendue != etat.revision)
                { fini(Conflit("creation_revision_conflict")); return; }
                etat.phase = UI2CreationContrat.Phase.Echec;
                etat.reservation = UI2CreationContrat.EtatDeReservation.Liberee;
                // The motive is stored as its served word and written back quoted by Ecrire.
                etat.motif = UI2CreationContrat.MotsDeMotifDEchec[(int)UI2CreationContrat.MotifDEchec.RefuseeParLeJoueur];
                etat.revision++;
                string corps = Ecrire(etat);
                instantanes[etat.creationId] = corps;
                Rendre(fini, corps);
            }

            /// <summary>
            /// Same 404 shape as the not-found answers built inline by Relire, RelireParRequete and
            /// Muter.
            /// </summary>
            static Reponse Introuvable()
            {
                return new Reponse { succes = false, statut = 404, introuvable = true,
                    refus = "creation_not_found" };
            }

            static Reponse Conflit(string code)
            {
                return new Reponse { succes = false, statut = 409, conflit = true, refus = code };
            }

            /// <summary>
            /// Not subject to injected faults; returns the stored body whatever the phase.
            /// </summary>
            public void Relire(string creationId, Action<Reponse> fini)
            {
                string corps;
                if (!instantanes.TryGetValue(creationId ?? string.Empty, out corps))
                {
                    fini(new Reponse { succes = false, statut = 404, introuvable = true, refus = "creation_not_found" });
                    return;
                }
                Rendre(fini, corps);
            }

            /// <summary>
            /// Resolves a key to its creation and rereads it. A key whose admission was refused
            /// before storage is unknown here and answers 404, which ReprendreLesClefsEnAttente
            /// notes as an absence.
            /// </summary>
            public void RelireParRequete(string clef, Action<Reponse> fini)
            {
                string creationId;
                if (!creationsParClef.TryGetValue(clef ?? string.Empty, out creationId))
                {
                    fini(new Reponse { succes = false, statut = 404, introuvable = true, refus = "creation_not_found" });
                    return;
                }
                Relire(creationId, fini);
            }

            /// <summary>
            /// Counters that tests read to check how many list reads reached the forge.
            /// </summary>
            public int ListesServies;
            public int ListesDesActifsServies;
            /// <summary>
            /// Ignores the cursor and always serves every stored creation, newest first, with
            /// next_cursor taken from CurseurSuivantServi. The page is parsed back, so an
            /// off-contract fixture comes out as a refusal prefixed 'fixture-hors-contrat:'.
            /// </summary>
            public void Lister(string curseur, Action<ReponseDeListe> fini)
            {
                ListesServies++;
                StringBuilder corps = new StringBuilder();
                corps.Append("{\"schema_version\":1,\"items\":[");
                for (int i = ordreDArrivee.Count - 1; i >= 0; i--)
                {
                    // Comma before every entry except the newest: with ids [a, b, c] the items
                    // come out as c,b,a.
                    if (i < ordreDArrivee.Count - 1) corps.Append(',');
                    corps.Append(instantanes[ordreDArrivee[i]]);
                }
                corps.Append("],\"next_cursor\":");
                if (CurseurSuivantServi.Length == 0) corps.Append("null}");
                else corps.Append('"').Append(CurseurSuivantServi).Append("\"}");
                UI2CreationContrat.Page page;
                string motif;
                if (!UI2CreationContrat.LirePage(corps.ToString(), out page, out motif)) { fini(new ReponseDeListe { refus = "fixture-hors-contrat:" + motif }); return; }
                fini(new ReponseDeListe { succes = true, page = page });
            }

            // Les non terminaux seulement, sans pagination.
            public void ListerLesActifs(Action<ReponseDeListe> fini)
            {
                // Bodies that fail to parse are skipped here, and terminal ones are left out;
                // next_cursor is always null.
                ListesDesActifsServies++;
                StringBuilder corps = new StringBuilder();
                corps.Append("{\"schema_version\":1,\"items\":[");
                // A flag places the commas because skipped entries make the index useless for
                // that.
                bool premier = true;
                for (int i = ordreDArrivee.Count - 1; i >= 0; i--)
                {
                    string entree = instantanes[ordreDArrivee[i]];
                    UI2CreationContrat.Instantane instantane;
                    string motif;
                    if (!UI2CreationContrat.LireInstantane(entree, out instantane, out motif)) continue;
                    if (UI2CreationContrat.PhaseTerminale(instantane.phase)) continue;
                    if (!premier) corps.Append(',');
                    premier = false;
                    corps.Append(entree);
                }
                corps.Append("],\"next_cursor\":null}");
                UI2CreationContrat.Page page;
                string motifLecture;
                if (!UI2CreationContrat.LirePage(corps.ToString(), out page, out motifLecture))
                { fini(new ReponseDeListe { refus = "fixture-hors-contrat:" + motifLecture }); return; }
                fini(new ReponseDeListe { succes = true, page = page });
            }

            /// <summary>
            /// Removes a creation from storage and listing order, as if the server had deleted it;
            /// the next list read then drops it from the model.
            /// </summary>
            public void Oublier(string creationId)
            {
                instantanes.Remove(creationId ?? string.Empty);
                ordreDArrivee.Remove(creationId ?? string.Empty);
            }

            /// <summary>Avance la fabrication simulée d'un seul pas, sur le
            ///  premier dossier non terminal qui peut avancer.</summary>
            public void Avancer(float deltaSecondes)
            {
                // Nothing moves for a non-positive delta or while stubs are off.
                if (deltaSecondes <= 0f || UI2Stubs.Current == UI2Stubs.Profile.Off) return;
                secondesEcoulees += deltaSecondes;
                // One step per SecondesDeFabricationSimulee of accumulated time, and surplus time
                // is discarded: one call with 100 seconds advances a single step and restarts from
                // 0.
                if (secondesEcoulees < SecondesDeFabricationSimulee) return;
                secondesEcoulees = 0f;
                // Walks creations oldest first and advances only the first one that can move.
                // Creations waiting for the player's choice or approval hit the default case and
                // are skipped, so they never block later ones.
                for (int i = 0; i < ordreDArrivee.Count; i++)
                {
                    string creationId = ordreDArrivee[i];
                    Etat etat = Lire(creationId);
                    if (etat == null || UI2CreationContrat.PhaseTerminale(etat.phase)) continue;
                    switch (etat.phase)
                    {
                        case UI2CreationContrat.Phase.Admise: etat.phase = UI2CreationContrat.Phase.PlanchesEnFile; break;
                        case UI2CreationContrat.Phase.PlanchesEnFile: etat.phase = UI2CreationContrat.Phase.PlanchesEnCours; break;
                        case UI2CreationContrat.Phase.PlanchesEnCours:
                            etat.serieExposee = true;
                            etat.phase = UI2CreationContrat.Phase.AttenteDuChoix;
                            break;
                        case UI2CreationContrat.Phase.ModeleEnFile: etat.phase = UI2CreationContrat.Phase.ModeleEnCours; break;
                        case UI2CreationContrat.Phase.ModeleEnCours: etat.phase = UI2CreationContrat.Phase.Verification; break;
                        case UI2CreationContrat.Phase.Verification:
                            // With deviations queued, the creation stops for the owner's approval
                            // and consumes the queue; otherwise it becomes ready and a token is
                            // spent now.
                            if (EcartsDeLaProchaineFabrication != null)
                            {
                                etat.phase = UI2CreationContrat.Phase.AttenteDeLAvis;
                                etat.ecarts = EcartsDeLaProchaineFabrication;
                                etat.empreinte = EmpreinteServie;
                                EcartsDeLaProchaineFabrication = null;
                            }
                            else
                            {
                                etat.phase = UI2CreationContrat.Phase.Prete;
                                etat.reservation = UI2CreationContrat.EtatDeReservation.Debitee;
                                etat.resultat = true;
                                UI2Stubs.DepenserUnJetonDeCreation((int)etat.palier);
                            }
                            break;
                        // continue moves on to the next creation without writing or bumping
                        // anything.
                        default: continue;
                    }
                    // Reached only after an actual transition; each step raises the revision by
                    // one, so the model accepts it as newer.
                    etat.revision++;
                    instantanes[creationId] = Ecrire(etat);
                    return;
                }
            }

            /// <summary>
            /// Case-insensitive substring test, so a listed word inside a longer word also matches;
            /// null or empty wishes pass.
            /// </summary>
            public static bool VoeuHorsPortee(string voeu)
            {
                if (string.IsNullOrEmpty(voeu)) return false;
                // The wish is lowered once with invariant rules so the comparison does not depend
                // on the device language.
                string minuscule = voeu.ToLowerInvariant();
                for (int i = 0; i < MotsHorsPortee.Length; i++)
                    if (minuscule.Contains(MotsHorsPortee[i])) return true;
                return false;
            }

            // Test local seulement: pose un instantané déjà servi, sans
            // mutation ni appel au serveur.
            public bool Poser(string corps)
            {
                UI2CreationContrat.Instantane instantane;
                string motif;
                // A body that does not parse is logged and refused, leaving the forge unchanged.
                if (!UI2CreationContrat.LireInstantane(corps, out instantane, out motif))
                {
                    Debug.LogWarning("[BBBUI2] UI2_CREATION_MODELE fixture hors contrat raison=" + motif);
                    return false;
                }
                // A known id keeps its place in the arrival order and only has its body replaced.
                if (!instantanes.ContainsKey(instantane.creationId))
                    ordreDArrivee.Add(instantane.creationId);
                instantanes[instantane.creationId] = corps;
                return true;
            }

            /// <summary>
            /// Decodes a stored body into Etat. Null means the id is unknown or the body no longer
            /// parses, and callers answer not found in both cases. An unknown tier letter decodes
            /// as Bronze, and the set count is at least 1.
            /// </summary>
            Etat Lire(string creationId)
            {
                string corps;
                if (!instantanes.TryGetValue(creationId ?? string.Empty, out corps)) return null;
                UI2CreationContrat.Instantane instantane;
                string motif;
                if (!UI2CreationContrat.LireInstantane(corps, out instantane, out motif)) return null;
                // A negative failure motive means none was served and decodes to null, which
                // Ecrire then omits.
                return new Etat { creationId = instantane.creationId, revision = instantane.revision,
                    genre = instantane.genre, emplacement = instantane.emplacement, palier = PalierDeLaLettre(instantane.reservation.tier, Palier.Bronze),
                    phase = instantane.phase, attente = instantane.attente, rerollsRestants = instantane.rerollsRestants,
                    series = instantane.series == null ? 1 : Math.Max(1, instantane.series.Length),
                    serieExposee = instantane.SerieCourante.Exposee, elu = instantane.candidatElu,
                    reservation = instantane.reservation.etat, resultat = instantane.resultat.servi, nomPrive = instantane.nomPrive,
                    empreinte = instantane.accord.servi ? instantane.accord.paquet.packageHash : string.Empty,
                    ecarts = MotsDesEcarts(instantane.accord.ecarts),
                    motif = instantane.motifDEchec < 0 ? null
                        : UI2CreationContrat.MotsDeMotifDEchec[(int)instantane.motifDEchec] };
            }

            /// <summary>
            /// Negative deviation values become 'ecart_du_futur' instead of indexing the word
            /// table; a null array stays null.
            /// </summary>
            static string[] MotsDesEcarts(UI2CreationContrat.Ecart[] ecarts)
            {
                if (ecarts == null) return null;
                string[] mots = new string[ecarts.Length];
                for (int i = 0; i < ecarts.Length; i++)
                    mots[i] = ecarts[i] >= 0
                        ? UI2CreationContrat.MotsDEcart[(int)ecarts[i]] : "ecart_du_futur";
                return mots;
            }

            /// <summary>
            /// A creation awaiting approval is written with its approval record, the default
            /// deadline and open approve and decline gestures. Other phases use the plain body,
            /// with the failure motive quoted as a JSON string or left out when null.
            /// </summary>
            static string Ecrire(Etat etat)
            {
                if (etat.phase == UI2CreationContrat.Phase.AttenteDeLAvis)
                    return UI2Creation.CorpsDInstantaneEnAttenteDAvis(etat.creationId, etat.revision,
                        etat.genre, etat.emplacement, etat.palier, null, etat.empreinte, etat.ecarts,
                        true, EcheanceDAvisDeDemonstration, etat.nomPrive);
                return UI2Creation.CorpsDInstantane(etat.creationId, etat.revision, etat.genre,
                    etat.emplacement, etat.palier, etat.phase, etat.attente, etat.rerollsRestants,
                    etat.series, etat.serieExposee, etat.elu, etat.reservation, etat.resultat,
                    null, etat.nomPrive, etat.motif == null ? null : "\"" + etat.motif + "\"");
            }

            /// <summary>
            /// Shared path for mutations: injected faults, then lookup (404), then an optional
            /// revision check, then the mutation. A mutation returns an empty string to commit or a
            /// refusal code; on refusal nothing is written because the Etat copy is dropped.
            /// Example: a creation at revision 3 rerolled with expected revision 3 is stored and
            /// answered at revision 4.
            /// </summary>
            void Muter(string creationId, int revisionAttendue, Action<Reponse> fini, Func<Etat, string> mutation)
            {
                if (Intercepte(fini)) return;
                Etat etat = Lire(creationId);
                if (etat == null)
                {
                    fini(new Reponse { succes = false, statut = 404, introuvable = true, refus = "creation_not_found" });
                    return;
                }
                // An expected revision of -1 skips the check; any other mismatch is a 409.
                if (revisionAttendue >= 0 && revisionAttendue != etat.revision)
                {
                    fini(new Reponse { succes = false, statut = 409, conflit = true, refus = "creation_revision_conflict" });
                    return;
                }
                // The mutation runs on the decoded copy and may also change forge fields such as
                // secondesEcoulees.
                string refus = mutation(etat);
                if (refus.Length > 0) { fini(Reponse.Echouee(refus, false)); return; }
                // Committing always raises the revision by exactly one, whatever the mutation
                // changed.
                etat.revision++;
                string corps = Ecrire(etat);
                instantanes[etat.creationId] = corps;
                Rendre(fini, corps);
            }

            /// <summary>
            /// The lost answer is checked before the conflict, and each flag is cleared on use, so
            /// setting both makes two consecutive gestures fail in different ways.
            /// </summary>
            bool Intercepte(Action<Reponse> fini)
            {
                if (ProchaineReponsePerdue)
                {
                    ProchaineReponsePerdue = false;
                    fini(Reponse.Echouee("fixture-transport", true));
                    return true;
                }
                if (ProchainConflit)
                {
                    ProchainConflit = false;
                    fini(new Reponse { succes = false, statut = 409, conflit = true,
                        refus = "creation_revision_conflict" });
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Parses a stored body into a successful Reponse; an off-contract body becomes a
            /// non-transport failure carrying the parser's reason.
            /// </summary>
            static void Rendre(Action<Reponse> fini, string corps)
            {
                UI2CreationContrat.Instantane instantane;
                string motif;
                if (!UI2CreationContrat.LireInstantane(corps, out instantane, out motif))
                {
                    fini(Reponse.Echouee("fixture-hors-contrat:" + motif, false));
                    return;
                }
                fini(Reponse.Aboutie(instantane));
            }

            /// <summary>
            /// Hexadecimal counter, left-padded to 32 digits after 'cre_'. The first id is 'cre_'
            /// followed by 31 zeros and '1', and the 26th ends in '1a'.
            /// </summary>
            string FabriquerUnIdentifiant()
            {
                string brut = (prochainNumero++).ToString("x").PadLeft(32, '0');
                return "cre_" + brut;
            }
        }

        public const int ReservationsParPalier = 2;
        /// <summary>
        /// Simulated seconds per forge step, read by ForgeLocale.Avancer.
        /// </summary>
        public const float SecondesDeFabricationSimulee = 24f;
        /// <summary>
        /// Written as manifest_hash in the approval records built by CorpsDAccord.
        /// </summary>
        public const string EmpreinteDeDemonstration = "a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c6d7e8f90";
        /// <summary>
        /// Deadline that the forge and CorpsDInstantaneEnAttenteDAvis use when no deadline is
        /// given.
        /// </summary>
        public const string EcheanceDAvisDeDemonstration = "2026-10-15T10:00:00Z";
        /// <summary>
        /// Written as package_bytes in the approval records the forge builds.
        /// </summary>
        public const long OctetsDeDemonstration = 33030144L;

        /// <summary>
        /// Rights body for a full account with creation enabled, three cosmetic slots and one grade
        /// rule for each tier letter C, A and S. Each rule caps wishes at 1000 characters. The body
        /// has no atelier member; DroitsDeLAtelierOuvert is the same body with one inserted.
        /// </summary>
        public const string DroitsOuvertsParDefaut =
            "{\"account_id\":\"solvedex_fixture\",\"account_type\":\"full\",\"capabilities\":{" +
            "\"player_creation_v1\":{\"enabled\":true,\"reason_code\":null,\"until\":null," +
            "\"schema_version\":1," +
            "\"slots\":[{\"id\":\"hats\",\"kind\":\"cosmetic\",\"enabled\":true}," +
            "{\"id\":\"glasses\",\"kind\":\"cosmetic\",\"enabled\":true}," +
            "{\"id\":\"shoes\",\"kind\":\"cosmetic\",\"enabled\":true}]," +
            "\"grade_rules\":[" +
            "{\"schema_version\":1,\"tier\":\"C\",\"tier_name\":\"Beep\"," +
            "\"grade\":\"beep\",\"kind\":\"creature\",\"slot\":null," +
            "\"creative_constraints\":{\"component_count\":{\"mode\":\"exact\",\"value\":1}," +
            "\"anchor_count\":{\"mode\":\"maximum\",\"value\":3}," +
            "\"max_prompt_characters\":1000,\"palette\":\"monochrome_or_duotone\"," +
            "\"reserved_name_allowed\":false}}," +
            "{\"schema_version\":1,\"tier\":\"A\",\"tier_name\":\"Boop\"," +
            "\"grade\":\"boop\",\"kind\":\"creature\",\"slot\":null," +
            "\"creative_constraints\":{\"component_count\":{\"mode\":\"maximum\",\"value\":2}," +
            "\"anchor_count\":{\"mode\":\"maximum\",\"value\":5}," +
            "\"max_prompt_characters\":1000,\"palette\":\"standard\",\"reserved_name_allowed\":false}}," +
            "{\"schema_version\":1,\"tier\":\"S\",\"tier_name\":\"Bap\"," +
            "\"grade\":\"bap\",\"kind\":\"creature\",\"slot\":null," +
            "\"creative_constraints\":{\"component_count\":{\"mode\":\"maximum\",\"value\":3}," +
            "\"anchor_count\":{\"mode\":\"exact\",\"value\":6}," +
            "\"max_prompt_characters\":1000,\"palette\":\"free\",\"reserved_name_allowed\":true}}]}}}";

        public const string ModeleTag = "UI2_CREATION_MODELE";
        /// <summary>
        /// Returned by Progression, which measures no progress of its own.
        /// </summary>
        public const float ProgressionIndeterminee = -1f;

        /// <summary>
        /// Local codes for closed publication, chosen by RaisonDePublicationDuCompte from the
        /// account reason the rights serve.
        /// </summary>
        public const string RaisonPublicationCompteBanni = "gallery_publish_account_banned";
        public const string RaisonPublicationCompteSuspendu = "gallery_publish_account_suspended";
        public const string RaisonPublicationSuppressionEnAttente = "gallery_publish_account_deletion_pending";
        public const string RaisonPublicationCompteRequis = "gallery_publish_account_required";
        public const string RaisonPublicationCompteAVerifier = "gallery_publish_verified_account_required";
        public const string RaisonPublicationFermeePourLeCompte = "gallery_publish_account";

        /// <summary>
        /// Local reason codes that RaisonDuRefus maps server refusals onto and that Demander and
        /// forced states store in derniereRaison.
        /// </summary>
        public const string RaisonSoldeInsuffisant = "insufficient_funds";
        public const string RaisonForgeIndisponible = "forge_unavailable";
        public const string RaisonVoeuRefuse = "wish_rejected";

        /// <summary>
        /// Capability names checked through UI2Capabilities when served rights do not decide on
        /// their own.
        /// </summary>
        public const string CapabiliteCreation = "creation";
        public const string CapabiliteGalerie = "gallery";
        public const string CapabilitePublication = "gallery_publish";

        /// <summary>
        /// Read once by ResoudreLeForcageUneFois; a non-empty value forces a demonstration state.
        /// </summary>
        public const string EnvironmentVariable = "SOLVEDEX_UI2_CREATION";
        public const string ForceTag = "UI2_CREATION_FORCE";
        public const string TransitionTag = "UI2_CREATION";
        public const string RefusTag = "UI2_CREATION_TRANSITION_REFUSEE";

        /// <summary>
        /// Minimum trimmed wish length for VoeuSoumettable.
        /// </summary>
        public const int LongueurMinimaleDuVoeu = 4;

        /// <summary>
        /// Extended transport; null until Etendu creates the backend one.
        /// </summary>
        static IAtelierEtendu etendu;
        static UI2CreationContrat.Synthese synthese;
        /// <summary>
        /// Bumped for each summary read and by OublierLAtelier; an answer whose captured generation
        /// is no longer current is dropped.
        /// </summary>
        static int generationDeLaSynthese;
        static int brouillonsStockes;
        /// <summary>
        /// Only one mark batch travels at a time; marks added meanwhile wait in marquesEnAttente.
        /// </summary>
        static bool marquesEnVol;
        /// <summary>
        /// Creation transport; null until Atelier creates the backend one, and reset to null by
        /// ReinitialiserLeModele.
        /// </summary>
        static IAtelier atelier;
        /// <summary>
        /// Bumped when the account is forgotten or the model reset; callbacks that captured an
        /// older value drop their answer, so a previous account's answers never reach the new
        /// model.
        /// </summary>
        static int generationDAffichage;
        /// <summary>
        /// Cached read-only wrapper over dossiers; being a wrapper, it shows later changes to the
        /// list.
        /// </summary>
        static ReadOnlyCollection<Dossier> dossiersEnLecture;
        /// <summary>
        /// Dossier the player opened; DossierEnAvant keeps it in front until it is kept or removed.
        /// </summary>
        static Dossier dossierConsulte;
        /// <summary>
        /// Last served rights; they count for the gate only while compteDesDroits equals the
        /// current account.
        /// </summary>
        static UI2CreationContrat.Droits droits;
        /// <summary>
        /// Guards against overlapping rights reads; cleared in the answer before any other check.
        /// </summary>
        static bool lectureDesDroitsEnVol;
        static bool lectureDeLaFileEnVol;
        /// <summary>
        /// Set when the rights show a paused workshop or a stale-worker reason; cleared, with a
        /// resume to announce, when open rights come back.
        /// </summary>
        static bool pauseVue;
        /// <summary>
        /// Consumed once by ConsommerLaReprise so the reopening is announced a single time.
        /// </summary>
        static bool repriseAAnnoncer;
        /// <summary>
        /// Optional clock override in Unix seconds; null makes MaintenantUnix use the system UTC
        /// clock.
        /// </summary>
        public static Func<double> Horloge;
        static Sujet sujet;
        /// <summary>
        /// Once the player picks a tier, Commencer stops replacing it with a tier they can pay for.
        /// </summary>
        static bool palierChoisiParLeJoueur;
        /// <summary>
        /// Key reserved by Demander for the confirmation step. It is released on cancel or restart
        /// and handed to EmettreLAdmission by Confirmer.
        /// </summary>
        static UI2CreationCommandes.Ordre ordreReserve;
        /// <summary>
        /// Set by a forced state and cleared only when the forced value is unknown or the model is
        /// reset for tests.
        /// </summary>
        static bool horlogeGelee;
        /// <summary>
        /// Makes the environment lookup happen at most once until ResetForTests re-arms it.
        /// </summary>
        static bool forcageResolu;

        /// <summary>
        /// Starts at NonDemandee; OublierLAtelier returns it there.
        /// </summary>
        static EtatDeLecture etatDeLaSynthese = EtatDeLecture.NonDemandee;
        /// <summary>
        /// Ids of finished creations loaded from later pages, in load order and without duplicates.
        /// </summary>
        static readonly List<string> termineesDeLaSuite = new List<string>();
        /// <summary>
        /// Cursor for the next page of finished creations; empty means no more pages.
        /// </summary>
        static string curseurDesTerminees = string.Empty;
        /// <summary>
        /// Drafts, most recently saved first after each summary merge; new local drafts are
        /// inserted at the top.
        /// </summary>
        static readonly List<Brouillon> brouillons = new List<Brouillon>();
        /// <summary>
        /// Draft cap served by the summary; it stays at 20 until one is served, and a served value
        /// of 0 or less also gives 20.
        /// </summary>
        static int limiteDesBrouillons = 20;
        /// <summary>
        /// Caches of ideas and histories by creation id, filled by reads and test hooks and cleared
        /// by OublierLAtelier.
        /// </summary>
        static readonly Dictionary<string, UI2CreationContrat.Idee> idees =
            new Dictionary<string, UI2CreationContrat.Idee>(StringComparer.Ordinal);
        static readonly Dictionary<string, UI2CreationContrat.Histoire> histoires =
            new Dictionary<string, UI2CreationContrat.Histoire>(StringComparer.Ordinal);
        /// <summary>
        /// Marks waiting to be sent, including a batch returned here after a transport failure.
        /// </summary>
        static readonly List<UI2CreationContrat.Marque> marquesEnAttente = new List<UI2CreationContrat.Marque>();
        /// <summary>
        /// Requests by creation id that have not loaded; a successful load removes the entry.
        /// </summary>
        static readonly Dictionary<string, EtatDUnDossierDemande> dossiersDemandes =
            new Dictionary<string, EtatDUnDossierDemande>(StringComparer.Ordinal);
        /// <summary>
        /// Every dossier of the account: served ones, which are found by creation id, and
        /// provisional ones without an id that carry a key.
        /// </summary>
        static readonly List<Dossier> dossiers = new List<Dossier>();
        /// <summary>
        /// Starts at Chargement; Vide is only set after a successful empty list read, never after a
        /// failure.
        /// </summary>
        static EtatDuModele etatDuModele = EtatDuModele.Chargement;
        /// <summary>
        /// Reason shown when the model is Indisponible; cleared when a read can start.
        /// </summary>
        static string raisonDIndisponibilite = string.Empty;
        /// <summary>
        /// Last account passed to SuivreLeCompte.
        /// </summary>
        static string compteDuModele = string.Empty;
        /// <summary>
        /// Account the current rights were read for.
        /// </summary>
        static string compteDesDroits = string.Empty;
        /// <summary>
        /// Positions by creation id from the last successful queue read; emptied on a failed one.
        /// </summary>
        static readonly Dictionary<string, int> positionsDansLaFile =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// -1 while the queue length is unknown.
        /// </summary>
        static int longueurDeLaFile = -1;
        public static readonly Palier[] Paliers = { Palier.Bronze, Palier.Argent, Palier.Or };
        /// <summary>
        /// Step of the request being typed; Confirmation and Refus override the dossier step in
        /// Courante.
        /// </summary>
        static Etape etapeDuBrouillon = Etape.Saisie;
        static Palier palierChoisi = Palier.Bronze;
        /// <summary>
        /// Text of the wish being typed; cleared when a dossier with the same wish turns ready or
        /// is kept.
        /// </summary>
        static string voeuCourant = string.Empty;
        /// <summary>
        /// Category used by Confirmer for an accessory; starts at 'hats'.
        /// </summary>
        static string categorieAccessoire = "hats";
        /// <summary>
        /// Last refusal reason of the typing flow, shown in the Refus step.
        /// </summary>
        static string derniereRaison = string.Empty;

        /// <summary>
        /// Raised by Publier after every published change, synchronously, before Publier returns.
        /// </summary>
        public static event Action Change;
        /// <summary>
        /// Incremented by each Publier, so a view can compare values to know whether to redraw.
        /// </summary>
        public static int Revision { get; private set; }

        /// <summary>
        /// Created on first read; setting null makes the next read create a backend transport
        /// again.
        /// </summary>
        public static IAtelierEtendu Etendu
        {
            get { return etendu ?? (etendu = new AtelierEtenduDuBackend()); }
            set
            {
                etendu = value;
                Debug.Log("[BBBUI2] " + AtelierEtenduTag + " transport=" +
                    (value == null ? "(defaut)" : value.GetType().Name));
            }
        }

        /// <summary>
        /// Extended-workshop paths are used only when rights were read for the current account and
        /// advertise the extended workshop. Otherwise drafts stay local and sending goes through
        /// direct admission.
        /// </summary>
        public static bool ContratDeLAtelierServi
        {
            get { return DroitsServisPourLeCompte && Droits.atelierEtendu; }
        }

        /// <summary>
        /// EnCours while a read is in flight, which also blocks another summary read.
        /// </summary>
        public static EtatDeLecture EtatDeLaSynthese { get { return etatDeLaSynthese; } }
        public static UI2CreationContrat.Synthese Synthese { get { return synthese; } }
        /// <summary>
        /// True while a cursor for further finished creations is held.
        /// </summary>
        public static bool TermineesOntUneSuite { get { return curseurDesTerminees.Length > 0; } }
        public static IList<string> TermineesDeLaSuite { get { return termineesDeLaSuite; } }
        public static IList<Brouillon> Brouillons { get { return brouillons; } }
        public static int LimiteDesBrouillonsServie { get { return limiteDesBrouillons; } }
        public static int BrouillonsStockes { get { return brouillonsStockes; } }
        /// <summary>
        /// Linear ordinal lookup by draft id; null when the draft is not held.
        /// </summary>
        public static Brouillon BrouillonDe(string brouillonId)
        {
            for (int i = 0; i < brouillons.Count; i++)
                if (string.Equals(brouillons[i].id, brouillonId, StringComparison.Ordinal))
                    return brouillons[i];
            return null;
        }

        /// <summary>
        /// La synthèse de l'atelier étendu. L'échec d'une lecture n'est pas un
        /// atelier vide. Sans le contrat de l'atelier étendu, le chemin ancien
        /// reprend la main.
        /// </summary>
        public static void RelireLaSynthese()
        {
            // Without the contract the summary is marked NonServie and the plain dossier list is
            // reread instead.
            if (!ContratDeLAtelierServi)
            {
                etatDeLaSynthese = EtatDeLecture.NonServie;
                Reprendre();
                return;
            }
            // A summary read already in flight absorbs this request.
            if (etatDeLaSynthese == EtatDeLecture.EnCours) return;
            etatDeLaSynthese = EtatDeLecture.EnCours;
            // The generation and account captured here let the answer be dropped after
            // OublierLAtelier or an account change.
            int generation = ++generationDeLaSynthese;
            string compte = Compte;
            Etendu.LireLaSynthese(reponse =>
            {
                // A dropped answer leaves etatDeLaSynthese at EnCours; OublierLAtelier resets it
                // on the generation path.
                if (generation != generationDeLaSynthese ||
                    !string.Equals(compte, Compte, StringComparison.Ordinal))
                    return;
                UI2CreationContrat.Synthese tenue;
                string motif;
                // A lost answer, a refusal or an unparsable body records Echec and keeps the
                // previous summary and dossiers, so a failed read never looks like an empty
                // workshop.
                if (!reponse.succes || !UI2CreationContrat.LireLaSynthese(reponse.corps, out tenue, out motif))
                {
                    etatDeLaSynthese = EtatDeLecture.Echec;
                    Debug.LogWarning("[BBBUI2] UI2_ATELIER_DONNEES synthese echec=" +
                        (reponse.succes ? "corps" : reponse.transport ? "transport" : reponse.refus));
                    Publier("synthese echec");
                    return;
                }
                // The summary is kept whole so its sections can be shown as served.
                synthese = tenue;
                etatDeLaSynthese = EtatDeLecture.Prete;
                // Each section's dossiers are merged as snapshots into the shared dossier list;
                // older revisions are discarded by AppliquerLInstantane.
                AppliquerLaRubrique(tenue.aTonTour);
                AppliquerLaRubrique(tenue.enCours);
                AppliquerLaRubrique(tenue.terminees);
                // A fresh summary restarts the pagination of finished creations from its own
                // cursor.
                termineesDeLaSuite.Clear();
                curseurDesTerminees = tenue.terminees.curseurSuivant ?? string.Empty;
                // Example: a served limit of 0 gives 20; a served limit of 5 gives 5.
                limiteDesBrouillons = tenue.brouillons.limite > 0 ? tenue.brouillons.limite : 20;
                brouillonsStockes = tenue.brouillons.stockes;
                // Drafts that are being sent are served within the in-progress section and merged
                // after the saved ones.
                AppliquerLesBrouillonsServis(tenue.brouillons.brouillons, tenue.enCours.envois);
                Publier("synthese lue");
            });
        }

        /// <summary>
        /// Unserved sections, or sections without a dossier array, change nothing.
        /// </summary>
        static void AppliquerLaRubrique(UI2CreationContrat.RubriqueServie rubrique)
        {
            if (!rubrique.servie || rubrique.dossiers == null) return;
            for (int i = 0; i < rubrique.dossiers.Length; i++)
                AppliquerLInstantane(rubrique.dossiers[i]);
        }

        /// <summary>
        /// Reads the next page of finished creations, or answers false at once when the contract is
        /// absent or no cursor remains. An account change drops the answer without calling fini.
        /// </summary>
        public static void LireLaSuiteDesTerminees(Action<bool> fini)
        {
            if (!ContratDeLAtelierServi || curseurDesTerminees.Length == 0)
            {
                if (fini != null) fini(false);
                return;
            }
            string compte = Compte;
            Etendu.LireLaRubrique(
                UI2CreationContrat.Rubrique.Terminees, curseurDesTerminees,
                reponse =>
                {
                    // Only the account is checked here; the summary generation is not captured.
                    if (!string.Equals(compte, Compte, StringComparison.Ordinal)) return;
                    UI2CreationContrat.RubriqueServie tenue = default(UI2CreationContrat.RubriqueServie);
                    string motif;
                    bool utile = reponse.succes &&
                        UI2CreationContrat.LireUneRubriqueServie(reponse.corps, false, out tenue, out motif);
                    if (utile)
                    {
                        for (int i = 0; i < tenue.dossiers.Length; i++)
                        {
                            AppliquerLInstantane(tenue.dossiers[i]);
                            if (!termineesDeLaSuite.Contains(tenue.dossiers[i].creationId))
                                termineesDeLaSuite.Add(tenue.dossiers[i].creationId);
                        }
                        // The cursor advances only on a usable page, so a failed read can be
                        // retried with the same cursor.
                        curseurDesTerminees = tenue.curseurSuivant ?? string.Empty;
                        Publier("suite des terminees");
                    }
                    // fini reports whether the page was usable, not whether it held new creations.
                    if (fini != null) fini(utile);
                });
        }

        /// <summary>
        /// Merges saved drafts, then drafts being sent, and sorts by save time, newest first.
        /// Drafts deleted elsewhere are only removed when the saved list itself was served.
        /// </summary>
        static void AppliquerLesBrouillonsServis(UI2CreationContrat.Brouillon[] servis,
            UI2CreationContrat.Brouillon[] envois)
        {
            if (servis != null)
            {
                for (int i = 0; i < servis.Length; i++)
                    AppliquerUnBrouillonServi(servis[i]);
                // Un brouillon connu du serveur, absent des deux ensembles et
                // sans modification locale, a été retiré ailleurs.
                for (int i = brouillons.Count - 1; i >= 0; i--)
                {
                    Brouillon brouillon = brouillons[i];
                    // Only server-known drafts in edition are candidates for removal; local-only
                    // drafts and drafts being sent stay.
                    if (!brouillon.ConnuDuServeur || brouillon.etat != UI2CreationContrat.EtatDeBrouillon.Edition) continue;
                    bool present = false;
                    for (int j = 0; j < servis.Length && !present; j++)
                        present = string.Equals(servis[j].id, brouillon.id, StringComparison.Ordinal);
                    for (int j = 0; envois != null && j < envois.Length && !present; j++)
                        present = string.Equals(envois[j].id, brouillon.id, StringComparison.Ordinal);
                    // A draft with unsaved local edits is kept even when the server no longer
                    // lists it.
                    if (!present && !brouillon.Modifie) brouillons.RemoveAt(i);
                }
            }
            // Sent drafts are merged after the removal pass, so a draft that moved from saved to
            // being sent is found present and kept.
            if (envois != null)
                for (int i = 0; i < envois.Length; i++)
                    AppliquerUnBrouillonServi(envois[i]);
            // Sorted by sauveLe descending; a local draft never saved keeps the default time and
            // sinks to the end.
            brouillons.Sort((a, b) => b.sauveLe.CompareTo(a.sauveLe));
        }

        /// <summary>
        /// Merges one served draft, creating it when unknown, and never overwrites unsaved player
        /// content. An unserved entry is ignored and returns null.
        /// </summary>
        static Brouillon AppliquerUnBrouillonServi(UI2CreationContrat.Brouillon servi)
        {
            if (!servi.servi) return null;
            Brouillon vise = BrouillonDe(servi.id);
            // A draft first seen here starts from the served content.
            if (vise == null)
            {
                vise = new Brouillon { id = servi.id,
                    contenu = servi.contenu };
                brouillons.Add(vise);
            }
            // Une version plus récente du compte qui diffère de la saisie locale
            // non enregistrée est rangée à part: les deux versions se présentent.
            if (vise.Modifie && vise.etat == UI2CreationContrat.EtatDeBrouillon.Edition &&
                    servi.etat == UI2CreationContrat.EtatDeBrouillon.Edition &&
                    servi.revision > vise.revision &&
                    !servi.contenu.MemeContenu(vise.contenu) &&
                    !servi.contenu.MemeContenu(vise.contenuAcquitte) &&
                    !(vise.sauvegardeEnVol && servi.contenu.MemeContenu(vise.contenuEnVol)))
                vise.versionDuCompte = new VersionDuCompte { rangee = true,
                    contenu = servi.contenu, revision = servi.revision, sauveeLe = servi.sauveLe };
            else
            {
                // La modification du joueur n'est jamais effacée; la copie
                // acquittée monte quand le serveur acquitte au moins cette révision.
                if (!vise.Modifie) vise.contenu = servi.contenu;
                // The acknowledged copy only moves forward: local revision 5 and served revision 4
                // keep 5 and the current acknowledged content.
                if (servi.revision >= vise.revision)
                {
                    vise.revision = servi.revision;
                    vise.contenuAcquitte = servi.contenu;
                }
            }
            // Lifecycle, expiry, branch, send and last refusal always follow the server, whatever
            // happened to the content.
            vise.etat = servi.etat;
            vise.expireServi = true;
            vise.expireLe = servi.expireLe;
            vise.sauveLe = servi.sauveLe;
            vise.branche = servi.branche;
            vise.envoi = servi.envoi;
            vise.dernierRefus = servi.dernierRefus;
            // The created id is only taken when the send record is served.
            vise.creationIdEnvoye = servi.envoi.servi ? (servi.envoi.creationId ?? string.Empty) : string.Empty;
            // A draft being sent is frozen; an open branch or a held version is a conflict; an
            // unmodified draft is saved unless a save is in flight. Any other case leaves the
            // state as it was.
            if (servi.etat == UI2CreationContrat.EtatDeBrouillon.Envoi)
                vise.enregistrement = EtatDEnregistrement.Fige;
            else if ((servi.branche.servie && servi.branche.ouverte) || vise.versionDuCompte.rangee)
                vise.enregistrement = EtatDEnregistrement.Conflit;
            else if (!vise.Modifie && vise.enregistrement != EtatDEnregistrement.Enregistrement)
                vise.enregistrement = EtatDEnregistrement.Enregistre;
            return vise;
        }

        /// <summary>
        /// Crée une carte locale. Rien n'est envoyé tant que le joueur ne la
        /// sauvegarde pas.
        /// </summary>
        public static Brouillon NouveauBrouillon(UI2CreationContrat.ContenuDeBrouillon contenu,
            string repriseDe)
        {
            // The id is generated locally, so a draft has a stable identity before any save;
            // inserting at 0 puts it first in the list.
            Brouillon cree = new Brouillon { id = UI2CreationContrat.NouvelIdentifiantDeBrouillon(),
                contenu = contenu, repriseDe = repriseDe ?? string.Empty,
                enregistrement = EtatDEnregistrement.Local };
            // Nothing is sent: the draft stays Local until SauverLeBrouillon.
            brouillons.Insert(0, cree);
            return cree;
        }

        /// <summary>
        /// Edits only drafts in edition; those in any other lifecycle state are ignored.
        /// </summary>
        public static void ModifierLeBrouillon(Brouillon brouillon,
            UI2CreationContrat.ContenuDeBrouillon contenu)
        {
            if (brouillon == null || brouillon.etat != UI2CreationContrat.EtatDeBrouillon.Edition)
                return;
            brouillon.contenu = contenu;
            // A saved draft falls back to Local so unsaved changes show. Other states such as
            // conflict, saving or limit are kept, since they still describe the draft.
            if (brouillon.enregistrement == EtatDEnregistrement.Enregistre)
                brouillon.enregistrement = EtatDEnregistrement.Local;
        }

        /// <summary>
        /// Save steps run in order: edition check, contract check, in-flight coalescing, conflict
        /// hold, rate-limit wait, no-op when nothing changed, and then the request. The sent
        /// content is captured in contenuEnVol so a concurrent echo is recognised.
        /// </summary>
        public static void SauverLeBrouillon(Brouillon brouillon)
        {
            if (brouillon == null ||
                brouillon.etat != UI2CreationContrat.EtatDeBrouillon.Edition) return;
            // Without the contract drafts stay on the device only.
            if (!ContratDeLAtelierServi)
            {
                brouillon.enregistrement = EtatDEnregistrement.Local;
                return;
            }
            // An overlapping save is folded into one follow-up save after the current answer.
            if (brouillon.sauvegardeEnVol)
            {
                brouillon.resauvegarderALArrivee = true;
                return;
            }
            // A draft with two versions is never saved over; the player must resolve it first.
            if (brouillon.EnConflit)
            {
                if (brouillon.enregistrement != EtatDEnregistrement.Conflit)
                {
                    brouillon.enregistrement = EtatDEnregistrement.Conflit;
                    Publier("brouillon deux versions");
                }
                return;
            }
            // Still inside a rate-limit window, so the save waits and shows as saving; Publier
            // only runs when the state actually changes.
            if (brouillon.reessaiA >= 0 && MaintenantUnix() < brouillon.reessaiA)
            {
                if (brouillon.enregistrement != EtatDEnregistrement.Enregistrement)
                {
                    brouillon.enregistrement = EtatDEnregistrement.Enregistrement;
                    Publier("brouillon differe");
                }
                return;
            }
            // The window has passed, so the deferral is cleared before sending.
            brouillon.reessaiA = -1;
            // Nothing to send: the server already holds exactly this content at this revision.
            if (brouillon.ConnuDuServeur && !brouillon.Modifie)
            {
                brouillon.enregistrement = EtatDEnregistrement.Enregistre;
                Publier("brouillon deja enregistre");
                return;
            }
            // The in-flight flag is set and any pending re-save request is cleared, since this
            // request carries the latest content.
            brouillon.sauvegardeEnVol = true;
            brouillon.resauvegarderALArrivee = false;
            brouillon.contenuEnVol = brouillon.contenu;
            // Example: a draft acknowledged at revision 3 is sent with expected revision 3, and
            // the answer is expected at 4.
            brouillon.revisionVisee = brouillon.revision + 1;
            brouillon.enregistrement = EtatDEnregistrement.Enregistrement;
            // The account is captured so an answer arriving after a sign-out is ignored.
            string compte = Compte;
            Publier("brouillon enregistrement");
            // The expected revision is the last acknowledged one, so a save made meanwhile on
            // another device is refused as a conflict.
            Etendu.SauverLeBrouillon(
                brouillon.id, brouillon.contenuEnVol, brouillon.revision, reponse =>
                {
                    // Cleared before the account check, so a dropped answer does not leave the
                    // draft blocked in flight.
                    brouillon.sauvegardeEnVol = false;
                    if (!string.Equals(compte, Compte, StringComparison.Ordinal)) return;
                    TraiterLaSauvegarde(brouillon, reponse);
                    // Une retouche pendant le vol repart, sauf sur un arrêt réel
                    // (conflit, plafond, échéance).
                    if (brouillon.resauvegarderALArrivee &&
                        brouillon.etat == UI2CreationContrat.EtatDeBrouillon.Edition &&
                        brouillon.enregistrement != EtatDEnregistrement.Conflit &&
                        brouillon.enregistrement != EtatDEnregistrement.Limite &&
                        brouillon.enregistrement != EtatDEnregistrement.Echu)
                        SauverLeBrouillon(brouillon);
                    else
                        Publier("brouillon " + brouillon.enregistrement);
                });
        }

        /// <summary>
        /// Returns true once the send deferral has elapsed and clears it, so a caller retries the
        /// send once per deferral; false while waiting or when there is no deferral.
        /// </summary>
        public static bool EnvoiDiffereDu(Brouillon brouillon)
        {
            if (brouillon == null || brouillon.envoiReessaiA < 0 ||
                MaintenantUnix() < brouillon.envoiReessaiA) return false;
            brouillon.envoiReessaiA = -1;
            return true;
        }

        /// <summary>
        /// Drops every send deferral at once; null entries are skipped.
        /// </summary>
        public static void AnnulerLesEnvoisDifferes()
        {
            for (int i = 0; i < brouillons.Count; i++)
                if (brouillons[i] != null) brouillons[i].envoiReessaiA = -1;
        }

        /// <summary>
        /// Restarts each rate-limited save whose time has come. Drafts with a save in flight are
        /// left for their own answer, and the clock is read at most once, only when some draft is
        /// deferred.
        /// </summary>
        public static void ReprendreLesSauvegardesDifferees()
        {
            if (brouillons.Count == 0) return;
            // -1 means the clock has not been read yet in this pass.
            double maintenant = -1;
            for (int i = 0; i < brouillons.Count; i++)
            {
                Brouillon brouillon = brouillons[i];
                // Null entries, drafts without a deferral and drafts with a save in flight are
                // skipped.
                if (brouillon == null || brouillon.reessaiA < 0 ||
                    brouillon.sauvegardeEnVol) continue;
                if (maintenant < 0) maintenant = MaintenantUnix();
                if (maintenant < brouillon.reessaiA) continue;
                brouillon.reessaiA = -1;
                SauverLeBrouillon(brouillon);
            }
        }

        /// <summary>
        /// Interprets a save answer. A lost answer leaves the draft unsaved but keeps its content;
        /// a success adopts the served metadata; refusals are mapped by code to conflict, deferral,
        /// limit, expiry or frozen.
        /// </summary>
        static void TraiterLaSauvegarde(Brouillon brouillon, UI2BackendClient.ReponseDAtelier reponse)
        {
            // Lost answer: content and acknowledged revision are untouched, so saving again sends
            // the same expected revision.
            if (reponse.transport)
            {
                brouillon.enregistrement = EtatDEnregistrement.NonEnregistre;
                return;
            }
            // A success whose body does not parse is logged and counts as not saved.
            if (reponse.succes)
            {
                UI2CreationContrat.Brouillon verse;
                string motif;
                if (!UI2CreationContrat.LireUnBrouillon(reponse.corps, out verse, out motif))
                {
                    UI2LectureStricte.Journaliser("brouillon", motif);
                    brouillon.enregistrement = EtatDEnregistrement.NonEnregistre;
                    return;
                }
                // The save is accepted when the server reached the expected revision or holds
                // exactly the local content. If the player edited again during the flight, the
                // served content differs from contenu and the state returns to Local. Example:
                // sent at 3 expecting 4, an answer at 4 with unchanged local content gives
                // Enregistre.
                bool accepte = verse.revision == brouillon.revisionVisee ||
                    verse.contenu.MemeContenu(brouillon.contenu);
                // The revision never goes backwards, even when an older answer arrives.
                brouillon.revision = Math.Max(brouillon.revision, verse.revision);
                // The served content becomes the acknowledged copy; the edited content is left as
                // the player has it.
                brouillon.contenuAcquitte = verse.contenu;
                brouillon.etat = verse.etat;
                brouillon.expireServi = true;
                brouillon.expireLe = verse.expireLe;
                brouillon.sauveLe = verse.sauveLe;
                brouillon.branche = verse.branche;
                brouillon.dernierRefus = verse.dernierRefus;
                // Both conditions are needed: acceptance alone would hide edits made during the
                // flight.
                brouillon.enregistrement = accepte && verse.contenu.MemeContenu(brouillon.contenu)
                    ? EtatDEnregistrement.Enregistre : EtatDEnregistrement.Local;
                return;
            }
            // A null refusal falls to the default case.
            string code = reponse.refus ?? string.Empty;
            switch (code)
            {
                // Both codes mean another version won; the draft keeps the player's content and
                // shows two versions.
                case "creation_draft_revision_conflict":
                case "creation_draft_conflict_open":
                    UI2CreationContrat.Brouillon tenantDuServeur;
                    bool toleres = UI2CreationContrat.LireLeBrouillonDuRefus(reponse.corps, out tenantDuServeur);
                    // Le refus porte la version complète du serveur; un contenu
                    // absent ou hors contrat reste un conflit sec.
                    if (toleres)
                    {
                        brouillon.revision = tenantDuServeur.revision;
                        brouillon.contenuAcquitte = tenantDuServeur.contenu;
                        brouillon.branche = tenantDuServeur.branche;
                        brouillon.expireServi = true;
                        brouillon.expireLe = tenantDuServeur.expireLe;
                        brouillon.sauveLe = tenantDuServeur.sauveLe;
                    }
                    // The draft is in conflict whether or not the refusal carried the server
                    // version.
                    brouillon.enregistrement = EtatDEnregistrement.Conflit;
                    break;
                case "creation_draft_rate_limited":
                    // Retry no sooner than one second later: a served wait of 0 becomes 1.
                    // ReprendreLesSauvegardesDifferees restarts the save when due.
                    brouillon.reessaiA = MaintenantUnix() + Math.Max(1, reponse.attenteSecondes);
                    brouillon.enregistrement = EtatDEnregistrement.Enregistrement;
                    break;
                case "creation_draft_limit_reached":
                    // Limit and expiry stop re-saving: the answer handler in SauverLeBrouillon
                    // does not chain another save.
                    brouillon.enregistrement = EtatDEnregistrement.Limite;
                    break;
                case "creation_draft_expired":
                    brouillon.enregistrement = EtatDEnregistrement.Echu;
                    break;
                // The draft is already being sent or was sent; its sealed version is merged when
                // the refusal carries one, and the draft stays frozen either way.
                case "creation_draft_submission_pending":
                case "creation_draft_already_submitted":
                    UI2CreationContrat.Brouillon scelle;
                    if (UI2CreationContrat.LireLeBrouillonDuRefus(reponse.corps, out scelle))
                        AppliquerUnBrouillonServi(scelle);
                    brouillon.enregistrement = EtatDEnregistrement.Fige;
                    break;
                // Unknown refusals leave the draft unsaved without blocking a later save.
                default:
                    brouillon.enregistrement = EtatDEnregistrement.NonEnregistre;
                    break;
            }
        }

        /// <summary>
        /// Settles a draft with two versions. Without an open server branch the choice is made on
        /// the device; with one, the server resolves and its answer is merged. fini reports whether
        /// the draft is out of conflict afterwards.
        /// </summary>
        public static void ResoudreLeConflit(Brouillon brouillon, bool versionDeLAppareil,
            Action<bool> fini)
        {
            // Without a draft or the contract, nothing happens and fini gets false.
            if (brouillon == null || !ContratDeLAtelierServi)
            { if (fini != null) fini(false); return; }
            // The previous refusal is cleared so the view shows only this attempt's outcome.
            brouillon.refusDeResolution = string.Empty;
            // Device-side resolution: the account version is the one held aside, or else the last
            // acknowledged content taken as if held.
            if (!brouillon.branche.servie || !brouillon.branche.ouverte)
            {
                VersionDuCompte compte = brouillon.versionDuCompte.rangee
                    ? brouillon.versionDuCompte
                    : new VersionDuCompte { rangee = true, contenu = brouillon.contenuAcquitte,
                        revision = brouillon.revision, sauveeLe = brouillon.sauveLe };
                // The held version is consumed; the revision never goes backwards and the
                // acknowledged copy becomes the account version.
                brouillon.versionDuCompte = default(VersionDuCompte);
                brouillon.revision = Math.Max(brouillon.revision, compte.revision);
                brouillon.contenuAcquitte = compte.contenu;
                brouillon.sauveLe = compte.sauveeLe;
                // Keeping the account version adopts it and counts as saved. Keeping the device
                // version marks it Local and saves it against the newer acknowledged revision.
                if (!versionDeLAppareil)
                {
                    brouillon.contenu = compte.contenu;
                    brouillon.enregistrement = EtatDEnregistrement.Enregistre;
                    Publier("brouillon conflit resolu=compte");
                }
                else
                {
                    brouillon.enregistrement = EtatDEnregistrement.Local;
                    SauverLeBrouillon(brouillon);
                }
                if (fini != null) fini(true);
                return;
            }
            // The device content before the call is kept so it can survive as a separate draft if
            // the resolution replaces it.
            UI2CreationContrat.ContenuDeBrouillon copieLocale = brouillon.contenu;
            // Only the account is checked in the answer; the draft reference is captured directly.
            string compteCourant = Compte;
            Etendu.ResoudreLeBrouillon(
                brouillon.id, brouillon.revision, brouillon.revisionDeBrancheVue, versionDeLAppareil,
                reponse =>
                {
                    // An answer for another account leaves fini uncalled.
                    if (!string.Equals(compteCourant, Compte, StringComparison.Ordinal)) return;
                    UI2CreationContrat.Brouillon verse = default(UI2CreationContrat.Brouillon);
                    string motif;
                    bool accepte = reponse.succes && UI2CreationContrat.LireUnBrouillon(reponse.corps, out verse, out motif);
                    // An accepted resolution replaces the draft wholesale, then keeps the device
                    // copy when neither resulting version matches it.
                    if (accepte) { AdopterLeBrouillonTranche(brouillon, verse); GarderLaCopieLocale(brouillon, copieLocale); }
                    else if (!reponse.transport &&
                             UI2CreationContrat.LireLeBrouillonDuRefus(reponse.corps, out verse))
                    {
                        // A refusal that still reports an open branch refreshes the server side
                        // and leaves the draft in conflict for another try.
                        if (verse.branche.servie && verse.branche.ouverte)
                        {
                            brouillon.revision = verse.revision;
                            brouillon.contenuAcquitte = verse.contenu;
                            brouillon.branche = verse.branche;
                            brouillon.expireServi = true;
                            brouillon.expireLe = verse.expireLe;
                            brouillon.sauveLe = verse.sauveLe;
                            brouillon.enregistrement = EtatDEnregistrement.Conflit;
                        }
                        else { AdopterLeBrouillonTranche(brouillon, verse); GarderLaCopieLocale(brouillon, copieLocale); }
                    }
                    // The refusal reason is recorded for any non-accepted answer, including one
                    // whose body still let the draft be adopted.
                    if (!accepte) brouillon.refusDeResolution = reponse.transport ?
                        "transport" : (reponse.refus ?? string.Empty);
                    Publier("brouillon conflit resolu=" + accepte);
                    // True when the draft left conflict, which can also happen after a refusal
                    // whose draft had no open branch.
                    if (fini != null) fini(!brouillon.EnConflit);
                });
        }

        /// <summary>
        /// Makes the served draft the whole truth: both copies, revision, branch and expiry. It
        /// clears any held version and branch revision and marks the draft saved.
        /// </summary>
        static void AdopterLeBrouillonTranche(Brouillon brouillon, UI2CreationContrat.Brouillon servi)
        {
            brouillon.contenu = servi.contenu;
            brouillon.contenuAcquitte = servi.contenu;
            brouillon.revision = servi.revision;
            brouillon.branche = servi.branche;
            brouillon.expireServi = true;
            brouillon.expireLe = servi.expireLe;
            brouillon.sauveLe = servi.sauveLe;
            // Clearing the held version is what ends EnConflit when the branch is also closed.
            brouillon.versionDuCompte = default(VersionDuCompte);
            brouillon.revisionDeBrancheVue = 0;
            brouillon.enregistrement = EtatDEnregistrement.Enregistre;
        }

        /// <summary>
        /// Saves the pre-resolution device content as a new draft unless it equals the adopted
        /// content or the served branch content, so a resolution never silently drops the player's
        /// text.
        /// </summary>
        static void GarderLaCopieLocale(Brouillon brouillon,
            UI2CreationContrat.ContenuDeBrouillon copieLocale)
        {
            // Comparison uses MemeContenu, not reference equality.
            if (copieLocale.MemeContenu(brouillon.contenu) ||
                (brouillon.branche.servie && copieLocale.MemeContenu(brouillon.branche.contenu))) return;
            Brouillon copie = NouveauBrouillon(copieLocale, brouillon.repriseDe);
            Publier("brouillon copie locale gardee");
            SauverLeBrouillon(copie);
        }

        /// <summary>
        /// Drafts unknown to the server, or any draft when the contract is absent, are removed on
        /// the device at once. Otherwise deletion is requested at the acknowledged revision; a 404
        /// counts as deleted, and any other failure keeps the draft and passes the refusal code to
        /// fini.
        /// </summary>
        public static void SupprimerLeBrouillon(Brouillon brouillon,
            Action<bool, string> fini)
        {
            if (brouillon == null)
            { if (fini != null) fini(false, string.Empty); return; }
            // fini(true) arrives before this method returns on the local path.
            if (!brouillon.ConnuDuServeur || !ContratDeLAtelierServi)
            {
                brouillons.Remove(brouillon);
                Publier("brouillon supprime local");
                if (fini != null) fini(true, string.Empty);
                return;
            }
            string compte = Compte;
            Etendu.SupprimerLeBrouillon(
                brouillon.id, brouillon.revision, reponse =>
                {
                    if (!string.Equals(compte, Compte, StringComparison.Ordinal)) return;
                    // Already gone on the server is treated as success.
                    bool supprime = reponse.succes || reponse.statut == 404;
                    if (supprime) brouillons.Remove(brouillon);
                    Publier("brouillon supprime=" + supprime);
                    if (fini != null) fini(supprime, reponse.refus ?? string.Empty);
                });
        }

        /// <summary>
        /// Counts served, non-terminal dossiers of the tier whose reservation is held, and returns
        /// the larger of that count and the wallet's reserved tokens, so whichever source knows
        /// more reservations wins. Example: one live A dossier but two reserved A tokens gives 2.
        /// </summary>
        public static int ReservationsActives(Palier palier)
        {
            string lettre = Lettre(palier);
            int actives = 0;
            for (int i = 0; i < dossiers.Count; i++)
            {
                Dossier dossier = dossiers[i];
                if (dossier.instantane.servi &&
                    dossier.instantane.reservation.etat == UI2CreationContrat.EtatDeReservation.Reservee &&
                    !UI2CreationContrat.PhaseTerminale(dossier.instantane.phase) &&
                    string.Equals(dossier.instantane.reservation.tier, lettre, StringComparison.Ordinal))
                    actives++;
            }
            // Taking the maximum means a dossier not yet listed still counts through the wallet,
            // and a wallet not yet reread still counts through the dossiers.
            return Math.Max(actives, JetonsReserves(palier));
        }

        /// <summary>
        /// Porte optimiste et tout entière locale : aucun appel réseau. Le
        /// serveur reste l'arbitre final.
        /// </summary>
        public static string RaisonLocaleDeRefus(Demande demande)
        {
            // The gate reason is computed first but returned after the pause and closed checks, so
            // those two specific terms take precedence.
            string serveur = RefusDeLaPorte();
            if (DroitsServisPourLeCompte && droits.atelier == UI2CreationContrat.EtatDAtelier.EnPause)
                return "ui2_at_envois_fermes_pause";
            if (DroitsServisPourLeCompte && droits.atelier == UI2CreationContrat.EtatDAtelier.Ferme)
                return "ui2_at_atelier_ferme";
            // A gate refusal is turned into a display term, told whether the served rights are
            // closed.
            if (serveur.Length > 0) return UI2AtelierPresentation.TermeDeLaPorte(
                serveur, DroitsServisPourLeCompte && !droits.ouverts);
            // An accessory needs its category's slot open in the served rights; without served
            // rights every slot is open.
            if (demande.sujet == Sujet.Accessoire && !EmplacementOuvert(demande.categorie))
                return "ui2_at_refus_choix";
            // Two held reservations in the requested tier block a new request.
            if (ReservationsActives(demande.palier) >= 2) return "ui2_at_deux_reservations";
            // At least one available token of the tier is needed.
            if (!PeutPayer(demande.palier)) return "ui2_at_solde_insuffisant";
            string idee = (demande.idee ?? string.Empty).Trim();
            // The trimmed wish must be 4 characters or more and within the tier's maximum from the
            // rights; '  abc ' trims to 3 and is refused.
            if (idee.Length < 4 || idee.Length > LongueurMaximaleDuVoeu(demande.palier))
                return "ui2_at_refus_texte";
            return string.Empty;
        }

        /// <summary>
        /// Envoie la demande, par le brouillon enregistré quand l'atelier
        /// étendu est servi, sinon par l'admission. Un transport perdu reste
        /// pendant sous sa clef, pour une vérification ultérieure.
        /// </summary>
        public static bool EnvoyerLaDemande(Brouillon brouillon, Demande demande,
            Action<ResultatDEnvoi> fini)
        {
            // A local refusal answers at once without a key or request and returns false.
            string refus = RaisonLocaleDeRefus(demande);
            if (refus.Length > 0)
            {
                if (fini != null) fini(new ResultatDEnvoi { issue = IssueDEnvoi.Refusee,
                    code = refus, local = true });
                return false;
            }
            // With the contract, only a saved, unmodified, conflict-free draft in edition can be
            // sent. Without the contract the request goes through direct admission, with or
            // without a draft.
            bool parBrouillonServi = brouillon != null && ContratDeLAtelierServi &&
                brouillon.ConnuDuServeur && !brouillon.Modifie &&
                !brouillon.EnConflit && brouillon.etat == UI2CreationContrat.EtatDeBrouillon.Edition;
            // Contract served but the draft is not ready: refuse locally, naming two versions when
            // that is the reason.
            if (ContratDeLAtelierServi && !parBrouillonServi)
            {
                if (fini != null) fini(new ResultatDEnvoi { issue = IssueDEnvoi.Refusee,
                    code = brouillon != null && brouillon.EnConflit ? "ui2_at_deux_versions" : "ui2_at_refus_non_enregistre",
                    local = true });
                return false;
            }
            UI2CreationCommandes.Ordre ordre;
            string raison;
            // A key is persisted before any request so a lost answer can be verified later;
            // failure to persist aborts the send with a technical refusal.
            if (!UI2CreationCommandes.Poser(Compte, UI2CreationCommandes.Operation.Creation,
                string.Empty, MaintenantUnix(), out ordre, out raison))
            {
                if (fini != null) fini(new ResultatDEnvoi { issue = IssueDEnvoi.Refusee,
                    code = "ui2_at_refus_technique", local = true });
                return false;
            }
            // Le dossier provisoire porte la clef en vol et le voeu.
            Dossier provisoire = new Dossier { palierDemande = demande.palier,
                sujetDemande = demande.sujet, voeu = demande.idee ?? string.Empty,
                nomPrive = demande.nomPrive ?? string.Empty,
                clefEnVol = ordre.clef, operationEnVol = UI2CreationCommandes.Operation.Creation };
            // The provisional dossier has no id yet; DossiersActifs counts it and DossierEnAvant
            // can show it.
            dossiers.Add(provisoire);
            // The draft records the key and revision it was sent with, which VerifierLEnvoi reuses
            // for an idempotent replay.
            if (brouillon != null)
                brouillon.envoi = new UI2CreationContrat.EnvoiDeBrouillon {
                    servi = true, cle = ordre.clef, revision = brouillon.revision,
                    debut = DateTime.UtcNow, creationId = string.Empty};
            // The draft leaves edition and is frozen, so edits and saves are ignored until the
            // verdict.
            if (brouillon != null) brouillon.etat = UI2CreationContrat.EtatDeBrouillon.Envoi;
            if (brouillon != null) brouillon.enregistrement = EtatDEnregistrement.Fige;
            // Published before emitting so views see the in-flight state even when the transport
            // answers synchronously.
            Publier("envoi en vol par=" + (parBrouillonServi ? "brouillon" : "admission"));
            string compte = Compte;
            // Written by the brut callback and read by surVerdict when it runs, so it holds the
            // wait reason only if brut ran first.
            string attenteServie = string.Empty;
            if (brouillon != null) brouillon.envoiReessaiA = -1;
            // Both paths share one verdict handler; rejeu false marks a first attempt.
            Action<Reponse> surVerdict = reponse => { TraiterLEnvoi(compte, ordre.clef,
                provisoire, brouillon, demande, reponse, attenteServie, false, fini); };
            // Draft path: the kind is declared to UI2CreationContrat for this draft id before the
            // send; success resets it to false.
            if (parBrouillonServi)
            {
                UI2CreationContrat.DeclarerLeGenreDuBrouillon(brouillon.id,
                    demande.sujet == Sujet.Accessoire);
                // The expected revision is the acknowledged one, which equals the saved content
                // since the draft is unmodified.
                Etendu.EnvoyerLeBrouillon(ordre.clef, brouillon.id, brouillon.revision,
                    surVerdict, brut => { attenteServie = AttenteDuRefus(brut); });
            }
            else Atelier.Admettre(ordre.clef, demande.sujet, demande.categorie,
                    demande.palier, demande.idee, demande.nomPrive, surVerdict);
            // True means a request left; the outcome arrives through fini.
            return true;
        }

        // Le refus de l'envoi peut porter la raison d'attente dans
        // `detail.wait_reason`, lue sur le corps brut.
        static string AttenteDuRefus(UI2BackendClient.ReponseDAtelier brut)
        {
            // Successful answers and empty bodies carry no wait reason.
            if (brut.succes || string.IsNullOrEmpty(brut.corps)) return string.Empty;
            // A body without a detail member, or whose wait_reason is not a string, gives an empty
            // reason.
            string detail = UI2Loadout.ValeurAuPremierNiveau(brut.corps, "detail");
            string reset;
            return detail != null && UI2LectureStricte.TryChaine(
                UI2Loadout.ValeurAuPremierNiveau(detail, "wait_reason"), out reset)
                ? (reset ?? string.Empty) : string.Empty;
        }

        /// <summary>
        /// Shared verdict handling for first sends and replays. Success adopts the served snapshot.
        /// A first rate-limit refusal returns the draft to edition with a send deferral. A lost
        /// answer, idempotency conflict, pending submission or rate-limited replay keeps the key
        /// and leaves the outcome unknown. Any other refusal releases the key and puts the draft
        /// back in edition with the refusal recorded.
        /// </summary>
        static void TraiterLEnvoi(string compte, string clef, Dossier provisoire,
            Brouillon brouillon, Demande demande, Reponse reponse, string attenteServie,
            bool rejeu, Action<ResultatDEnvoi> fini)
        {
            // Cleared first whatever the outcome, so the provisional dossier no longer blocks
            // commands.
            provisoire.clefEnVol = string.Empty;
            // An answer for another account is logged and dropped; fini is not called.
            if (!string.Equals(compte, Compte, StringComparison.Ordinal))
            {
                Debug.LogWarning("[BBBUI2] UI2_ATELIER_DONNEES envoi ignore cause=compte-change");
                return;
            }
            // Success: the key is resolved and the provisional dossier replaced by the served one.
            if (reponse.succes)
            {
                dossiers.Remove(provisoire);
                UI2CreationCommandes.Resoudre(compte, clef);
                // The served dossier takes the player's wish, asked tier and kind from the
                // provisional one, and is put in front.
                Dossier admis = AppliquerLInstantane(reponse.instantane);
                if (admis != null)
                {
                    admis.voeu = provisoire.voeu;
                    // A name the player typed wins; otherwise any served name is kept.
                    admis.nomPrive = provisoire.nomPrive.Length > 0 ? provisoire.nomPrive : admis.nomPrive;
                    admis.palierDemande = demande.palier;
                    admis.sujetDemande = demande.sujet;
                    Consulter(admis);
                }
                // A sent draft leaves the draft list and its declared kind is reset.
                if (brouillon != null)
                {
                    brouillon.etat = UI2CreationContrat.EtatDeBrouillon.Envoye;
                    brouillon.creationIdEnvoye = admis != null ? admis.Identifiant : string.Empty;
                    brouillons.Remove(brouillon);
                    UI2CreationContrat.DeclarerLeGenreDuBrouillon(brouillon.id, false);
                }
                // The model is ready since at least one dossier now exists, and the wallet is
                // reread for the reservation.
                etatDuModele = EtatDuModele.Pret;
                DemanderLaRelectureDuPortefeuille("admission-atelier");
                Publier("envoi admis");
                if (fini != null) fini(new ResultatDEnvoi { issue = IssueDEnvoi.Admise,
                    dossier = admis });
                return;
            }
            // Only a first send is deferred on a rate limit. On a replay the same refusal falls to
            // the next branch and leaves the outcome unknown.
            if (!rejeu && brouillon != null &&
                    reponse.refus == "creation_draft_rate_limited")
            {
                // Le refus de débit n'a pas d'effet: le brouillon garde son
                // texte, l'atelier dit quand repartir.
                dossiers.Remove(provisoire);
                UI2CreationCommandes.Resoudre(compte, clef);
                brouillon.etat = UI2CreationContrat.EtatDeBrouillon.Edition;
                brouillon.envoi = default(UI2CreationContrat.EnvoiDeBrouillon);
                // The draft returns to saved when nothing changed locally, otherwise to Local.
                brouillon.enregistrement = brouillon.ConnuDuServeur && !brouillon.Modifie
                    ? EtatDEnregistrement.Enregistre : EtatDEnregistrement.Local;
                // A served wait of 0 defers by 1 second; 30 defers by 30.
                brouillon.envoiReessaiA = MaintenantUnix() + Math.Max(1, reponse.attenteSecondes);
                Publier("envoi differe raison=debit");
                if (fini != null) fini(new ResultatDEnvoi { issue = IssueDEnvoi.Differee,
                    code = reponse.refus ?? string.Empty, attenteSecondes = Math.Max(1, reponse.attenteSecondes) });
                return;
            }
            // Outcome unknown: the key stays pending so VerifierLEnvoi can replay or reread it.
            if (reponse.transport || reponse.refus == "idempotency_conflict" ||
                reponse.refus == "creation_draft_submission_pending" ||
                (rejeu && reponse.refus == "creation_draft_rate_limited"))
            {
                // The provisional dossier stays, shown as Reprise, with its key recorded for
                // verification.
                provisoire.repriseEnCours = true;
                provisoire.clefDeReprise = clef;
                etatDuModele = EtatDuModele.ErreurRecuperable;
                Publier("envoi sans reponse — verifier par la clef");
                if (fini != null) fini(new ResultatDEnvoi { issue = IssueDEnvoi.Inconnue,
                    dossier = provisoire, code = reponse.refus ?? string.Empty });
                return;
            }
            // Clean refusal: the key is released and the provisional dossier removed.
            dossiers.Remove(provisoire);
            UI2CreationCommandes.Resoudre(compte, clef);
            if (brouillon != null)
            {
                brouillon.etat = UI2CreationContrat.EtatDeBrouillon.Edition;
                brouillon.envoi = default(UI2CreationContrat.EnvoiDeBrouillon);
                // The refusal is stamped with device time so the draft can show it until the
                // server serves its own.
                brouillon.dernierRefus = new UI2CreationContrat.RefusDeBrouillon {
                    servi = true, code = reponse.refus ?? string.Empty, le = DateTime.UtcNow };
                brouillon.enregistrement = brouillon.ConnuDuServeur && !brouillon.Modifie
                    ? EtatDEnregistrement.Enregistre : EtatDEnregistrement.Local;
            }
            // A balance refusal suggests the wallet is stale, so it is reread.
            if (reponse.refus == "creation_insufficient_balance")
                DemanderLaRelectureDuPortefeuille("refus-solde-atelier");
            Publier("envoi refuse raison=" + reponse.refus);
            // attenteServie is passed on only here; the deferred and unknown branches do not carry
            // it.
            if (fini != null) fini(new ResultatDEnvoi { issue = IssueDEnvoi.Refusee,
                code = reponse.refus ?? string.Empty, attenteServie = attenteServie,
                attenteSecondes = reponse.attenteSecondes });
        }

        /// <summary>
        /// Vérifie un envoi resté sans réponse par sa clef : rejeu idempotent
        /// du brouillon quand l'atelier étendu est servi, sinon relecture par
        /// la clef de l'ordre.
        /// </summary>
        public static void VerifierLEnvoi(Dossier provisoire, Brouillon brouillon,
            Action<ResultatDEnvoi> fini)
        {
            // The key comes from the provisional dossier, or else from the draft's recorded send.
            string clef = provisoire != null ? provisoire.clefDeReprise : string.Empty;
            if (string.IsNullOrEmpty(clef) && brouillon != null && brouillon.envoi.servi)
                clef = brouillon.envoi.cle;
            // Without any key the outcome stays unknown and no request is made.
            if (string.IsNullOrEmpty(clef))
            {
                if (fini != null) fini(new ResultatDEnvoi { issue = IssueDEnvoi.Inconnue,
                    dossier = provisoire });
                return;
            }
            // The account is captured so answers for another account are ignored.
            string compte = Compte;
            // Draft path: the same key and recorded revision are sent again, relying on the server
            // to recognise a repeated submission.
            if (brouillon != null && ContratDeLAtelierServi && brouillon.envoi.servi)
            {
                // The kind is taken from the acknowledged content when it carries one, else from
                // the local content, the same rule DemandeDeLEnvoi uses.
                UI2CreationContrat.ContenuDeBrouillon genreApercu = brouillon.contenuAcquitte.genreServi
                    ? brouillon.contenuAcquitte : brouillon.contenu;
                UI2CreationContrat.DeclarerLeGenreDuBrouillon(brouillon.id,
                    genreApercu.genreServi &&
                    genreApercu.genre == UI2CreationContrat.Genre.Accessoire);
                // The request is rebuilt from the draft so the verdict handler can fill a dossier
                // even without a provisional one.
                Demande rejouee = DemandeDeLEnvoi(provisoire, brouillon);
                // No brut callback is passed, so a refusal's wait reason is not read on replays.
                Etendu.EnvoyerLeBrouillon(clef, brouillon.id, brouillon.envoi.revision,
                    reponse =>
                    {
                        // The replay has answered, so the dossier no longer shows as awaiting
                        // verification.
                        if (provisoire != null) provisoire.repriseEnCours = false;
                        Dossier reprise = provisoire;
                        // Without a provisional dossier one is rebuilt from the replayed request,
                        // giving TraiterLEnvoi something to remove or keep.
                        if (reprise == null)
                        {
                            reprise = new Dossier { voeu = rejouee.idee ?? string.Empty,
                                nomPrive = rejouee.nomPrive ?? string.Empty,
                                palierDemande = rejouee.palier,
                                sujetDemande = rejouee.sujet };
                        }
                        // Added only for the same account and only once; TraiterLEnvoi rechecks
                        // the account itself.
                        if (string.Equals(compte, Compte, StringComparison.Ordinal) &&
                            !dossiers.Contains(reprise)) dossiers.Add(reprise);
                        // rejeu true: a rate limit now means unknown rather than deferred.
                        TraiterLEnvoi(compte, clef, reprise, brouillon, rejouee, reponse,
                            string.Empty, true, fini);
                    }, null);
                return;
            }
            // Admission path: only a read by key, no gesture is resent.
            Atelier.RelireParRequete(clef, reponse =>
            {
                if (!string.Equals(compte, Compte, StringComparison.Ordinal)) return;
                // Found: the key is resolved and the served dossier replaces the provisional one,
                // but the wish is not copied across here.
                if (reponse.succes)
                {
                    if (provisoire != null) dossiers.Remove(provisoire);
                    UI2CreationCommandes.Resoudre(compte, clef);
                    Dossier admis = AppliquerLInstantane(reponse.instantane);
                    Publier("envoi verifie admis");
                    if (fini != null) fini(new ResultatDEnvoi { issue = IssueDEnvoi.Admise, dossier = admis });
                    return;
                }
                // Any failure, not found included, leaves the outcome unknown and the key pending.
                Publier("envoi verifie inconnu");
                if (fini != null) fini(new ResultatDEnvoi { issue = IssueDEnvoi.Inconnue,
                    dossier = provisoire, code = reponse.refus });
            });
        }

        /// <summary>
        /// Rebuilds a request from the draft's acknowledged content when it carries a kind, else
        /// from its local content. An unknown tier letter falls back to the provisional dossier's
        /// tier, or Bronze without one.
        /// </summary>
        static Demande DemandeDeLEnvoi(Dossier provisoire, Brouillon brouillon)
        {
            if (brouillon != null)
            {
                // The acknowledged content is preferred because it is what the server holds for
                // this send.
                UI2CreationContrat.ContenuDeBrouillon envoi = brouillon.contenuAcquitte.genreServi
                    ? brouillon.contenuAcquitte : brouillon.contenu;
                return new Demande { sujet = envoi.genreServi && envoi.genre == UI2CreationContrat.Genre.Accessoire ? Sujet.Accessoire : Sujet.Creature,
                    categorie = UI2CreationContrat.CategorieDeLEmplacement(envoi.emplacement),
                    palier = PalierDeLaLettre(envoi.tier, provisoire != null ? provisoire.palierDemande : Palier.Bronze),
                    idee = envoi.idee ?? string.Empty, nomPrive = envoi.nomPrive ?? string.Empty };
            }
            // Without a draft only the provisional dossier can describe the request; its category
            // is unknown and left empty.
            return provisoire != null
                ? new Demande { sujet = provisoire.sujetDemande, categorie = string.Empty,
                    palier = provisoire.palierDemande, idee = provisoire.voeu ?? string.Empty, nomPrive = provisoire.nomPrive ?? string.Empty }
                : default(Demande);
        }

        /// <summary>
        /// Only served entries count as known.
        /// </summary>
        public static bool IdeeConnue(string creationId, out UI2CreationContrat.Idee idee)
        {
            return idees.TryGetValue(creationId ?? string.Empty, out idee) && idee.servie;
        }

        /// <summary>
        /// Studio gifts and unserved dossiers have no idea to read. Without the contract the answer
        /// is only whether a local wish is held. A read idea is cached by creation id and fills an
        /// empty local wish.
        /// </summary>
        public static void LireLIdee(Dossier dossier, Action<bool> fini)
        {
            // fini(false) at once for these cases, without a request.
            if (dossier == null || !dossier.instantane.servi ||
                dossier.instantane.origine == UI2CreationContrat.Origine.CadeauDuStudio)
            {
                if (fini != null) fini(false);
                return;
            }
            string id = dossier.Identifiant;
            // Fallback without the contract: no request is made, and the answer reflects the wish
            // kept on the device.
            if (!ContratDeLAtelierServi)
            {
                if (fini != null) fini(!string.IsNullOrEmpty(dossier.voeu));
                return;
            }
            string compte = Compte;
            Etendu.LireLIdee(id, reponse =>
            {
                if (!string.Equals(compte, Compte, StringComparison.Ordinal)) return;
                UI2CreationContrat.Idee lue = default(UI2CreationContrat.Idee);
                string motif;
                // Usable only when the request succeeded and the body parsed.
                bool utile = reponse.succes && UI2CreationContrat.LireLIdee(reponse.corps, out lue, out motif);
                if (utile)
                {
                    // The cache entry is replaced; the local wish is filled only when empty, so
                    // the player's own text wins.
                    idees[id] = lue;
                    if (string.IsNullOrEmpty(dossier.voeu)) dossier.voeu = lue.contenu.idee;
                    Publier("idee lue");
                }
                if (fini != null) fini(utile);
            });
        }

        /// <summary>
        /// Test hook: places a served history in the cache; unserved or id-less entries are
        /// ignored.
        /// </summary>
        public static void ServirLHistoirePourLesBancs(UI2CreationContrat.Histoire histoire)
        {
            if (histoire.servie && !string.IsNullOrEmpty(histoire.creationId))
                histoires[histoire.creationId] = histoire;
        }

        public static void ServirLIdeePourLesBancs(UI2CreationContrat.Idee idee)
        {
            if (idee.servie && !string.IsNullOrEmpty(idee.creationId))
                idees[idee.creationId] = idee;
        }

        /// <summary>
        /// Only served entries count as known.
        /// </summary>
        public static bool HistoireConnue(string creationId, out UI2CreationContrat.Histoire histoire)
        {
            return histoires.TryGetValue(creationId ?? string.Empty, out histoire) && histoire.servie;
        }

        /// <summary>
        /// With suite true and a held cursor the next page is read and appended; otherwise the
        /// first page is read and replaces the cached history.
        /// </summary>
        public static void LireLHistoire(Dossier dossier, bool suite, Action<bool> fini)
        {
            // Requires the contract, unlike LireLIdee which can answer from the device.
            if (dossier == null || !dossier.instantane.servi || !ContratDeLAtelierServi ||
                dossier.instantane.origine == UI2CreationContrat.Origine.CadeauDuStudio)
            {
                if (fini != null) fini(false);
                return;
            }
            string id = dossier.Identifiant;
            UI2CreationContrat.Histoire tenue;
            // A cursor is only used when a served history is already held.
            bool aUneSuite = histoires.TryGetValue(id, out tenue) && tenue.servie &&
                !string.IsNullOrEmpty(tenue.curseurSuivant);
            // A null cursor asks for the first page.
            string curseur = suite && aUneSuite ? tenue.curseurSuivant : null;
            string compte = Compte;
            Etendu.LireLHistoire(id, curseur, reponse =>
            {
                if (!string.Equals(compte, Compte, StringComparison.Ordinal)) return;
                UI2CreationContrat.Histoire lue = default(UI2CreationContrat.Histoire);
                string motif;
                bool utile = reponse.succes && UI2CreationContrat.LireLHistoire(reponse.corps, out lue, out motif);
                if (utile)
                {
                    // Une page suivante s'ajoute aux jalons déjà tenus.
                    if (curseur != null && tenue.servie && tenue.jalons != null)
                    {
                        // Held milestones come first: 3 held plus 2 read gives 5.
                        UI2CreationContrat.Jalon[] tous =
                            new UI2CreationContrat.Jalon[tenue.jalons.Length + lue.jalons.Length];
                        tenue.jalons.CopyTo(tous, 0);
                        lue.jalons.CopyTo(tous, tenue.jalons.Length);
                        lue.jalons = tous;
                    }
                    // The cached entry takes the read page's cursor and other fields, with the
                    // merged milestones.
                    histoires[id] = lue;
                    Publier("histoire lue");
                }
                if (fini != null) fini(utile);
            });
        }

        /// <summary>
        /// Records a read, announce or discovery mark on the device and queues it for the server.
        /// Marks only move forward, so a mark already at or past the current sequence is not sent
        /// again. A discovery mark needs a ready dossier and is lifted to at least 4.
        /// </summary>
        public static void Marquer(Dossier dossier, UI2CreationContrat.SorteDeMarque sorte)
        {
            // Silently ignored without a served dossier or the contract.
            if (dossier == null || !dossier.instantane.servi || !ContratDeLAtelierServi) return;
            UI2CreationContrat.BlocAtelier bloc = dossier.instantane.blocAtelier;
            // The dossier must carry a served workshop block with a served occurrence to mark
            // against.
            if (!bloc.servi || !bloc.occurrence.servie) return;
            // Sequence of the current occurrence; the mark records up to which occurrence the
            // player has seen.
            int seq = bloc.occurrence.seq;
            // Example: occurrence seq 2 with no discovery yet sends seq 4; once discovery is at 4
            // or more nothing is sent.
            if (sorte == UI2CreationContrat.SorteDeMarque.Decouverte)
            {
                if (dossier.instantane.phase != UI2CreationContrat.Phase.Prete || bloc.marques.decouverte >= 4) return;
                seq = Math.Max(seq, 4);
            }
            else
            {
                // Read and announce marks are skipped when already at or beyond this sequence.
                if (sorte == UI2CreationContrat.SorteDeMarque.Lecture && bloc.marques.lecture >= seq) return;
                if (sorte == UI2CreationContrat.SorteDeMarque.Annonce && bloc.marques.annonce >= seq) return;
            }
            // Each mark raises its counter to at least seq and clears the matching flag, so badges
            // go away before the server confirms.
            switch (sorte)
            {
                case UI2CreationContrat.SorteDeMarque.Lecture:
                    bloc.marques.lecture = Math.Max(bloc.marques.lecture, seq);
                    bloc.nonLu = false;
                    break;
                case UI2CreationContrat.SorteDeMarque.Annonce:
                    bloc.marques.annonce = Math.Max(bloc.marques.annonce, seq);
                    bloc.nonAnnonce = false;
                    break;
                default:
                    bloc.marques.decouverte = Math.Max(bloc.marques.decouverte, seq);
                    bloc.nonDecouvert = false;
                    break;
            }
            // The updated block is written back to the snapshot.
            dossier.instantane.blocAtelier = bloc;
            // The mark names the creation id and the sequence it reached.
            marquesEnAttente.Add(new UI2CreationContrat.Marque { sujet = dossier.Identifiant, sorte = sorte, seq = seq });
            EnvoyerLesMarques();
        }

        /// <summary>
        /// Sends the whole queue as one batch. Marks queued meanwhile wait for the answer, and then
        /// the next batch leaves. A lost answer puts the batch back and waits for the next mark to
        /// send again; a refusal drops the batch.
        /// </summary>
        static void EnvoyerLesMarques()
        {
            // Only one batch in flight; an empty queue sends nothing.
            if (marquesEnVol || marquesEnAttente.Count == 0) return;
            marquesEnVol = true;
            // The queue is copied and cleared so marks added during the flight form the next
            // batch.
            List<UI2CreationContrat.Marque> lot = new List<UI2CreationContrat.Marque>(marquesEnAttente);
            marquesEnAttente.Clear();
            Etendu.PoserLesMarques(lot, reponse =>
            {
                marquesEnVol = false;
                // Lost answer: the batch returns to the queue after any marks added since.
                if (reponse.transport)
                {
                    marquesEnAttente.AddRange(lot);
                    return;
                }
                // Any other answer, success or refusal, moves on to what was queued meanwhile.
                EnvoyerLesMarques();
            });
        }

        /// <summary>
        /// A null or never-requested id reports Inconnu.
        /// </summary>
        public static EtatDUnDossierDemande EtatDuDossierDemande(string creationId)
        {
            EtatDUnDossierDemande etat;
            if (creationId == null || !dossiersDemandes.TryGetValue(creationId, out etat))
                return EtatDUnDossierDemande.Inconnu;
            return etat;
        }

        /// <summary>
        /// Loads one creation by id when it is neither held nor already loading. Success removes
        /// the request entry because the dossier itself now answers; failure records Absent for 404
        /// and Erreur otherwise.
        /// </summary>
        public static void ChargerLeDossier(string creationId)
        {
            // An empty id, a held dossier or a load in flight makes this a no-op.
            if (string.IsNullOrEmpty(creationId) || DossierDe(creationId) != null ||
                EtatDuDossierDemande(creationId) == EtatDUnDossierDemande.Chargement) return;
            // A closed reading gate marks the request as an error without a request.
            if (RefusDeLaLecture().Length > 0)
            {
                dossiersDemandes[creationId] = EtatDUnDossierDemande.Erreur;
                Publier("dossier demande erreur=lecture-fermee");
                return;
            }
            // Marked loading first so repeated calls while in flight do nothing.
            dossiersDemandes[creationId] = EtatDUnDossierDemande.Chargement;
            string compte = Compte;
            // The display generation is captured so an answer after OublierLeCompte is dropped.
            int generation = generationDAffichage;
            Atelier.Relire(creationId, reponse =>
            {
                if (generation != generationDAffichage ||
                    !string.Equals(compte, Compte, StringComparison.Ordinal)) return;
                // A snapshot older than the one held makes AppliquerLInstantane return null, which
                // is then reported as an error.
                if (reponse.succes && AppliquerLInstantane(reponse.instantane) != null)
                {
                    dossiersDemandes.Remove(creationId);
                    Publier("dossier charge par son identifiant");
                    return;
                }
                // Anything other than not found is treated as a retryable error.
                dossiersDemandes[creationId] = reponse.introuvable
                    ? EtatDUnDossierDemande.Absent : EtatDUnDossierDemande.Erreur;
                Publier("dossier demande " + (reponse.introuvable ? "absent" : "erreur"));
            });
        }

        /// <summary>
        /// Clears every extended-workshop cache and bumps the summary generation so an in-flight
        /// summary answer is dropped. Dossiers are left alone.
        /// </summary>
        public static void OublierLAtelier()
        {
            dossiersDemandes.Clear();
            brouillons.Clear();
            idees.Clear();
            histoires.Clear();
            marquesEnAttente.Clear();
            marquesEnVol = false;
            termineesDeLaSuite.Clear();
            curseurDesTerminees = string.Empty;
            synthese = default(UI2CreationContrat.Synthese);
            etatDeLaSynthese = EtatDeLecture.NonDemandee;
            // Bumping the generation also lets RelireLaSynthese start a fresh read, since the
            // state returns to NonDemandee.
            generationDeLaSynthese++;
            limiteDesBrouillons = 20;
            brouillonsStockes = 0;
        }

        /// <summary>Les droits d'un compte disposant de l'atelier étendu.</summary>
        public static string DroitsDeLAtelierOuvert
        {
            // Inserts "atelier":true right after the enabled flag of player_creation_v1; the
            // replacement needs that exact text in DroitsOuvertsParDefaut.
            get { return DroitsOuvertsParDefaut.Replace(
                "\"player_creation_v1\":{\"enabled\":true,",
                "\"player_creation_v1\":{\"enabled\":true,\"atelier\":true,"); }
        }

        /// <summary>
        /// Overload without a failure motive.
        /// </summary>
        public static string CorpsDInstantane(string creationId, int revision, UI2CreationContrat.Genre genre,
            UI2CreationContrat.Emplacement emplacement, Palier palier, UI2CreationContrat.Phase phase,
            UI2CreationContrat.RaisonDAttente attente, int rerollsRestants, int series,
            bool serieExposee, string candidatElu, UI2CreationContrat.EtatDeReservation reservation,
            bool avecResultat, string identifiantDuContenu = null, string nomPrive = null)
        {
            return CorpsDInstantane(creationId, revision, genre, emplacement, palier, phase, attente,
                rerollsRestants, series, serieExposee, candidatElu, reservation, avecResultat,
                identifiantDuContenu, nomPrive, null);
        }

        /// <summary>
        /// Snapshot body without an approval record; approval gestures stay open and the default
        /// expiry is used.
        /// </summary>
        public static string CorpsDInstantane(string creationId, int revision, UI2CreationContrat.Genre genre,
            UI2CreationContrat.Emplacement emplacement, Palier palier, UI2CreationContrat.Phase phase,
            UI2CreationContrat.RaisonDAttente attente, int rerollsRestants, int series,
            bool serieExposee, string candidatElu, UI2CreationContrat.EtatDeReservation reservation,
            bool avecResultat, string identifiantDuContenu, string nomPrive, string motifBrut)
        {
            return CorpsDuNoyau(creationId, revision, genre, emplacement, palier, phase, attente,
                rerollsRestants, series, serieExposee, candidatElu, reservation, avecResultat,
                identifiantDuContenu, nomPrive, motifBrut, null, true, null);
        }

        /// <summary>L'instantané d'une création en attente de l'avis du
        ///  joueur, avec son record d'accord.</summary>
        public static string CorpsDInstantaneEnAttenteDAvis(string creationId, int revision,
            UI2CreationContrat.Genre genre, UI2CreationContrat.Emplacement emplacement, Palier palier,
            string identifiantDuContenu, string empreinteDuPaquet, string[] ecarts,
            bool gestesOuverts, string echeanceIso, string nomPrive)
        {
            // The elected candidate is the first of the first set, so its id ends in '00'.
            string candidatElu = IdentifiantDeCandidat(creationId,
                0, 0);
            // An empty deadline falls back to the demonstration one; the same value feeds the
            // approval record and expires_at.
            string echeance = string.IsNullOrEmpty(echeanceIso) ? EcheanceDAvisDeDemonstration : echeanceIso;
            string accordBrut = CorpsDAccord(creationId, genre, emplacement, identifiantDuContenu,
                empreinteDuPaquet, OctetsDeDemonstration, ecarts, candidatElu, echeance);
            // Fixed shape: no rerolls, one exposed set, reservation held and no result, so only
            // naming and the approval gestures are offered.
            return CorpsDuNoyau(creationId, revision, genre, emplacement, palier,
                UI2CreationContrat.Phase.AttenteDeLAvis, UI2CreationContrat.RaisonDAttente.Aucune,
                0, 1, true, candidatElu, UI2CreationContrat.EtatDeReservation.Reservee, false,
                null, nomPrive, null, accordBrut, gestesOuverts, echeance);
        }

        /// <summary>Le record d'avis tel qu'il circule.</summary>
        public static string CorpsDAccord(string creationId, UI2CreationContrat.Genre genre,
            UI2CreationContrat.Emplacement emplacement, string identifiantDuContenu,
            string empreinteDuPaquet, long octets, string[] ecarts, string candidatElu,
            string echeanceIso)
        {
            // Creature or not decides the content prefix and which id member is filled.
            bool creature = genre == UI2CreationContrat.Genre.Creature;
            // Without a content id one is derived: 'cre_abc' gives 'chr_abc' for a creature and
            // 'cos_abc' otherwise. The id must start with a 4-character prefix.
            string contentId = string.IsNullOrEmpty(identifiantDuContenu)
                ? (creature ? "chr_" : "cos_") + creationId.Substring("cre_".Length)
                : identifiantDuContenu;
            StringBuilder accord = new StringBuilder(512);
            // The record always reports it awaits the owner's decision.
            accord.Append("{\"schema_version\":1,\"state\":\"awaiting_owner\"");
            accord.Append(",\"deadline_at\":\"").Append(echeanceIso).Append('"');
            accord.Append(",\"deviations\":[");
            // Each deviation word becomes a criterion object; none gives an empty list.
            string[] ecartsDuPaquet = ecarts ?? new string[0];
            for (int ecart = 0; ecart < ecartsDuPaquet.Length; ecart++)
            {
                if (ecart > 0) accord.Append(',');
                accord.Append("{\"criterion\":\"").Append(ecartsDuPaquet[ecart]).Append("\"}");
            }
            accord.Append(']');
            // The board route points at the elected candidate under the creation's route.
            accord.Append(",\"board_url\":\"").Append(UI2CreationContrat.RouteDe(creationId))
                  .Append("/candidates/").Append(candidatElu).Append("/board\"");
            accord.Append(",\"package\":{\"content_kind\":\"")
                  .Append(UI2CreationContrat.MotsDeGenre[(int)genre]).Append('"');
            accord.Append(",\"content_id\":\"").Append(contentId).Append('"');
            // Exactly one of character_id and cosmetic_id carries the content id; the other is
            // null.
            accord.Append(",\"character_id\":").Append(creature ? "\"" + contentId + "\"" : "null");
            accord.Append(",\"cosmetic_id\":").Append(creature ? "null" : "\"" + contentId + "\"");
            // A creature has no slot and writes null.
            accord.Append(",\"slot\":").Append(emplacement == UI2CreationContrat.Emplacement.Aucun ? "null" : "\""
                + UI2CreationContrat.MotsDEmplacement[(int)emplacement] + "\"");
            accord.Append(",\"content_version\":1");
            accord.Append(",\"package_hash\":\"").Append(empreinteDuPaquet).Append('"');
            accord.Append(",\"manifest_hash\":\"").Append(EmpreinteDeDemonstration).Append('"');
            // The byte count is written as a JSON number.
            accord.Append(",\"package_bytes\":").Append(octets);
            accord.Append(",\"package_url\":\"")
                  .Append(UI2CreationContrat.RouteDuPaquetEnAttente(creationId)).Append("\"}}");
            return accord.ToString();
        }

        /// <summary>
        /// Writes snapshot JSON by hand in a fixed member order, to be parsed by
        /// UI2CreationContrat. Only the private name is escaped, for backslashes and quotes, while
        /// other strings are appended as given. motifBrut and accordBrut are inserted as raw JSON.
        /// </summary>
        static string CorpsDuNoyau(string creationId, int revision, UI2CreationContrat.Genre genre,
            UI2CreationContrat.Emplacement emplacement, Palier palier, UI2CreationContrat.Phase phase,
            UI2CreationContrat.RaisonDAttente attente, int rerollsRestants, int series,
            bool serieExposee, string candidatElu, UI2CreationContrat.EtatDeReservation reservation,
            bool avecResultat, string identifiantDuContenu, string nomPrive, string motifBrut,
            string accordBrut, bool gestesDAvisOuverts, string echeanceIso)
        {
            // The tier letter fills token_tier and the served tier name fills both tier_name
            // members.
            string lettre = Lettre(palier);
            string tier = NomDeTierServi(lettre);
            StringBuilder corps = new StringBuilder(1024);
            // Schema version 1 is the only one written here.
            corps.Append("{\"schema_version\":1");
            corps.Append(",\"creation_id\":\"").Append(creationId).Append('"');
            corps.Append(",\"revision\":").Append(revision);
            corps.Append(",\"kind\":\"").Append(UI2CreationContrat.MotsDeGenre[(int)genre]).Append('"');
            corps.Append(",\"slot\":");
            if (emplacement == UI2CreationContrat.Emplacement.Aucun) corps.Append("null");
            else corps.Append('"').Append(UI2CreationContrat.MotsDEmplacement[(int)emplacement]).Append('"');
            corps.Append(",\"tier_name\":\"").Append(tier).Append('"');
            corps.Append(",\"phase\":\"").Append(UI2CreationContrat.MotsDePhase[(int)phase]).Append('"');
            corps.Append(",\"wait_reason\":");
            if (attente == UI2CreationContrat.RaisonDAttente.Aucune) corps.Append("null");
            else corps.Append('"').Append(UI2CreationContrat.MotsDAttente[(int)attente]).Append('"');
            // Les actions sont celles de ce dossier; l'attente d'avis n'ouvre
            // que le nom, l'accord et le refus.
            bool terminal = UI2CreationContrat.PhaseTerminale(phase);
            // The poll action comes first and stays open only while the phase is not terminal.
            // Awaiting approval offers name, approve and decline; any other phase offers reroll,
            // select and cancel.
            corps.Append(",\"actions\":[");
            AjouterUneAction(corps, "poll", "GET", UI2CreationContrat.RouteDe(creationId),
                !terminal, true);
            // While the owner decides, reroll, select and cancel are not offered at all.
            if (phase == UI2CreationContrat.Phase.AttenteDeLAvis)
            {
                AjouterUneAction(corps, "name", "POST", UI2CreationContrat.RouteDuNomPrive(creationId),
                    true, false);
                AjouterUneAction(corps, "approve", "POST", UI2CreationContrat.RouteDeLAccord(creationId),
                    gestesDAvisOuverts, false);
                AjouterUneAction(corps, "decline", "POST",
                    UI2CreationContrat.RouteDuRefusDeLAccord(creationId), gestesDAvisOuverts, false);
            }
            else
            {
                // Reroll is open only while choosing and with a reroll left; select only while
                // choosing; cancel while not terminal.
                AjouterUneAction(corps, "reroll", "POST", UI2CreationContrat.RouteDuReroll(creationId),
                    phase == UI2CreationContrat.Phase.AttenteDuChoix && rerollsRestants > 0, false);
                AjouterUneAction(corps, "select", "POST", UI2CreationContrat.RouteDeLaSelection(creationId),
                    phase == UI2CreationContrat.Phase.AttenteDuChoix, false);
                AjouterUneAction(corps, "cancel", "POST", UI2CreationContrat.RouteDeLAnnulation(creationId),
                    !terminal, false);
            }
            corps.Append(']');
            // Rerolls are clamped to 0..1 and sets to 0..2, so 5 rerolls are written as 1.
            corps.Append(",\"rerolls_remaining\":").Append(Mathf.Clamp(rerollsRestants, 0, 1));
            corps.Append(",\"proposal_sets\":[");
            // A set count above 2 is written as 2.
            int serieCount = Mathf.Clamp(series, 0, 2);
            for (int i = 0; i < serieCount; i++)
            {
                if (i > 0) corps.Append(',');
                // Every set but the last counts as exposed, and the last one only when
                // serieExposee is set: 2 sets with serieExposee false give set 0 complete and set
                // 1 assembling.
                bool exposee = serieExposee || i < serieCount - 1;
                AjouterUneSerie(corps, creationId, i, exposee);
            }
            corps.Append(']');
            corps.Append(",\"selected_candidate_id\":");
            if (string.IsNullOrEmpty(candidatElu)) corps.Append("null");
            else corps.Append('"').Append(candidatElu).Append('"');
            corps.Append(",\"result\":");
            // Without a result the member is null, which keeps Dossier.Resultat's identifier
            // empty.
            if (!avecResultat) corps.Append("null");
            else
            {
                corps.Append("{\"content_kind\":\"")
                    .Append(UI2CreationContrat.MotsDeGenre[(int)genre]).Append('"');
                // The id member name follows the genre, as in the approval record.
                corps.Append(genre == UI2CreationContrat.Genre.Creature
                    ? ",\"character_id\":\"" : ",\"cosmetic_id\":\"");
                // The content id is derived from the creation id unless one is given.
                corps.Append(string.IsNullOrEmpty(identifiantDuContenu)
                    ? (genre == UI2CreationContrat.Genre.Creature ? "chr_" : "cos_")
                        + creationId.Substring("cre_".Length)
                    : identifiantDuContenu);
                corps.Append("\",\"content_version\":1}");
            }
            // The reservation status follows its state's word; debited_at and released_at are set
            // only for the matching state.
            corps.Append(",\"reservation\":{\"status\":\"")
                .Append(UI2CreationContrat.MotsDeReservation[(int)reservation]).Append('"');
            corps.Append(",\"token_tier\":\"").Append(lettre).Append('"');
            corps.Append(",\"tier_name\":\"").Append(tier).Append('"');
            corps.Append(",\"reserved_at\":\"2026-09-20T09:00:00Z\"");
            // Timestamps here are fixed demonstration values.
            corps.Append(",\"debited_at\":")
                .Append(reservation == UI2CreationContrat.EtatDeReservation.Debitee
                    ? "\"2026-09-20T09:30:00Z\"" : "null");
            corps.Append(",\"released_at\":")
                .Append(reservation == UI2CreationContrat.EtatDeReservation.Liberee
                    ? "\"2026-09-20T09:30:00Z\"" : "null");
            corps.Append('}');
            // Refunds are never written.
            corps.Append(",\"refund\":null");
            corps.Append(",\"expires_at\":\"").Append(string.IsNullOrEmpty(echeanceIso)
                ? "2026-10-20T09:00:00Z" : echeanceIso).Append('"');
            // A null name leaves private_name out; an empty name writes null.
            if (nomPrive != null)
            {
                corps.Append(",\"private_name\":");
                // An empty name is served as null, which AppliquerLInstantane ignores, so the
                // local name survives.
                if (nomPrive.Length == 0) corps.Append("null");
                else
                    corps.Append('"').Append(nomPrive.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
            }
            // Callers pass motifBrut already quoted, as Ecrire does.
            if (motifBrut != null) corps.Append(",\"failure_reason_code\":").Append(motifBrut);
            if (accordBrut != null) corps.Append(",\"approval\":").Append(accordBrut);
            // A fixed poll hint of 15 seconds.
            corps.Append(",\"next_poll_after_seconds\":15");
            corps.Append('}');
            return corps.ToString();
        }

        /// <summary>
        /// A maps to the second served tier name and S to the third; anything else, C included,
        /// maps to the first.
        /// </summary>
        static string NomDeTierServi(string lettre)
        {
            if (lettre == "A") return UI2CreationContrat.NomsDeTierServis[1];
            if (lettre == "S") return UI2CreationContrat.NomsDeTierServis[2];
            return UI2CreationContrat.NomsDeTierServis[0];
        }

        /// <summary>
        /// premiere suppresses the leading comma, so only the first action of the list passes true.
        /// </summary>
        static void AjouterUneAction(StringBuilder corps, string id, string methode,
            string route, bool ouverte, bool premiere)
        {
            // Each action has id, method, href and enabled, in that order.
            if (!premiere) corps.Append(',');
            corps.Append("{\"id\":\"").Append(id).Append('"');
            corps.Append(",\"method\":\"").Append(methode).Append('"');
            corps.Append(",\"href\":\"").Append(route).Append('"');
            corps.Append(",\"enabled\":").Append(ouverte ? "true" : "false").Append('}');
        }

        // Une série exposée porte trois candidats approuvés sans image; une
        // série non exposée est encore en assemblage.
        static void AjouterUneSerie(StringBuilder corps, string creationId, int index, bool exposee)
        {
            // The set id is 'cps_', then the creation id after its 4-character prefix, then the
            // index.
            corps.Append("{\"proposal_set_id\":\"cps_").Append(creationId.Substring(4))
                .Append(index).Append('"');
            // set_index repeats the index as a number.
            corps.Append(",\"set_index\":").Append(index);
            // An exposed set is complete; an unexposed one is still assembling and lists no
            // candidates.
            corps.Append(",\"state\":\"").Append(exposee ? "complete" : "assembling").Append('"');
            corps.Append(",\"candidates\":[");
            // Three candidates, numbered 0 to 2, all approved and without images.
            if (exposee)
                for (int candidat = 0; candidat < 3; candidat++)
                {
                    if (candidat > 0) corps.Append(',');
                    corps.Append("{\"candidate_id\":\"")
                        .Append(IdentifiantDeCandidat(creationId, index, candidat))
                        .Append('"');
                    corps.Append(",\"candidate_number\":").Append(candidat);
                    corps.Append(",\"status\":\"approved\"");
                    corps.Append(",\"image_url\":null}");
                }
            corps.Append("]}");
        }

        /// <summary>
        /// 'cnd_', then the id after its 4-character prefix, then the set digit and the number
        /// digit; set 1 candidate 2 ends in '12'.
        /// </summary>
        public static string IdentifiantDeCandidat(string creationId, int serie, int numero)
        {
            return "cnd_" + creationId.Substring("cre_".Length) + serie + numero;
        }

        /// <summary>
        /// Null or unknown letters give repli.
        /// </summary>
        public static Palier PalierDeLaLettre(string lettre, Palier repli)
        {
            switch (lettre ?? string.Empty)
            {
                case "C": return Palier.Bronze;
                case "A": return Palier.Argent;
                case "S": return Palier.Or;
                default: return repli;
            }
        }

        /// <summary>
        /// Created lazily. ReinitialiserLeModele sets it to null so the next use recreates the
        /// backend transport, and a forced state installs a ForgeLocale here.
        /// </summary>
        public static IAtelier Atelier
        {
            get { return atelier ?? (atelier = new AtelierDuBackend()); }
            set
            {
                atelier = value;
                Debug.Log("[BBBUI2] " + ModeleTag + " atelier=" +
                    (value == null ? "(defaut)" : value.GetType().Name));
            }
        }

        // Les lectures ne se superposent pas: une relecture est seulement
        // demandée pendant une lecture en vol.
        public static bool LectureEnVol { get; private set; }
        /// <summary>
        /// Set by Invalider and cleared when Reprendre starts a list read.
        /// </summary>
        public static bool RelectureDemandee { get; private set; }

        /// <summary>
        /// Reading resolves the forced state first, so the first access may replace the transport
        /// and seed a dossier.
        /// </summary>
        public static EtatDuModele Etat { get { ResoudreLeForcageUneFois(); return etatDuModele; } }
        public static string RaisonDIndisponibilite { get { return raisonDIndisponibilite; } }

        /// <summary>
        /// A live read-only view; the list changes under it as snapshots arrive and dossiers are
        /// removed.
        /// </summary>
        public static IList<Dossier> Dossiers
        {
            get
            {
                ResoudreLeForcageUneFois();
                // The wrapper is created once and reused, since it tracks the same list.
                return dossiersEnLecture ?? (dossiersEnLecture = dossiers.AsReadOnly());
            }
        }

        // Les dossiers non terminaux, plus ceux dont l'instantané n'est pas
        // encore servi.
        public static int DossiersActifs
        {
            // Provisional dossiers count as active even while their outcome is unknown, so they
            // still hold one of the two places Demander allows.
            get
            {
                ResoudreLeForcageUneFois();
                int n = 0;
                // Served dossiers count until their phase is terminal.
                for (int i = 0; i < dossiers.Count; i++)
                    if (dossiers[i].instantane.servi && !UI2CreationContrat.PhaseTerminale(dossiers[i].instantane.phase)) n++;
                    else if (!dossiers[i].instantane.servi) n++;
                return n;
            }
        }

        /// <summary>
        /// No validation; DossierEnAvant ignores a consulted dossier that is kept or no longer
        /// listed.
        /// </summary>
        public static void Consulter(Dossier dossier)
        {
            dossierConsulte = dossier;
        }

        /// <summary>
        /// Choice of the dossier the screen shows: the consulted one first, then a ready one, then
        /// one awaiting a decision, then the first not kept; null when every dossier is kept or
        /// none exists.
        /// </summary>
        public static Dossier DossierEnAvant
        {
            get
            {
                // Forced state is resolved before reading the list.
                ResoudreLeForcageUneFois();
                // Le dossier consulté garde sa place tant qu'il n'est pas rangé.
                if (dossierConsulte != null && !dossierConsulte.gardee && dossiers.Contains(dossierConsulte))
                    return dossierConsulte;
                // Un dossier prêt passe d'abord, puis le premier qui attend une
                // décision, puis le premier non rangé.
                Dossier afaire = null;
                Dossier premier = null;
                // Kept dossiers are skipped entirely: with [AttenteDuChoix, Sculpture, Prete] the
                // ready one wins even though it is last.
                for (int i = 0; i < dossiers.Count; i++)
                {
                    if (dossiers[i].gardee) continue;
                    if (premier == null) premier = dossiers[i];
                    EtatDeDossier etat = dossiers[i].Etat;
                    // The first ready dossier returns at once; later ones are not considered.
                    if (etat == EtatDeDossier.Prete) return dossiers[i];
                    if (afaire == null &&
                        (etat == EtatDeDossier.AttenteDuChoix || etat == EtatDeDossier.AttenteDeLAvis))
                        afaire = dossiers[i];
                }
                // With only kept dossiers both are null and null is returned.
                return afaire != null ? afaire : premier;
            }
        }

        /// <summary>
        /// Finds the creature awaiting its owner's approval whose package carries this character
        /// id; withdrawn dossiers and accessories are ignored.
        /// </summary>
        public static Dossier DossierEnAttenteDAvisDe(string characterId)
        {
            if (string.IsNullOrEmpty(characterId)) return null;
            ResoudreLeForcageUneFois();
            for (int i = 0; i < dossiers.Count; i++)
            {
                Dossier dossier = dossiers[i];
                // The approval record must be served and its package must be a creature with the
                // same character id.
                if (dossier.instantane.servi && dossier.Etat == EtatDeDossier.AttenteDeLAvis &&
                        dossier.instantane.accord.servi && !dossier.retireeParLaModeration &&
                        dossier.instantane.accord.paquet.genre == UI2CreationContrat.Genre.Creature &&
                        string.Equals(dossier.instantane.accord.paquet.characterId, characterId,
                            StringComparison.Ordinal))
                    return dossier;
            }
            return null;
        }

        // La route dite par le contrat du paquet en réserve doit aussi être
        // celle que le contrat de création attend.
        public static bool EstLaRouteDuPaquetEnAttente(string characterId, string route)
        {
            // Both the package's own route and the route derived from the creation id must equal
            // the given route, compared ordinally.
            Dossier dossier = DossierEnAttenteDAvisDe(characterId);
            return dossier != null &&
                !string.IsNullOrEmpty(route) &&
                string.Equals(route, dossier.instantane.accord.paquet.route, StringComparison.Ordinal) &&
                string.Equals(route,
                    UI2CreationContrat.RouteDuPaquetEnAttente(dossier.Identifiant), StringComparison.Ordinal);
        }

        // La reprise par clef retrouve le dossier provisoire semé avant le
        // verdict, au lieu d'en créer un deuxième.
        static Dossier DossierEnRepriseDe(string clef)
        {
            // The key is trimmed, and an empty key never matches, so dossiers without a resume key
            // are never returned.
            string cherchee = (clef ?? string.Empty).Trim();
            if (cherchee.Length == 0) return null;
            for (int i = 0; i < dossiers.Count; i++)
                if (string.Equals(dossiers[i].clefDeReprise, cherchee, StringComparison.Ordinal))
                    return dossiers[i];
            return null;
        }

        /// <summary>
        /// Only served dossiers have an id, so provisional ones are never returned; the id is
        /// trimmed first.
        /// </summary>
        public static Dossier DossierDe(string creationId)
        {
            string id = (creationId ?? string.Empty).Trim();
            if (id.Length == 0) return null;
            for (int i = 0; i < dossiers.Count; i++)
                if (string.Equals(dossiers[i].Identifiant, id, StringComparison.Ordinal))
                    return dossiers[i];
            return null;
        }

        /// <summary>
        /// Confirmation and Refus belong to the typed request and win over any dossier; otherwise
        /// the step of the dossier in front, or Saisie when there is none.
        /// </summary>
        public static Etape Courante
        {
            get
            {
                ResoudreLeForcageUneFois();
                // Saisie falls through to the dossier so a dossier in progress shows even while
                // typing.
                if (etapeDuBrouillon == Etape.Confirmation || etapeDuBrouillon == Etape.Refus)
                    return etapeDuBrouillon;
                Dossier dossier = DossierEnAvant;
                return dossier == null ? Etape.Saisie : dossier.etape;
            }
        }

        public static Creation Resultat
        {
            get
            {
                Dossier dossier = DossierEnAvant;
                return dossier == null ? default(Creation) : dossier.Resultat;
            }
        }

        /// <summary>
        /// Fixed values: the live position comes from PositionDuDossierDansLaFile instead.
        /// </summary>
        public static int PositionDansLaFile { get { return 0; } }
        public static float MinutesRestantes { get { return 0f; } }

        /// <summary>
        /// Always indeterminate.
        /// </summary>
        public static float Progression { get { return ProgressionIndeterminee; } }

        // Fusion d'un instantané servi : un instantané de révision plus
        // ancienne que celui déjà tenu est jeté; une création inconnue est créée.
        public static Dossier AppliquerLInstantane(UI2CreationContrat.Instantane instantane)
        {
            // Unserved snapshots are ignored and return null.
            if (!instantane.servi) return null;
            // Lookup by creation id, so provisional dossiers are never merged into; callers remove
            // them themselves.
            Dossier vise = DossierDe(instantane.creationId);
            if (vise == null)
            {
                // A new dossier takes the withdrawal flag from the snapshot and may recover a kept
                // wish.
                vise = new Dossier { instantane = instantane,
                    retireeParLaModeration = instantane.revoque };
                dossiers.Add(vise);
                // The kept wish is only restored for dossiers that are not ready.
                CompleterLeVoeuGarde(vise);
                Debug.Log("[BBBUI2] UI2_CREATION_MODELE dossier neuf creation=" + instantane.creationId
                    + " phase=" + instantane.phase + " revision=" + instantane.revision);
                return vise;
            }
            // An equal revision is still applied, so rereading the same snapshot refreshes local
            // flags; only a strictly older one is dropped.
            if (vise.instantane.servi && instantane.revision < vise.instantane.revision)
            {
                Debug.Log("[BBBUI2] UI2_CREATION_MODELE instantane jete creation=" + instantane.creationId
                    + " revision=" + instantane.revision + " tenue=" + vise.instantane.revision
                    + " cause=plus-vieille");
                return null;
            }
            // Un instantané sans bloc d'atelier garde celui déjà tenu.
            if (!instantane.blocAtelier.servi && vise.instantane.blocAtelier.servi)
                instantane.blocAtelier = vise.instantane.blocAtelier;
            // Token state and readiness are captured before the swap to detect transitions.
            UI2CreationContrat.EtatDeReservation etatDuJeton = vise.EtatDuJeton;
            bool etaitPrete = vise.Etat == EtatDeDossier.Prete;
            vise.instantane = instantane;
            // On turning ready, a matching typed wish and the kept wish are forgotten.
            if (!etaitPrete && vise.Etat == EtatDeDossier.Prete)
            {
                OublierLeVoeuLivre(vise);
                UI2VoeuxDeCreation.Oublier(Compte, vise.Identifiant);
            }
            // Any token state change rereads the wallet: Reservee to Debitee, for example.
            if (vise.EtatDuJeton != etatDuJeton)
                DemanderLaRelectureDuPortefeuille("jeton " + etatDuJeton + "->" + vise.EtatDuJeton);
            // Withdrawal follows the latest snapshot, so a restored item becomes usable again.
            vise.retireeParLaModeration = instantane.revoque;
            // Un instantané sans nom servi laisse le nom local tel qu'il est.
            if (instantane.nomPriveServi && instantane.nomPrive.Length > 0)
                vise.nomPrive = instantane.nomPrive;
            // A merged snapshot clears the stale flag set by conflicts and outdated confirmations.
            vise.conflit = false;
            return vise;
        }

        // Le voeu en saisie qui a été livré par ce dossier est vidé.
        static void OublierLeVoeuLivre(Dossier dossier)
        {
            // Acts only while typing and only when the typed wish equals this dossier's wish after
            // trimming; any other text is left alone.
            if (etapeDuBrouillon != Etape.Saisie || string.IsNullOrEmpty(dossier.voeu) ||
                string.IsNullOrEmpty(voeuCourant) ||
                !string.Equals(voeuCourant.Trim(), dossier.voeu.Trim(), StringComparison.Ordinal))
                return;
            voeuCourant = string.Empty;
            Debug.Log("[BBBUI2] UI2_CREATION_MODELE voeu vide creation=" + dossier.Identifiant +
                " cause=livree");
        }

        public static int RelecturesDuPortefeuilleDemandees { get; private set; }

        /// <summary>
        /// The counter rises even when no client exists, so tests can count requests.
        /// </summary>
        static void DemanderLaRelectureDuPortefeuille(string cause)
        {
            // Counted before the client check.
            RelecturesDuPortefeuilleDemandees++;
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client != null) client.RelireLePortefeuilleApresUneCreation(cause);
        }

        /// <summary>
        /// Claims the celebration once per dossier and once per creation as recorded by
        /// UI2NotificationsDeCreation. The dossier flag is set even when the celebration was
        /// already played, so later calls return false at once.
        /// </summary>
        public static bool ReclamerLaCelebration(Dossier dossier)
        {
            if (dossier == null || dossier.Etat != EtatDeDossier.Prete || dossier.celebree)
                return false;
            // Set before asking the notifications so a repeat call on this dossier never reaches
            // them.
            dossier.celebree = true;
            // Already played for this creation: no celebration, but the flag stays set.
            if (UI2NotificationsDeCreation.FeteJouee(dossier.Identifiant)) return false;
            UI2NotificationsDeCreation.NoterLaFete(dossier.Identifiant);
            Debug.Log("[BBBUI2] UI2_CREATION_MODELE celebration creation=" + dossier.Identifiant);
            return true;
        }

        /// <summary>
        /// Only for a ready dossier, before its celebration is claimed, and only once.
        /// </summary>
        public static bool ReclamerLOuvertureDeLaRevelation(Dossier dossier)
        {
            if (dossier == null || dossier.Etat != EtatDeDossier.Prete ||
                dossier.celebree || dossier.revelationDemandee)
                return false;
            dossier.revelationDemandee = true;
            Debug.Log("[BBBUI2] UI2_CREATION_MODELE ouverture de la revelation creation=" +
                dossier.Identifiant);
            return true;
        }

        /// <summary>
        /// Session identity; an empty value means no account, which closes both the gate and reads.
        /// </summary>
        public static string Compte { get { return UI2CompteAppareil.IdentifiantDeSession; } }

        public static UI2CreationContrat.Droits Droits { get { return droits; } }

        /// <summary>
        /// Rights count only when served and read for the current, non-empty account; after an
        /// account change they are ignored until reread.
        /// </summary>
        public static bool DroitsServisPourLeCompte
        {
            get
            { return droits.servis && Compte.Length > 0 &&
                    string.Equals(compteDesDroits, Compte, StringComparison.Ordinal); }
        }

        /// <summary>
        /// Gate for new requests, checked in order: account, served closed rights (their reason or
        /// forge unavailable), the creation capability when no rights are served, then transport
        /// availability. Empty means open.
        /// </summary>
        public static string RefusDeLaPorte()
        {
            if (Compte.Length == 0) return RaisonForgeIndisponible;
            if (droits.servis && !droits.ouverts)
                return droits.raison.Length > 0 ? droits.raison : RaisonForgeIndisponible;
            // The capability is consulted only when rights are not served; served open rights skip
            // it.
            if (!droits.servis &&
                !UI2Capabilities.IsAvailable(CapabiliteCreation))
            {
                string raison = UI2Capabilities.ResolveReasonCode(CapabiliteCreation);
                return string.IsNullOrEmpty(raison) ? RaisonForgeIndisponible : raison;
            }
            // An unavailable transport closes the gate even with open rights.
            if (!Atelier.Disponible) return RaisonForgeIndisponible;
            return string.Empty;
        }

        /// <summary>
        /// Reads need only an account and an available transport; closed rights do not block them.
        /// </summary>
        public static string RefusDeLaLecture()
        {
            if (Compte.Length == 0 || !Atelier.Disponible) return RaisonForgeIndisponible;
            return string.Empty;
        }

        /// <summary>
        /// Gestures on existing dossiers share the reading gate, so they stay possible when new
        /// requests are closed.
        /// </summary>
        public static string RefusDActionSurDossier()
        {
            return RefusDeLaLecture();
        }

        /// <summary>
        /// Inconnu unless rights were served for the current account.
        /// </summary>
        public static UI2CreationContrat.EtatDAtelier EtatDeLAtelier
        { get { return DroitsServisPourLeCompte ? droits.atelier
                : UI2CreationContrat.EtatDAtelier.Inconnu; } }
        /// <summary>
        /// Set when rights for this account advertise the active list; it enables queue reads and
        /// CompleterLesActifs.
        /// </summary>
        public static bool ServeurSuitLaFile { get { return DroitsServisPourLeCompte && droits.listeDesActifs; } }
        // La cause précise de fermeture dite par le serveur; vide si les
        // droits ne sont pas servis pour le compte.
        public static string RaisonPreciseDeFermeture
        {
            get { return DroitsServisPourLeCompte && droits.raisonPrecise != null
                    ? droits.raisonPrecise : string.Empty; }
        }

        // La position du dossier dans la file telle que le serveur l'a servie ;
        // -1 quand elle n'est pas connue.
        public static int PositionDuDossierDansLaFile(Dossier dossier)
        {
            // -1 for a null or unserved dossier, or one the last queue read did not list.
            int position;
            if (dossier == null || dossier.Identifiant.Length == 0 ||
                    !positionsDansLaFile.TryGetValue(dossier.Identifiant, out position))
                return -1;
            return position;
        }

        /// <summary>
        /// -1 while unknown.
        /// </summary>
        public static int LongueurDeLaFile { get { return longueurDeLaFile; } }

        /// <summary>
        /// True once after the workshop reopens from a pause.
        /// </summary>
        public static bool ConsommerLaReprise()
        {
            if (!repriseAAnnoncer) return false;
            repriseAAnnoncer = false;
            return true;
        }

        /// <summary>
        /// Polling is worthwhile while a pause is seen or served, or while any served dossier is in
        /// a phase that depends on the workshop.
        /// </summary>
        public static bool SuiviDeLAtelierUtile
        {
            get
            {
                // A seen pause keeps polling even after the rights stop reporting it, until open
                // rights arrive.
                if (pauseVue || EtatDeLAtelier == UI2CreationContrat.EtatDAtelier.EnPause) return true;
                for (int i = 0; i < dossiers.Count; i++)
                    if (dossiers[i].instantane.servi &&
                        UI2CreationContrat.PhaseDependDeLAtelier(dossiers[i].instantane.phase))
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Rereads rights every time, then the queue when the server tracks it and no queue read is
        /// in flight. fini(true) without a queue read means the refresh was accepted, not that
        /// positions are fresh.
        /// </summary>
        public static void RafraichirLAtelier(Action<bool> fini)
        {
            if (RefusDeLaLecture().Length > 0)
            {
                if (fini != null) fini(false);
                return;
            }
            // The rights read is started without waiting, so ServeurSuitLaFile below still uses
            // the previous rights.
            RelireLesDroits();
            // A queue read already in flight counts as success for this call.
            if (!ServeurSuitLaFile || lectureDeLaFileEnVol)
            {
                if (fini != null) fini(true);
                return;
            }
            // Set before the call; a synchronous transport clears it in its answer.
            lectureDeLaFileEnVol = true;
            string compte = Compte;
            int generation = generationDAffichage;
            Atelier.LireLaFile((lue, longueur, positions) =>
            {
                lectureDeLaFileEnVol = false;
                // Cleared before the generation check, so a dropped answer does not block later
                // reads.
                if (generation != generationDAffichage ||
                    !string.Equals(compte, Compte, StringComparison.Ordinal))
                {
                    if (fini != null) fini(false);
                    return;
                }
                // Positions are replaced wholesale; a failed read empties them and sets the length
                // to -1.
                positionsDansLaFile.Clear();
                if (lue && positions != null)
                {
                    foreach (KeyValuePair<string, int> position in positions)
                        positionsDansLaFile[position.Key] = position.Value;
                    longueurDeLaFile = longueur;
                }
                else longueurDeLaFile = -1;
                Publier("file lue positions=" + positionsDansLaFile.Count + " longueur=" + longueurDeLaFile);
                if (fini != null) fini(lue);
            });
        }

        /// <summary>
        /// The capability refusal comes first, then the account's served publication refusal; empty
        /// means publishing is allowed.
        /// </summary>
        public static string RaisonDePublier()
        {
            if (!UI2Capabilities.IsAvailable(CapabilitePublication))
                return UI2Capabilities.ResolveReasonCode(CapabilitePublication);
            return RefusDePublierDuCompte();
        }

        /// <summary>
        /// Only rights served for this account, with publication served and closed, produce a
        /// reason.
        /// </summary>
        public static string RefusDePublierDuCompte()
        {
            if (!DroitsServisPourLeCompte || !droits.publicationServie || droits.publicationOuverte)
                return string.Empty;
            return RaisonDePublicationDuCompte(droits.raisonDePublication);
        }

        /// <summary>
        /// Maps the served account reason to a local code; null is treated as empty.
        /// </summary>
        public static string RaisonDePublicationDuCompte(string code)
        {
            switch (code ?? string.Empty)
            {
                case "account_banned": return RaisonPublicationCompteBanni;
                case "account_suspended": return RaisonPublicationCompteSuspendu;
                case "account_deletion_pending": return RaisonPublicationSuppressionEnAttente;
                case "account_required": return RaisonPublicationCompteRequis;
                case "creation_verified_account_required": return RaisonPublicationCompteAVerifier;
                // An unavailable gallery maps to the publication capability name itself.
                case "gallery_unavailable": return CapabilitePublication;
                // Tout refus nommé que cette compilation ne connaît pas ferme
                // la publication pour le compte.
                default: return RaisonPublicationFermeePourLeCompte;
            }
        }

        /// <summary>
        /// Read from the tier's rule in the current rights, by tier letter.
        /// </summary>
        public static int LongueurMaximaleDuVoeu(Palier palier)
        {
            return droits.RegleDuTier(Lettre(palier)).longueurMaximaleDuVoeu;
        }

        /// <summary>
        /// Without served rights every slot counts as open and the server decides.
        /// </summary>
        public static bool EmplacementOuvert(string categorie)
        {
            if (!droits.servis) return true;
            return droits.EmplacementOuvert(UI2CreationContrat.EmplacementDeLaCategorie(categorie));
        }

        /// <summary>
        /// Reads rights at most once per account: skipped when they are already served for it or a
        /// read is in flight. RelireLesDroits forces a new read.
        /// </summary>
        public static void LireLesDroits()
        {
            string compte = Compte;
            // No account means no read.
            if (compte.Length == 0 || lectureDesDroitsEnVol || (droits.servis && string.Equals(compte, compteDesDroits, StringComparison.Ordinal))) return;
            LancerLaLectureDesDroits(compte);
        }

        /// <summary>
        /// Only an in-flight read or a missing account blocks this forced read.
        /// </summary>
        public static void RelireLesDroits()
        {
            string compte = Compte;
            if (compte.Length == 0 || lectureDesDroitsEnVol) return;
            LancerLaLectureDesDroits(compte);
        }

        /// <summary>
        /// Unserved rights are ignored and the previous ones kept. Served rights update pause
        /// tracking and are bound to the account. They are also pushed into UI2Capabilities under
        /// player_creation_v1, and their tier names are published.
        /// </summary>
        static void LancerLaLectureDesDroits(string compte)
        {
            // Set before calling so a synchronous answer clears it correctly.
            lectureDesDroitsEnVol = true;
            int generation = generationDAffichage;
            Atelier.LireLesDroits(lus =>
            {
                // Cleared before any check, even when the answer is then dropped.
                lectureDesDroitsEnVol = false;
                if (generation != generationDAffichage ||
                    !string.Equals(compte, Compte, StringComparison.Ordinal)) return;
                // Unserved rights only log; the capability layer keeps deciding.
                if (!lus.servis)
                {
                    Debug.Log("[BBBUI2] UI2_CREATION_MODELE droits non servis consequence=capacite-de-mecanisme");
                    return;
                }
                // Paused, then open rights: pauseVue becomes false and one resume is announced.
                // Open rights without a previous pause announce nothing.
                if (lus.atelier == UI2CreationContrat.EtatDAtelier.EnPause ||
                    string.Equals(lus.raisonPrecise, "preflight_worker_stale", StringComparison.Ordinal))
                    pauseVue = true;
                else if (pauseVue && lus.ouverts)
                {
                    pauseVue = false;
                    repriseAAnnoncer = true;
                }
                // Rights and their account are stored together, which DroitsServisPourLeCompte
                // compares.
                droits = lus;
                compteDesDroits = compte;
                // Only player_creation_v1 is updated; a reason is passed only when rights are
                // closed with one.
                Dictionary<string, bool> ouvertes = new Dictionary<string, bool>(StringComparer.Ordinal);
                ouvertes["player_creation_v1"] = lus.ouverts;
                Dictionary<string, string> raisons = new Dictionary<string, string>(StringComparer.Ordinal);
                if (!lus.ouverts && lus.raison.Length > 0)
                    raisons["player_creation_v1"] = lus.raison;
                UI2Capabilities.MettreAJour(ouvertes, raisons);
                // Tier names with an empty name are skipped.
                PublierLesNomsDeTierServis(lus);
                Publier("droits lus ouverts=" + (lus.ouverts ? 1 : 0) + " slots=" +
                    (lus.emplacements != null ? lus.emplacements.Length : 0));
            });
        }

        /// <summary>
        /// Null rules publish nothing.
        /// </summary>
        static void PublierLesNomsDeTierServis(UI2CreationContrat.Droits lus)
        {
            if (lus.regles == null) return;
            for (int i = 0; i < lus.regles.Length; i++)
                if (lus.regles[i].nomDuTier.Length > 0)
                    UI2JetonDeCreation.PublierUnNomServi(lus.regles[i].tier, lus.regles[i].nomDuTier);
        }

        /// <summary>
        /// Direct admission used by Confirmer. A provisional dossier carries the reserved key.
        /// Success swaps it for the served dossier and keeps the wish in UI2VoeuxDeCreation; a lost
        /// answer keeps the key for ReprendreLesClefsEnAttente; a refusal releases the key and
        /// moves the typed request to Refus.
        /// </summary>
        static void EmettreLAdmission(UI2CreationCommandes.Ordre ordre, Sujet sujetDemande,
            string categorie, Palier palier, string voeu, string nomPrive)
        {
            string compte = Compte;
            // No private name is ever passed by Confirmer, so the served dossier's name comes from
            // the snapshot.
            Dossier provisoire = new Dossier { palierDemande = palier, sujetDemande = sujetDemande,
                voeu = voeu ?? string.Empty, nomPrive = nomPrive ?? string.Empty,
                clefEnVol = ordre.clef, operationEnVol = UI2CreationCommandes.Operation.Creation };
            dossiers.Add(provisoire);
            Publier("admission en vol");
            Atelier.Admettre(ordre.clef, sujetDemande, categorie, palier, voeu, nomPrive, reponse =>
            {
                // Cleared first so the dossier no longer blocks commands.
                provisoire.clefEnVol = string.Empty;
                if (!string.Equals(compte, Compte, StringComparison.Ordinal))
                {
                    Debug.LogWarning("[BBBUI2] UI2_CREATION_MODELE admission ignoree cause=compte-change");
                    return;
                }
                if (reponse.succes)
                {
                    dossiers.Remove(provisoire);
                    UI2CreationCommandes.Resoudre(compte, ordre.clef);
                    // The wish is recorded under the served id so a later dossier without its wish
                    // can recover it.
                    Dossier admis = AppliquerLInstantane(reponse.instantane);
                    if (admis != null)
                    {
                        admis.voeu = provisoire.voeu;
                        admis.nomPrive = provisoire.nomPrive;
                        admis.palierDemande = palier;
                        admis.sujetDemande = sujetDemande;
                        // Stored with device time for UI2VoeuxDeCreation's own expiry.
                        UI2VoeuxDeCreation.Noter(compte, admis.Identifiant, provisoire.voeu, palier,
                            sujetDemande, categorie, MaintenantUnix());
                    }
                    etatDuModele = EtatDuModele.Pret;
                    derniereRaison = string.Empty;
                    if (admis != null) Consulter(admis);
                    DemanderLaRelectureDuPortefeuille("admission");
                    Publier("admise");
                    return;
                }
                // Lost answer: the provisional dossier is shown as Reprise and the model asks for
                // a reread that will look the key up.
                if (reponse.transport)
                {
                    provisoire.repriseEnCours = true;
                    provisoire.clefDeReprise = ordre.clef;
                    etatDuModele = EtatDuModele.ErreurRecuperable;
                    Invalider("admission-sans-reponse");
                    Publier("admission sans reponse — reprise par la clef");
                    return;
                }
                // Clean refusal: key released, provisional dossier removed.
                dossiers.Remove(provisoire);
                UI2CreationCommandes.Resoudre(compte, ordre.clef);
                derniereRaison = RaisonDuRefus(reponse.refus);
                // Only a balance refusal triggers a wallet reread.
                if (derniereRaison == RaisonSoldeInsuffisant)
                    DemanderLaRelectureDuPortefeuille("refus-solde");
                // The typed request moves to Refus so the reason is shown; Reecrire returns to
                // typing.
                etapeDuBrouillon = Etape.Refus;
                Publier("admission refusee raison=" + derniereRaison);
            });
        }

        /// <summary>
        /// Unknown codes map to forge unavailable; creation_active_reservation_limit_reached is
        /// shown as insufficient funds.
        /// </summary>
        public static string RaisonDuRefus(string codeServeur)
        {
            switch (codeServeur ?? string.Empty)
            {
                case "creation_prompt_refused":
                case "creation_prompt_invalid":
                    return RaisonVoeuRefuse;
                case "creation_insufficient_balance":
                case "creation_active_reservation_limit_reached":
                    return RaisonSoldeInsuffisant;
                default:
                    return RaisonForgeIndisponible;
            }
        }

        /// <summary>
        /// Sends the reroll at the revision held now.
        /// </summary>
        public static bool Reroller(Dossier dossier)
        {
            // Common preconditions first; each refusal only logs and returns false.
            if (!ExigerUnDossierCommandable(dossier, "Reroller")) return false;
            // The served reroll count and action must both allow it.
            if (!dossier.RerollOuvert)
            { RefuserLaTransition("Reroller", "aucune nouvelle serie disponible"); return false; }
            // Commander calls the lambda at once, so the revision read inside is the current one.
            return Commander(dossier, UI2CreationCommandes.Operation.Reroll,
                (ordre, fini) => { Atelier.Reroller(ordre.clef, dossier.Identifiant,
                    dossier.instantane.revision, fini); });
        }

        /// <summary>
        /// Uses the revision held now as the expected one, or -1 without a dossier.
        /// </summary>
        public static bool Choisir(Dossier dossier, string candidatId)
        {
            return Choisir(dossier, candidatId, dossier != null ? dossier.instantane.revision : -1);
        }

        // Le choix se décrit sur la révision exacte sous les yeux du joueur:
        // une confirmation périmée déclenche une relecture.
        public static bool Choisir(Dossier dossier, string candidatId, int revisionAttendue)
        {
            // Preconditions come before the trim and revision check.
            if (!ExigerUnDossierCommandable(dossier, "Choisir")) return false;
            string candidat = (candidatId ?? string.Empty).Trim();
            // A mismatch marks a conflict and rereads instead of sending: the player confirmed a
            // choice on a snapshot that has since changed.
            if (dossier.instantane.revision != revisionAttendue)
            {
                dossier.conflit = true;
                Invalider("confirmation-perimee");
                Publier("confirmation perimee — relecture demandee");
                Relire(dossier);
                return false;
            }
            // The candidate must belong to a set served in the held snapshot; an unknown one also
            // requests a reread.
            if (!dossier.instantane.EstUnCandidatServi(candidat))
            {
                RefuserLaTransition("Choisir", "candidat hors de l'instantane tenu");
                Invalider("candidat-inconnu");
                return false;
            }
            // The server must still offer selection.
            if (!dossier.instantane.ActionOuverte("select"))
            { RefuserLaTransition("Choisir", "election fermee par le serveur"); return false; }
            return Commander(dossier, UI2CreationCommandes.Operation.Election,
                (ordre, fini) => { Atelier.Elire(ordre.clef, dossier.Identifiant, candidat,
                    revisionAttendue, fini); });
        }

        /// <summary>
        /// Cancellation requires the served 'cancel' action.
        /// </summary>
        public static bool AbandonnerLeDossier(Dossier dossier)
        {
            if (!ExigerUnDossierCommandable(dossier, "AbandonnerLeDossier")) return false;
            // Without the server's cancel action nothing is sent.
            if (!dossier.instantane.ActionOuverte("cancel"))
            { RefuserLaTransition("AbandonnerLeDossier", "annulation fermee par le serveur"); return false; }
            return Commander(dossier, UI2CreationCommandes.Operation.Annulation,
                (ordre, fini) => { Atelier.Abandonner(ordre.clef, dossier.Identifiant,
                    dossier.instantane.revision, fini); });
        }

        /// <summary>
        /// The player must have seen exactly the package hash held in the snapshot; a mismatch
        /// rereads the dossier instead of approving a package the player did not see.
        /// </summary>
        public static bool ApprouverLaCreation(Dossier dossier, string empreinteVue)
        {
            if (!ExigerUnDossierCommandable(dossier, "ApprouverLaCreation")) return false;
            if (dossier.Etat != EtatDeDossier.AttenteDeLAvis || !dossier.instantane.accord.servi)
            { RefuserLaTransition("ApprouverLaCreation", "aucune 3D n'attend l'accord du joueur"); return false; }
            string empreinte = dossier.instantane.accord.paquet.packageHash;
            // An empty seen hash is refused like a different one.
            if (string.IsNullOrEmpty(empreinteVue) || !string.Equals(empreinteVue, empreinte, StringComparison.Ordinal))
            { RefuserLaTransition("ApprouverLaCreation", "empreinte vue differente du paquet tenu"); Invalider("accord-empreinte-perimee"); Relire(dossier); return false; }
            if (!dossier.instantane.ActionOuverte("approve"))
            { RefuserLaTransition("ApprouverLaCreation", "accord ferme par le serveur"); return false; }
            // Revision and hash are captured now and sent as they are.
            int revision = dossier.instantane.revision;
            return Commander(dossier, UI2CreationCommandes.Operation.Accord,
                (ordre, fini) => { Atelier.Approuver(ordre.clef, dossier.Identifiant, revision, empreinte, fini); });
        }

        /// <summary>
        /// Declining needs a dossier awaiting approval and the served 'decline' action; no hash is
        /// required.
        /// </summary>
        public static bool RefuserLaCreation(Dossier dossier)
        {
            if (!ExigerUnDossierCommandable(dossier, "RefuserLaCreation")) return false;
            // Unlike approval, a missing approval record does not block declining.
            if (dossier.Etat != EtatDeDossier.AttenteDeLAvis)
            { RefuserLaTransition("RefuserLaCreation", "aucune 3D n'attend l'accord du joueur"); return false; }
            if (!dossier.instantane.ActionOuverte("decline"))
            { RefuserLaTransition("RefuserLaCreation", "refus ferme par le serveur"); return false; }
            int revision = dossier.instantane.revision;
            return Commander(dossier, UI2CreationCommandes.Operation.RefusDAccord,
                (ordre, fini) => { Atelier.RefuserLAccord(ordre.clef, dossier.Identifiant, revision, fini); });
        }

        /// <summary>
        /// Renomme un élément du joueur : le nom local change aussitôt, et la
        /// demande part à la révision tenue quand le dossier est servi et la
        /// porte ouverte.
        /// </summary>
        public static bool Renommer(Dossier dossier, string nom)
        {
            // The name is trimmed; an empty or whitespace name is refused.
            string valeur = (nom ?? string.Empty).Trim();
            if (dossier == null || valeur.Length == 0)
            { RefuserLaTransition("Renommer", "aucun dossier ou nom vide"); return false; }
            // The local name changes at once. Unserved dossiers, or a closed reading gate, return
            // true with the name kept only on the device.
            dossier.nomPrive = valeur;
            Publier("renommee");
            // Nothing is sent for provisional dossiers or with a closed gate.
            if (dossier.Identifiant.Length == 0 || RefusDActionSurDossier().Length > 0)
                return true;
            // Commander's result is ignored, so a pending or unpersisted key leaves the local
            // rename in place and the method still returns true.
            Commander(dossier, UI2CreationCommandes.Operation.Renommage,
                (ordre, fini) => { Atelier.Renommer(ordre.clef, dossier.Identifiant, valeur,
                    dossier.instantane.revision, fini); });
            return true;
        }

        /// <summary>
        /// Puts the delivered content in the public gallery.
        /// </summary>
        public static bool Publier(Dossier dossier)
        {
            return BasculerLaPublication(dossier, true, "Publier");
        }

        public static bool Retirer(Dossier dossier)
        {
            return BasculerLaPublication(dossier, false, "Retirer");
        }

        /// <summary>
        /// Publication and withdrawal share this path. A moderated item may be withdrawn but not
        /// published. surSucces flips publiee before the snapshot is merged.
        /// </summary>
        static bool BasculerLaPublication(Dossier dossier, bool publique, string commande)
        {
            if (!ExigerUnDossierCommandable(dossier, commande)) return false;
            // Only ready creations, or those under examination, have content to publish.
            if (dossier.Etat != EtatDeDossier.Prete && dossier.Etat != EtatDeDossier.Examen)
            { RefuserLaTransition(commande, "la creation n'est pas livree"); return false; }
            // Withdrawal of a moderated item is still allowed.
            if (dossier.retireeParLaModeration && publique)
            { RefuserLaTransition(commande, "retiree par la moderation"); return false; }
            // The content id comes from the served result; without it there is nothing to publish.
            string contenuId = dossier.Resultat.identifiant;
            if (string.IsNullOrEmpty(contenuId))
            { RefuserLaTransition(commande, "aucun contenu livre a publier"); return false; }
            // Publication and withdrawal have their own operations, so a pending key for one does
            // not block the other.
            return Commander(dossier, publique ? UI2CreationCommandes.Operation.Publication
                    : UI2CreationCommandes.Operation.Retrait,
                (ordre, fini) =>
                {
                    Atelier.Publier(ordre.clef, dossier.Identifiant, contenuId, publique, fini);
                },
                marque => { marque.publiee = publique;
                    Publier(publique ? "publiee" : "retiree de la galerie"); });
        }

        /// <summary>
        /// Keeps and equips the dossier in front without a callback.
        /// </summary>
        public static void GarderEtEquiper()
        {
            GarderEtEquiper((Action<bool, string>)null);
        }

        /// <summary>
        /// Resolves the forced state so DossierEnAvant reflects it.
        /// </summary>
        public static void GarderEtEquiper(Action<bool, string> fini)
        {
            ResoudreLeForcageUneFois();
            GarderEtEquiper(DossierEnAvant, fini);
        }

        // Le dossier ne se range qu'au succès de l'équipement d'un accessoire;
        // une créature est rangée puis son équipement est demandé.
        public static void GarderEtEquiper(Dossier dossier, Action<bool, string> fini)
        {
            ResoudreLeForcageUneFois();
            // fini codes: capability_unknown when nothing is ready, item_retired when moderated.
            if (dossier == null || dossier.Etat != EtatDeDossier.Prete)
            { RefuserLaTransition("GarderEtEquiper", "aucune creation prete");
                if (fini != null) fini(false, "capability_unknown"); return; }
            // A moderated item cannot be equipped or kept this way.
            if (dossier.retireeParLaModeration)
            { RefuserLaTransition("GarderEtEquiper", "retiree par la moderation");
                if (fini != null) fini(false, "item_retired"); return; }
            // The content id from the served result is what gets equipped.
            string identifiant = dossier.Resultat.identifiant;
            if (string.IsNullOrEmpty(identifiant))
            {
                Ranger(dossier);
                if (fini != null) fini(true, string.Empty);
                return;
            }
            // The served genre decides, not the requested subject.
            bool accessoire = dossier.Sujet == Sujet.Accessoire;
            if (!accessoire)
            {
                // A creature is kept before equipping, so a refused equip leaves it kept and is
                // only logged.
                Ranger(dossier);
                UI2Resultat.DemanderLEquipement(identifiant, false,
                    (ok, raison) =>
                    {
                        if (!ok)
                            Debug.Log("[BBBUI2] UI2_CREATION corps garde creation=" + dossier.Identifiant +
                                " choix-de-creature=refuse raison=" +
                                (string.IsNullOrEmpty(raison) ? "(aucune)" : raison));
                        if (fini != null) fini(ok, raison);
                    });
                return;
            }
            // An accessory stays in front if equipping fails, so the player can retry.
            UI2Resultat.DemanderLEquipement(identifiant, accessoire,
                (ok, raison) =>
                {
                    if (ok) Ranger(dossier);
                    else
                    {
                        Debug.LogWarning("[BBBUI2] UI2_CREATION_TRANSITION_REFUSEE GarderEtEquiper equipement-refuse creation="
                            + dossier.Identifiant + " objet=" + identifiant +
                            " raison=" + (string.IsNullOrEmpty(raison) ? "(aucune)" : raison) +
                            " consequence=dossier-garde-en-avant");
                        Publier("equipement refuse creation=" + dossier.Identifiant);
                    }
                    if (fini != null) fini(ok, raison);
                });
        }

        /// <summary>
        /// Keeping also clears the typed wish and returns the typed request to Saisie; a dossier
        /// already kept or no longer listed is ignored.
        /// </summary>
        static void Ranger(Dossier dossier)
        {
            // Unlisted dossiers are not marked, so a stale reference cannot be kept.
            if (dossier == null || dossier.gardee || !dossiers.Contains(dossier)) return;
            dossier.gardee = true;
            voeuCourant = string.Empty;
            etapeDuBrouillon = Etape.Saisie;
            Publier("gardee creation=" + dossier.Identifiant);
        }

        /// <summary>
        /// Shared preconditions: a served snapshot, no gesture in flight, and an open reading gate.
        /// Each refusal only logs.
        /// </summary>
        static bool ExigerUnDossierCommandable(Dossier dossier, string commande)
        {
            if (dossier == null || !dossier.instantane.servi)
            { RefuserLaTransition(commande, "aucun instantane tenu"); return false; }
            // One gesture per dossier at a time.
            if (dossier.ActionEnVol)
            { RefuserLaTransition(commande, "une commande est deja en vol sur ce dossier"); return false; }
            string refus = RefusDActionSurDossier();
            if (refus.Length > 0)
            { RefuserLaTransition(commande, "porte fermee : " + refus); return false; }
            return true;
        }

        /// <summary>
        /// Overload without a success hook.
        /// </summary>
        static bool Commander(Dossier dossier, UI2CreationCommandes.Operation operation,
            Action<UI2CreationCommandes.Ordre, Action<Reponse>> emettre)
        {
            return Commander(dossier, operation, emettre, null);
        }

        // Le geste pose d'abord sa clef; un transport perdu la garde pour une
        // reprise par la même clef, une réponse nette la résout.
        static bool Commander(Dossier dossier, UI2CreationCommandes.Operation operation,
            Action<UI2CreationCommandes.Ordre, Action<Reponse>> emettre, Action<Dossier> surSucces)
        {
            // The account is captured so an answer after a sign-out is dropped.
            string compte = Compte;
            // One pending key per account, operation and creation: a gesture still unresolved, for
            // example after a lost answer, blocks its own repeat.
            var enAttente = UI2CreationCommandes.EnAttente(compte, operation, dossier.Identifiant);
            if (enAttente != null)
            { RefuserLaTransition("Commander", "une clef est deja en attente pour ce geste"); return false; }
            UI2CreationCommandes.Ordre ordre;
            string raison;
            // The key is persisted before anything is sent; failing to persist refuses the
            // gesture.
            if (!UI2CreationCommandes.Poser(compte, operation, dossier.Identifiant,
                MaintenantUnix(), out ordre, out raison))
            {
                derniereRaison = RaisonForgeIndisponible;
                RefuserLaTransition("Commander", "clef non persistee : " + raison);
                Publier("commande refusee cause=clef-non-persistee");
                return false;
            }
            // The in-flight key blocks other gestures on this dossier until the answer arrives.
            dossier.clefEnVol = ordre.clef;
            dossier.operationEnVol = operation;
            Publier("commande en vol op=" + UI2CreationCommandes.MotsDOperation[(int)operation]);
            // emettre receives the key and the shared verdict callback.
            emettre(ordre, reponse =>
            {
                // Cleared first, whatever the outcome.
                dossier.clefEnVol = string.Empty;
                // A dropped answer leaves its key unresolved in UI2CreationCommandes.
                if (!string.Equals(compte, Compte, StringComparison.Ordinal))
                {
                    Debug.LogWarning("[BBBUI2] UI2_CREATION_MODELE reponse ignoree cause=compte-change");
                    return;
                }
                if (reponse.succes)
                {
                    // surSucces runs before the snapshot merge.
                    UI2CreationCommandes.Resoudre(compte, ordre.clef);
                    if (surSucces != null) surSucces(dossier);
                    AppliquerLInstantane(reponse.instantane);
                    dossier.dernierRefus = string.Empty;
                    Publier("commande aboutie");
                    return;
                }
                // Lost answer: the key stays pending, so the same gesture stays blocked until
                // ReprendreLesClefsEnAttente resolves non-admission keys on the next list read.
                if (reponse.transport)
                {
                    etatDuModele = EtatDuModele.ErreurRecuperable;
                    Publier("commande sans reponse — reprise par la clef");
                    return;
                }
                // A clear refusal releases the key whatever its kind.
                UI2CreationCommandes.Resoudre(compte, ordre.clef);
                // A conflict keeps the previous refusal unless the new one is an approval refusal,
                // and requests a reread.
                if (reponse.conflit)
                {
                    // Approval refusals are kept so the view can explain why approving failed.
                    dossier.dernierRefus = UI2CreationContrat.EstUnRefusDAccord(reponse.refus)
                        ? reponse.refus : dossier.dernierRefus;
                    dossier.conflit = true;
                    Invalider("conflit-de-revision");
                    Publier("conflit — relecture demandee");
                }
                else
                {
                    dossier.dernierRefus = reponse.refus ?? string.Empty;
                    Publier("commande refusee raison=" + dossier.dernierRefus);
                }
            });
            return true;
        }

        /// <summary>
        /// Only flags the need for a reread and logs; it starts no read.
        /// </summary>
        public static void Invalider(string cause)
        {
            RelectureDemandee = true;
            Debug.Log("[BBBUI2] UI2_CREATION_MODELE invalidation cause=" + (cause ?? "(inconnue)"));
        }

        /// <summary>
        /// Reprise au démarrage ou au retour : relit la liste des dossiers
        /// sans rejouer aucun geste.
        /// </summary>
        public static void Reprendre()
        {
            // Resume without a callback.
            Reprendre(null);
        }

        /// <summary>
        /// fini(succeeded, wait) with a wait that is always 0 here.
        /// </summary>
        public static void Reprendre(Action<bool, int> fini)
        {
            // The forced state is resolved first, since it may replace the transport.
            ResoudreLeForcageUneFois();
            // Rights are requested but not awaited; the gate below uses whatever rights are held.
            LireLesDroits();
            // A closed reading gate makes the model unavailable with that reason.
            string refus = RefusDeLaLecture();
            if (refus.Length > 0)
            {
                etatDuModele = EtatDuModele.Indisponible;
                raisonDIndisponibilite = refus;
                Publier("indisponible raison=" + refus);
                Rendre(fini, false, 0);
                return;
            }
            raisonDIndisponibilite = string.Empty;
            // A list read already in flight is not doubled: a reread is flagged and the call
            // reported as accepted.
            if (LectureEnVol)
            {
                Invalider("reprise-pendant-lecture");
                Rendre(fini, true, 0);
                return;
            }
            // The reread flag is cleared because this read serves it.
            RelectureDemandee = false;
            LectureEnVol = true;
            string compte = Compte;
            // Generation and account captured to drop a read overtaken by OublierLeCompte.
            int generation = generationDAffichage;
            Atelier.Lister(string.Empty, reponse =>
            {
                LectureEnVol = false;
                // A dropped read reports failure to fini but changes nothing.
                if (generation != generationDAffichage || !string.Equals(compte, Compte, StringComparison.Ordinal))
                {
                    Debug.Log("[BBBUI2] UI2_CREATION_MODELE liste jetee cause=generation-perimee");
                    Rendre(fini, false, 0);
                    return;
                }
                if (!reponse.succes)
                {
                    // A lost answer is recoverable; a refusal makes the model unavailable with the
                    // server's reason.
                    etatDuModele = reponse.transport ? EtatDuModele.ErreurRecuperable : EtatDuModele.Indisponible;
                    if (!reponse.transport) raisonDIndisponibilite = reponse.refus ?? RaisonForgeIndisponible;
                    Publier("liste refusee raison=" + (reponse.refus ?? "(transport)"));
                    Rendre(fini, false, 0);
                    return;
                }
                // Snapshots are merged before the model state is set, so Vide reflects the merged
                // list.
                FusionnerLaPage(reponse.page);
                // Vide is only declared after a successful read, never after a failure.
                etatDuModele = dossiers.Count == 0 ? EtatDuModele.Vide : EtatDuModele.Pret;
                Publier("liste lue dossiers=" + dossiers.Count);
                // Pending keys are checked after the merge, so a creation found by its key is
                // already listed.
                ReprendreLesClefsEnAttente();
                // Une page partielle ne suffit pas: la liste des actifs complète
                // les dossiers vivants quand le serveur suit la file.
                if (reponse.page.servie && reponse.page.curseurSuivant.Length > 0 && ServeurSuitLaFile)
                    CompleterLesActifs(compte, generation, reponse.page);
                Rendre(fini, true, 0);
            });
        }

        /// <summary>
        /// Les dossiers vivants du joueur, par leur propre lecture. Un dossier
        /// local non terminal absent de la première page et des actifs est relu.
        /// </summary>
        static void CompleterLesActifs(string compte, int generation,
            UI2CreationContrat.Page premiere)
        {
            // Active creations are merged first, then any held live dossier missing from both
            // lists is reread one by one; a 404 then removes it.
            Atelier.ListerLesActifs(actifs =>
            {
                if (generation != generationDAffichage ||
                    !string.Equals(compte, Compte, StringComparison.Ordinal)) return;
                // A failed active read only logs; the partial first page stays merged.
                if (!actifs.succes || !actifs.page.servie || actifs.page.dossiers == null)
                {
                    Debug.Log("[BBBUI2] UI2_CREATION_MODELE actifs non lus raison=" + (actifs.refus ?? "(transport)"));
                    return;
                }
                for (int i = 0; i < actifs.page.dossiers.Length; i++)
                    AppliquerLInstantane(actifs.page.dossiers[i]);
                // Only served, non-terminal dossiers with an id are candidates; provisional ones
                // are never reread this way.
                List<Dossier> perdus = null;
                for (int i = 0; i < dossiers.Count; i++)
                {
                    Dossier local = dossiers[i];
                    if (local.Identifiant.Length != 0 && local.instantane.servi &&
                        !UI2CreationContrat.PhaseTerminale(local.instantane.phase) &&
                        !PageContient(premiere, local.Identifiant) &&
                        !PageContient(actifs.page, local.Identifiant))
                    {
                        (perdus ?? (perdus = new List<Dossier>())).Add(local);
                    }
                }
                // Rereads are collected first and started after the loop, since a synchronous
                // answer can remove dossiers.
                if (perdus != null)
                    for (int i = 0; i < perdus.Count; i++) Relire(perdus[i]);
                Publier("actifs lus dossiers=" + actifs.page.dossiers.Length
                    + " relus=" + (perdus != null ? perdus.Count : 0));
            });
        }

        /// <summary>
        /// Ordinal id match within one page; a page without dossiers contains nothing.
        /// </summary>
        static bool PageContient(UI2CreationContrat.Page page, string creationId)
        {
            if (page.dossiers == null) return false;
            for (int i = 0; i < page.dossiers.Length; i++)
                if (string.Equals(page.dossiers[i].creationId, creationId, StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// Null-safe callback helper.
        /// </summary>
        static void Rendre(Action<bool, int> fini, bool reussi, int attenteSecondes)
        {
            if (fini != null) fini(reussi, attenteSecondes);
        }

        // Une page complète retire les dossiers servis qui n'y figurent plus;
        // une page partielle ne retire rien.
        static void FusionnerLaPage(UI2CreationContrat.Page page)
        {
            // An unserved page, or one without dossiers, changes nothing.
            if (!page.servie || page.dossiers == null) return;
            for (int i = 0; i < page.dossiers.Length; i++)
                AppliquerLInstantane(page.dossiers[i]);
            // A partial page cannot prove a creation is gone, so nothing is removed.
            if (page.curseurSuivant.Length > 0)
            {
                Debug.Log("[BBBUI2] UI2_CREATION_MODELE page partielle consequence=aucun-retrait");
                return;
            }
            // Walks backwards so removing an entry does not skip the next one.
            for (int i = dossiers.Count - 1; i >= 0; i--)
            {
                Dossier local = dossiers[i];
                // Provisional dossiers and those with a gesture in flight are never removed by a
                // list.
                if (local.Identifiant.Length == 0 || local.ActionEnVol) continue;
                bool present = false;
                for (int j = 0; j < page.dossiers.Length && !present; j++)
                    present = string.Equals(page.dossiers[j].creationId, local.Identifiant, StringComparison.Ordinal);
                if (!present)
                {
                    Debug.Log("[BBBUI2] UI2_CREATION_MODELE dossier retire creation=" + local.Identifiant +
                        " cause=absent-de-la-liste");
                    dossiers.RemoveAt(i);
                }
            }
        }

        // Seules les admissions en attente sont vérifiées par leur clef; les
        // autres gestes en attente sont résolus sans renvoi.
        static void ReprendreLesClefsEnAttente()
        {
            // Keys belong to the current account.
            string compte = Compte;
            // Every pending key of the account, of any operation.
            IList<UI2CreationCommandes.Ordre> ordres = UI2CreationCommandes.Ordres(compte);
            for (int i = 0; i < ordres.Count; i++)
            {
                UI2CreationCommandes.Ordre ordre = ordres[i];
                // Non-admission keys are resolved without being resent; the gesture must be made
                // again by the player.
                if (ordre.operation != UI2CreationCommandes.Operation.Creation)
                {
                    UI2CreationCommandes.Resoudre(compte, ordre.clef);
                    continue;
                }
                // Captured per key so each answer checks the generation on its own.
                int generation = generationDAffichage;
                // Each admission key is read independently, and answers may arrive in any order.
                Atelier.RelireParRequete(ordre.clef, reponse =>
                {
                    if (generation != generationDAffichage ||
                        !string.Equals(compte, Compte, StringComparison.Ordinal)) return;
                    if (reponse.succes)
                    {
                        UI2CreationCommandes.Resoudre(compte, ordre.clef);
                        // The provisional dossier is looked up before the merge, since it is the
                        // one carrying the key.
                        Dossier provisoire = DossierEnRepriseDe(ordre.clef);
                        Dossier admis = AppliquerLInstantane(reponse.instantane);
                        // The served dossier replaces the provisional one and carries over its
                        // wish and name.
                        if (provisoire != null && admis != provisoire)
                        {
                            if (admis != null)
                            {
                                admis.voeu = provisoire.voeu;
                                admis.nomPrive = provisoire.nomPrive;
                            }
                            dossiers.Remove(provisoire);
                        }
                        etatDuModele = EtatDuModele.Pret;
                        Publier("commande retrouvee par sa clef");
                        return;
                    }
                    // Other failures leave the key pending for the next resume.
                    if (reponse.introuvable)
                    {
                        // An absence is noted; the key is dropped only once UI2CreationCommandes
                        // deems it abandonable, and the request is never resent automatically.
                        UI2CreationCommandes.NoterUneAbsence(compte, ordre.clef);
                        // Until then a 404 can still be a creation not yet visible, so the key is
                        // kept.
                        if (UI2CreationCommandes.AbandonnableMaintenant(ordre, MaintenantUnix()))
                        {
                            UI2CreationCommandes.Resoudre(compte, ordre.clef);
                            Dossier provisoire = DossierEnRepriseDe(ordre.clef);
                            if (provisoire != null) dossiers.Remove(provisoire);
                            if (ordre.operation == UI2CreationCommandes.Operation.Creation)
                            {
                                derniereRaison = RaisonForgeIndisponible;
                                etapeDuBrouillon = Etape.Refus;
                            }
                            Debug.LogWarning("[BBBUI2] UI2_CREATION_MODELE commande abandonnee cause=absente-et-agee consequence=aucun-renvoi-automatique");
                            Publier("commande perdue — a refaire par le joueur");
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Rereads one served dossier. A 404 removes it, and other failures change nothing.
        /// </summary>
        public static void Relire(Dossier dossier)
        {
            // Provisional dossiers and a closed reading gate skip the read.
            if (dossier == null || dossier.Identifiant.Length == 0 || RefusDeLaLecture().Length > 0) return;
            string compte = Compte;
            int generation = generationDAffichage;
            Atelier.Relire(dossier.Identifiant, reponse =>
            {
                if (generation != generationDAffichage ||
                    !string.Equals(compte, Compte, StringComparison.Ordinal)) return;
                if (reponse.succes)
                {
                    AppliquerLInstantane(reponse.instantane);
                    Publier("dossier relu");
                    return;
                }
                // Not found means the creation no longer exists for this account.
                if (reponse.introuvable)
                {
                    dossiers.Remove(dossier);
                    Publier("dossier disparu");
                }
            });
        }

        /// <summary>
        /// Bumping the display generation makes every callback already in flight drop its answer;
        /// rights, typing state and extended caches are cleared too.
        /// </summary>
        public static void OublierLeCompte()
        {
            dossierConsulte = null;
            // Incremented before the list is cleared, so callbacks check a generation that no
            // longer matches.
            generationDAffichage++;
            dossiers.Clear();
            etatDuModele = EtatDuModele.Chargement;
            raisonDIndisponibilite = string.Empty;
            compteDuModele = string.Empty;
            LectureEnVol = false;
            RelectureDemandee = false;
            etapeDuBrouillon = Etape.Saisie;
            derniereRaison = string.Empty;
            ordreReserve = null;
            palierChoisiParLeJoueur = false;
            droits = default(UI2CreationContrat.Droits);
            compteDesDroits = string.Empty;
            lectureDesDroitsEnVol = false;
            // Queue positions and pause tracking are part of the workshop state read for the
            // account.
            OublierLAtelierLu();
            OublierLAtelier();
            Debug.Log("[BBBUI2] UI2_CREATION_MODELE compte oublie consequence=dossiers-purges");
        }

        /// <summary>
        /// Also keeps only the stored wishes of the new identity.
        /// </summary>
        public static void OublierLeCompte(string nouvelleIdentite)
        {
            OublierLeCompte();
            // A null identity is treated as empty.
            UI2VoeuxDeCreation.GarderSeulement(nouvelleIdentite ?? string.Empty);
        }

        /// <summary>
        /// Restores a dossier's wish, tier and subject from UI2VoeuxDeCreation when it has no wish
        /// and is not ready.
        /// </summary>
        static void CompleterLeVoeuGarde(Dossier dossier)
        {
            // A dossier that already holds a wish keeps it.
            if (dossier == null || !string.IsNullOrEmpty(dossier.voeu) || dossier.Etat == EtatDeDossier.Prete) return;
            UI2VoeuxDeCreation.Entree garde = UI2VoeuxDeCreation.Lire(Compte, dossier.Identifiant, MaintenantUnix());
            if (garde == null) return;
            dossier.voeu = garde.voeu;
            // The stored tier is clamped to 0..2, so a stored 5 becomes Or.
            dossier.palierDemande = (Palier)Mathf.Clamp(garde.palier, 0, 2);
            dossier.sujetDemande = (Sujet)garde.sujet;
        }

        /// <summary>
        /// Reopens the request screen with this dossier's wish; refused without a wish or with a
        /// closed gate.
        /// </summary>
        public static bool RecommencerAvecLeVoeu(Dossier dossier)
        {
            // Both a held wish and an open gate are needed.
            if (dossier == null || string.IsNullOrEmpty(dossier.voeu) || RefusDeLaPorte().Length > 0) return false;
            return UI2AtelierScreen.OuvrirLaReprise(UI2AtelierPresentation.OrigineDuMenuCourant(), dossier.Identifiant);
        }

        /// <summary>
        /// Only a change to a non-empty account flags a reread; the same account again does
        /// nothing.
        /// </summary>
        public static void SuivreLeCompte(string compte)
        {
            string valeur = (compte ?? string.Empty).Trim();
            // Compared after trimming, ordinally.
            if (string.Equals(valeur, compteDuModele, StringComparison.Ordinal)) return;
            compteDuModele = valeur;
            // An empty account is stored but requests no reread.
            if (valeur.Length == 0) return;
            Invalider("compte-etabli");
        }

        /// <summary>
        /// Seconds since the Unix epoch in UTC, or the override clock's value when one is set.
        /// </summary>
        public static double MaintenantUnix()
        {
            Func<double> horloge = Horloge;
            // The override is read once per call.
            return horloge != null ? horloge() : (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// Like OublierLeCompte, but also drops the transport, the clock override and the wallet
        /// counter, without touching the typing flow.
        /// </summary>
        static void ReinitialiserLeModele()
        {
            dossierConsulte = null;
            generationDAffichage++;
            dossiers.Clear();
            // The next Atelier read creates the backend transport again, unless a forced state
            // sets one.
            atelier = null;
            etatDuModele = EtatDuModele.Chargement;
            raisonDIndisponibilite = string.Empty;
            compteDuModele = string.Empty;
            LectureEnVol = false;
            RelectureDemandee = false;
            droits = default(UI2CreationContrat.Droits);
            compteDesDroits = string.Empty;
            lectureDesDroitsEnVol = false;
            // The clock override is dropped so MaintenantUnix uses the system clock.
            Horloge = null;
            RelecturesDuPortefeuilleDemandees = 0;
            OublierLAtelierLu();
            OublierLAtelier();
        }

        /// <summary>
        /// Clears queue positions and pause tracking read from the workshop.
        /// </summary>
        static void OublierLAtelierLu()
        {
            positionsDansLaFile.Clear();
            longueurDeLaFile = -1;
            lectureDeLaFileEnVol = false;
            pauseVue = false;
            repriseAAnnoncer = false;
        }

        /// <summary>
        /// Any tier other than Argent and Or maps to C.
        /// </summary>
        public static string Lettre(Palier palier)
        {
            switch (palier)
            {
                case Palier.Argent: return "A";
                case Palier.Or: return "S";
                default: return "C";
            }
        }

        /// <summary>
        /// Finds the dossier of a delivered content through UI2Resultat; null when none holds it.
        /// </summary>
        public static string LettreDeLaCreature(string identifiant)
        {
            // The letter comes from the served reservation tier when one is held.
            Dossier dossier = UI2Resultat.DossierDuContenu(identifiant);
            return dossier == null ? null : Lettre(dossier.Palier);
        }

        /// <summary>
        /// Exact match on C, A or S; anything else, null included, gives null.
        /// </summary>
        public static Palier? PalierDeLaLettre(string lettre)
        {
            for (int i = 0; i < Paliers.Length; i++)
                if (string.Equals(Lettre(Paliers[i]), lettre, StringComparison.Ordinal))
                    return Paliers[i];
            return null;
        }

        /// <summary>
        /// Bronze and any other value use the plain seal.
        /// </summary>
        public static UI2Role SceauDe(Palier palier)
        {
            switch (palier)
            {
                case Palier.Argent: return UI2Role.SceauRangA;
                case Palier.Or: return UI2Role.SceauRangS;
                default: return UI2Role.SceauRang;
            }
        }

        /// <summary>
        /// Falls back to a fixed term when the token layer has none for the letter.
        /// </summary>
        public static string TermeDuNom(Palier palier)
        {
            // The term is looked up by tier letter, not by enum name.
            string terme = UI2JetonDeCreation.TermeDuTier(Lettre(palier));
            return !string.IsNullOrEmpty(terme) ? terme : "ui2_c6_tier_inconnu";
        }

        /// <summary>
        /// The name depends on the tier letter and the requested language.
        /// </summary>
        public static string NomDuPalier(Palier palier, string langue)
        {
            return UI2JetonDeCreation.NomDuTier(Lettre(palier), langue);
        }

        /// <summary>
        /// One promise term per tier; Bronze and any other value use the C term.
        /// </summary>
        public static string TermeDeLaPromesse(Palier palier)
        {
            switch (palier)
            {
                case Palier.Argent: return "ui2_creation_palier_a_promesse";
                case Palier.Or: return "ui2_creation_palier_s_promesse";
                default: return "ui2_creation_palier_c_promesse";
            }
        }

        /// <summary>
        /// Steps that belong to the typed request rather than to a dossier.
        /// </summary>
        public static bool EtapeDeBrouillon(Etape etape)
        {
            return etape == Etape.Saisie || etape == Etape.Confirmation || etape == Etape.Refus;
        }

        /// <summary>
        /// Steps that come from a dossier.
        /// </summary>
        public static bool EtapeDeDossier(Etape etape)
        {
            return etape == Etape.File || etape == Etape.Prete;
        }

        /// <summary>
        /// Each getter resolves the forced state before answering.
        /// </summary>
        public static Etape EtapeDuBrouillon { get { ResoudreLeForcageUneFois(); return etapeDuBrouillon; } }
        public static Sujet SujetCourant { get { ResoudreLeForcageUneFois(); return sujet; } }
        public static Palier PalierChoisi { get { ResoudreLeForcageUneFois(); return palierChoisi; } }
        public static string Voeu { get { ResoudreLeForcageUneFois(); return voeuCourant; } }
        public static string CategorieAccessoire { get { ResoudreLeForcageUneFois(); return categorieAccessoire; } }
        public static string DerniereRaison { get { ResoudreLeForcageUneFois(); return derniereRaison; } }
        public static bool HorlogeGelee { get { ResoudreLeForcageUneFois(); return horlogeGelee; } }

        /// <summary>
        /// Wallet counts by tier index from UI2Stubs.
        /// </summary>
        public static int Jetons(Palier palier) { return UI2Stubs.JetonsDeCreation((int)palier); }
        public static int JetonsReserves(Palier palier) { return UI2Stubs.JetonsDeCreationReserves((int)palier); }
        public static int JetonsDisponibles(Palier palier) { return UI2Stubs.JetonsDeCreationDisponibles((int)palier); }
        /// <summary>
        /// Never below 0: 0 available gives 0, 3 gives 2.
        /// </summary>
        public static int JetonsApresDepense(Palier palier) { return Mathf.Max(0, JetonsDisponibles(palier) - 1); }
        /// <summary>
        /// One available token is enough.
        /// </summary>
        public static bool PeutPayer(Palier palier) { return JetonsDisponibles(palier) > 0; }

        /// <summary>
        /// Takes the catalog name at the tier's index: Bronze the first, Or the third. Empty when
        /// the catalog is null or shorter.
        /// </summary>
        public static string CreatureIllustrant(Palier palier)
        {
            IList<string> noms = UI2CreatureCatalog.NomsConnus();
            int rang = (int)palier;
            // Example: a catalog of two names gives an empty result for Or.
            if (noms != null && noms.Count > rang) return noms[rang];
            return string.Empty;
        }

        /// <summary>
        /// Restarts the typed request for a subject: back to Saisie, previous reason cleared,
        /// reserved key released and a payable tier preselected unless the player chose one.
        /// </summary>
        public static void Commencer(Sujet nouveauSujet)
        {
            ResoudreLeForcageUneFois();
            sujet = nouveauSujet;
            etapeDuBrouillon = Etape.Saisie;
            derniereRaison = string.Empty;
            // A key reserved by an earlier Demander is released, so it does not stay pending.
            LibererLOrdreReserve();
            // Runs after the reset so the preselection sees the current wallet.
            PreselectionnerUnPalierPossede();
            Publier("commencer sujet=" + nouveauSujet + " dossiers=" + Dossiers.Count);
        }

        /// <summary>
        /// Bronze chosen automatically with no Bronze token but an Argent one switches to Argent;
        /// with no payable tier the choice stays.
        /// </summary>
        static void PreselectionnerUnPalierPossede()
        {
            // A tier the player picked, or one that can be paid, is left alone.
            if (palierChoisiParLeJoueur || PeutPayer(palierChoisi)) return;
            // Tiers are tried in order Bronze, Argent, Or.
            foreach (Palier palier in Paliers)
            {
                if (!PeutPayer(palier)) continue;
                Debug.Log("[BBBUI2] UI2_CREATION palier-preselectionne=" + palier +
                    " cause=aucun-jeton-du-palier-" + palierChoisi);
                palierChoisi = palier;
                return;
            }
        }

        /// <summary>
        /// Only while typing; a null text becomes empty.
        /// </summary>
        public static void EcrireLeVoeu(string texte)
        {
            ResoudreLeForcageUneFois();
            // Outside Saisie the edit is logged and ignored.
            if (!ExigerLeBrouillon(Etape.Saisie, "EcrireLeVoeu")) return;
            voeuCourant = texte ?? string.Empty;
            Publier("voeu longueur=" + voeuCourant.Length);
        }

        /// <summary>
        /// Only while typing; the pick is remembered so Commencer keeps it.
        /// </summary>
        public static void ChoisirLePalier(Palier palier)
        {
            ResoudreLeForcageUneFois();
            if (!ExigerLeBrouillon(Etape.Saisie, "ChoisirLePalier")) return;
            palierChoisi = palier;
            // From now on Commencer stops preselecting.
            palierChoisiParLeJoueur = true;
            Publier("palier=" + palier);
        }

        /// <summary>
        /// Only while typing; an empty category is ignored.
        /// </summary>
        public static void ChoisirLaCategorie(string categorie)
        {
            ResoudreLeForcageUneFois();
            // Checked before the step so an empty category is ignored without logging a refusal.
            if (string.IsNullOrEmpty(categorie)) return;
            if (!ExigerLeBrouillon(Etape.Saisie, "ChoisirLaCategorie")) return;
            categorieAccessoire = categorie;
            Publier("categorie=" + categorie);
        }

        /// <summary>
        /// Trimmed wish of at least LongueurMinimaleDuVoeu characters; '  ab  ' is not enough.
        /// </summary>
        public static bool VoeuSoumettable
        {
            get { return !string.IsNullOrEmpty(Voeu) && Voeu.Trim().Length >= LongueurMinimaleDuVoeu; }
        }

        /// <summary>
        /// Moves from Saisie to Confirmation after local checks, in order: wish length, gate, slot,
        /// tokens, then at most two active dossiers. It then reserves a key for Confirmer. Each
        /// refusal records derniereRaison and publishes, but stays in Saisie.
        /// </summary>
        public static bool Demander()
        {
            ResoudreLeForcageUneFois();
            if (!ExigerLeBrouillon(Etape.Saisie, "Demander")) return false;
            // A short wish returns false without recording a reason.
            if (!VoeuSoumettable) return false;
            // The gate reason is shown as is.
            string refus = RefusDeLaPorte();
            if (refus.Length > 0)
            {
                derniereRaison = refus;
                Publier("refus raison=" + derniereRaison);
                return false;
            }
            // An accessory needs its category's slot open.
            if (sujet == Sujet.Accessoire && !EmplacementOuvert(categorieAccessoire))
            {
                derniereRaison = "creation_slot_unsupported";
                Publier("refus raison=" + derniereRaison);
                return false;
            }
            // Needs a token in the chosen tier.
            if (!PeutPayer(palierChoisi))
            {
                derniereRaison = RaisonSoldeInsuffisant;
                Publier("refus raison=" + derniereRaison);
                return false;
            }
            // Counts active dossiers of every tier, provisional ones included.
            if (DossiersActifs >= 2)
            {
                derniereRaison = "creation_active_reservation_limit_reached";
                Publier("refus raison=" + derniereRaison);
                return false;
            }
            // Any previous reservation is released before a new key is taken.
            LibererLOrdreReserve();
            string raison;
            // The key is persisted now, before the player confirms, so Confirmer can send at once.
            if (!UI2CreationCommandes.Poser(Compte, UI2CreationCommandes.Operation.Creation,
                string.Empty, MaintenantUnix(), out ordreReserve, out raison))
            {
                derniereRaison = RaisonForgeIndisponible;
                Publier("refus raison=clef-non-persistee:" + raison);
                return false;
            }
            // The typed request waits for confirmation with the key held.
            etapeDuBrouillon = Etape.Confirmation;
            Publier("confirmation palier=" + palierChoisi);
            return true;
        }

        /// <summary>
        /// Rechecks the gate, since it may have closed during confirmation. With no key reserved or
        /// a closed gate the request moves to Refus; on acceptance it returns to Saisie and the
        /// admission is emitted without a private name.
        /// </summary>
        public static Verdict Confirmer()
        {
            ResoudreLeForcageUneFois();
            if (!ExigerLeBrouillon(Etape.Confirmation, "Confirmer")) return Verdict.Ignoree;
            // The reserved key is read here and handed to the admission.
            UI2CreationCommandes.Ordre ordre = ordreReserve;
            // No reserved key: nothing can be sent safely, so the request is refused.
            if (ordre == null)
            {
                derniereRaison = RaisonForgeIndisponible;
                etapeDuBrouillon = Etape.Refus;
                Publier("refus raison=aucune-clef-reservee");
                return Verdict.Refusee;
            }
            // The gate alone is rechecked; tokens and active dossiers are not.
            string refus = RefusDeLaPorte();
            if (refus.Length > 0)
            {
                LibererLOrdreReserve();
                derniereRaison = refus;
                etapeDuBrouillon = Etape.Refus;
                Publier("refus raison=" + derniereRaison);
                return Verdict.Refusee;
            }
            // The key is detached before emitting, so LibererLOrdreReserve cannot resolve it
            // afterwards.
            ordreReserve = null;
            derniereRaison = string.Empty;
            etapeDuBrouillon = Etape.Saisie;
            // The typed wish stays in voeuCourant until the dossier turns ready or is kept.
            EmettreLAdmission(ordre, sujet, categorieAccessoire, palierChoisi, voeuCourant, string.Empty);
            return Verdict.Acceptee;
        }

        /// <summary>
        /// Resolves the reserved key so it does not stay pending, then forgets it.
        /// </summary>
        static void LibererLOrdreReserve()
        {
            if (ordreReserve == null) return;
            UI2CreationCommandes.Resoudre(Compte, ordreReserve.clef);
            ordreReserve = null;
        }

        /// <summary>
        /// Only during confirmation; releases the key and returns to typing.
        /// </summary>
        public static void Annuler()
        {
            ResoudreLeForcageUneFois();
            if (!ExigerLeBrouillon(Etape.Confirmation, "Annuler")) return;
            LibererLOrdreReserve();
            etapeDuBrouillon = Etape.Saisie;
            Publier("annule");
        }

        /// <summary>
        /// Only from Refus; returns to typing and clears the reason.
        /// </summary>
        public static void Reecrire()
        {
            ResoudreLeForcageUneFois();
            if (!ExigerLeBrouillon(Etape.Refus, "Reecrire")) return;
            etapeDuBrouillon = Etape.Saisie;
            derniereRaison = string.Empty;
            Publier("reecrire");
        }

        /// <summary>
        /// Logs and refuses when the typed request is not at the expected step.
        /// </summary>
        static bool ExigerLeBrouillon(Etape attendue, string commande)
        {
            if (etapeDuBrouillon == attendue) return true;
            RefuserLaTransition(commande, "brouillon en " + etapeDuBrouillon + ", attendu " + attendue);
            return false;
        }

        // Le refus ne change pas le modèle: il est seulement journalisé.
        static void RefuserLaTransition(string commande, string pourquoi)
        {
            // The log counts dossiers through Dossiers, which resolves the forced state.
            Debug.LogWarning("[BBBUI2] UI2_CREATION_TRANSITION_REFUSEE " + commande +
                " ignoree (" + pourquoi + ") — dossiers=" + Dossiers.Count);
        }

        /// <summary>
        /// Every change bumps Revision, logs the current step and raises Change. The log reads
        /// Courante, which goes through DossierEnAvant.
        /// </summary>
        static void Publier(string detail)
        {
            // Bumped before listeners run, so they see the new value.
            Revision++;
            Debug.Log("[BBBUI2] UI2_CREATION " + detail + " etape=" + Courante);
            // Read into a local before invoking.
            Action change = Change;
            if (change != null) change();
        }

        /// <summary>
        /// Runs the environment lookup at most once.
        /// </summary>
        static void ResoudreLeForcageUneFois()
        {
            // Set before applying, so reading state during application does not recurse.
            if (forcageResolu) return;
            forcageResolu = true;
            // An empty or missing value leaves the model at its nominal state.
            string valeur = UI2Dev.ReadGuardedEnvironmentVariable(EnvironmentVariable);
            if (string.IsNullOrEmpty(valeur)) return;
            AppliquerLEtatForce(valeur);
        }

        /// <summary>
        /// Resets the model and installs a fresh ForgeLocale before applying the named state. An
        /// unknown value still leaves a reset model on the local forge with the demonstration wish;
        /// only the frozen clock is undone.
        /// </summary>
        public static void AppliquerLEtatForce(string valeur)
        {
            // Values are trimmed and lower-cased, so ' Prete ' matches 'prete'.
            string etat = (valeur ?? string.Empty).Trim().ToLowerInvariant();
            forcageResolu = true;
            horlogeGelee = true;
            voeuCourant = UI2Stubs.VoeuDeDemonstration;
            palierChoisi = Palier.Bronze;
            palierChoisiParLeJoueur = false;
            // The reset also clears the transport, which the next line replaces.
            ReinitialiserLeModele();
            ordreReserve = null;
            // All forced dossiers live in this forge, so later gestures act on them locally.
            ForgeLocale forge = new ForgeLocale();
            Atelier = forge;
            // Kind and slot come from the subject and category chosen before forcing.
            UI2CreationContrat.Genre genre = sujet == Sujet.Creature
                ? UI2CreationContrat.Genre.Creature : UI2CreationContrat.Genre.Accessoire;
            UI2CreationContrat.Emplacement emplacement = sujet == Sujet.Creature
                ? UI2CreationContrat.Emplacement.Aucun
                : UI2CreationContrat.EmplacementDeLaCategorie(categorieAccessoire);
            // Typing states only set the step; dossier states seed one creation in the given
            // phase.
            switch (etat)
            {
                case "saisie":
                    etapeDuBrouillon = Etape.Saisie;
                    break;
                case "confirmation":
                    etapeDuBrouillon = Etape.Confirmation;
                    break;
                case "file":
                    etapeDuBrouillon = Etape.Saisie;
                    PoserUnEtatForce(forge, genre, emplacement, UI2CreationContrat.Phase.PlanchesEnCours,
                        UI2CreationContrat.RaisonDAttente.Aucune, 1, 1, false, string.Empty,
                        UI2CreationContrat.EtatDeReservation.Reservee, false);
                    break;
                case "choix":
                    etapeDuBrouillon = Etape.Saisie;
                    PoserUnEtatForce(forge, genre, emplacement, UI2CreationContrat.Phase.AttenteDuChoix,
                        UI2CreationContrat.RaisonDAttente.Aucune, 1, 1, true, string.Empty,
                        UI2CreationContrat.EtatDeReservation.Reservee, false);
                    break;
                case "verification":
                    etapeDuBrouillon = Etape.Saisie;
                    PoserUnEtatForce(forge, genre, emplacement, UI2CreationContrat.Phase.ModeleEnCours,
                        UI2CreationContrat.RaisonDAttente.ModerationEnCours, 0, 1, true, string.Empty,
                        UI2CreationContrat.EtatDeReservation.Reservee, false);
                    break;
                case "indisponible":
                    etapeDuBrouillon = Etape.Saisie;
                    PoserUnEtatForce(forge, genre, emplacement, UI2CreationContrat.Phase.PlanchesEnFile,
                        UI2CreationContrat.RaisonDAttente.Capacite, 1, 1, false, string.Empty,
                        UI2CreationContrat.EtatDeReservation.Reservee, false);
                    break;
                case "panne":
                    etapeDuBrouillon = Etape.Saisie;
                    PoserUnEtatForce(forge, genre, emplacement, UI2CreationContrat.Phase.Echec,
                        UI2CreationContrat.RaisonDAttente.Aucune, 1, 1, false, string.Empty,
                        UI2CreationContrat.EtatDeReservation.Liberee, false);
                    break;
                case "prete":
                    etapeDuBrouillon = Etape.Saisie;
                    PoserUnEtatForce(forge, genre, emplacement, UI2CreationContrat.Phase.Prete,
                        UI2CreationContrat.RaisonDAttente.Aucune, 0, 1, true, string.Empty,
                        UI2CreationContrat.EtatDeReservation.Debitee, true);
                    break;
                case "refus_solde":
                    etapeDuBrouillon = Etape.Refus;
                    derniereRaison = RaisonSoldeInsuffisant;
                    break;
                case "refus_file":
                    etapeDuBrouillon = Etape.Refus;
                    derniereRaison = RaisonForgeIndisponible;
                    break;
                case "refus_contenu":
                    etapeDuBrouillon = Etape.Refus;
                    derniereRaison = RaisonVoeuRefuse;
                    voeuCourant = UI2Stubs.VoeuRefuseDeDemonstration;
                    break;
                // Unknown values log the accepted list and return before the final log.
                default:
                    horlogeGelee = false;
                    Debug.LogWarning("[BBBUI2] UI2_CREATION_FORCE valeur inconnue « " + valeur +
                        " » — attendu saisie|confirmation|file|choix|verification|indisponible|panne|prete|refus_solde|refus_file|refus_contenu. Etat laisse au nominal.");
                    return;
            }
            // Logs the resulting step, reason and dossier count.
            Debug.Log("[BBBUI2] UI2_CREATION_FORCE etat=" + Courante + " raison=" + derniereRaison +
                " dossiers=" + Dossiers.Count + " horlogeGelee=" + horlogeGelee);
        }

        /// <summary>
        /// Seeds the forge and the model with the same body under the fixed id 'cre_' plus 31 zeros
        /// and '1', so later gestures against the forge find it. A ready state uses the
        /// illustrating catalog name as content id.
        /// </summary>
        static void PoserUnEtatForce(ForgeLocale fixture, UI2CreationContrat.Genre genre,
            UI2CreationContrat.Emplacement emplacement, UI2CreationContrat.Phase phase,
            UI2CreationContrat.RaisonDAttente attente, int rerollsRestants, int series,
            bool serieExposee, string candidatElu, UI2CreationContrat.EtatDeReservation reservation,
            bool avecResultat)
        {
            // A null private name leaves it out of the body; the dossier's name is set locally
            // below.
            string corps = CorpsDInstantane("cre_" + "0".PadLeft(31, '0') + "1", 0, genre, emplacement,
                palierChoisi, phase, attente, rerollsRestants, series, serieExposee, candidatElu,
                reservation, avecResultat, avecResultat ? CreatureIllustrant(palierChoisi) : null, null);
            UI2CreationContrat.Instantane instantane;
            string motif;
            if (!UI2CreationContrat.LireInstantane(corps, out instantane, out motif))
            {
                Debug.LogWarning("[BBBUI2] UI2_CREATION_FORCE etat force hors contrat raison=" + motif);
                return;
            }
            // Stored in the forge first, so rereads return the same snapshot.
            fixture.Poser(corps);
            // Merged as a new dossier, then given the typed wish, tier, subject and a fixed name.
            Dossier dossier = AppliquerLInstantane(instantane);
            if (dossier != null)
            {
                // The forced dossier carries the demonstration wish typed above.
                dossier.voeu = voeuCourant;
                dossier.palierDemande = palierChoisi;
                dossier.sujetDemande = sujet;
                dossier.nomPrive = "MIRLO";
            }
        }

        /// <summary>
        /// Resets the typing flow and the model for tests.
        /// </summary>
        public static void ResetForTests()
        {
            etapeDuBrouillon = Etape.Saisie;
            sujet = Sujet.Creature;
            palierChoisi = Palier.Bronze;
            palierChoisiParLeJoueur = false;
            voeuCourant = string.Empty;
            categorieAccessoire = "hats";
            derniereRaison = string.Empty;
            ordreReserve = null;
            horlogeGelee = false;
            forcageResolu = false;
            // The forced-state flag was cleared above, so the next access reads the environment
            // again.
            ReinitialiserLeModele();
            // Drops every Change subscriber.
            Change = null;
        }
    }
}
