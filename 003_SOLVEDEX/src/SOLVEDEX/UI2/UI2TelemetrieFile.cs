using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// File de télémétrie client locale.
    ///
    /// Un événement n'est jamais perdu sur le seul motif d'une émission
    /// décidée pendant une indisponibilité réseau : il attend dans la file
    /// et il est relu au prochain démarrage.
    ///
    /// Forme sérialisée : un fichier JSON versionné (`version`), les
    /// événements dans leur ordre de dépôt, le dernier compteur par session
    /// et l'état clos/ouvert des sessions. Le chemin parent est CRÉÉ s'il
    /// est absent à l'écriture. Un fichier illisible ou d'une version
    /// inconnue NE CASSE JAMAIS le démarrage : il est jeté, avec trace.
    ///
    /// Session récupérée au démarrage : une session encore OUVERTE dans le
    /// fichier est fermée sur place, et un
    /// `app_session_end{reason=crash_recovered}` est enfilé pour le prochain
    /// envoi. Le seul signal disponible côté client est le fichier lui-même.
    /// </summary>
    public sealed class UI2TelemetrieFile
    {
        /// <summary>
        /// Taille maximale de la file. Au-delà, les événements les PLUS
        /// VIEUX sont jetés pour faire place.
        /// </summary>
        public const int Plafond = 500;

        /// <summary>Nom du fichier dans la racine configurée.</summary>
        public const string NomDuFichier = "telemetry-queue.json";

        /// <summary>Version de schéma du fichier ; une version inconnue est jetée.</summary>
        public const int VersionDuFichier = 1;

        private string chemin;                                  // réglable en test
        private bool relue;                                     // une fois, au plus tôt
        private readonly List<UI2EvenementTelemetrie> evenements = new List<UI2EvenementTelemetrie>();

        // État des sessions connues de la file : dernier compteur, clos ou non.
        private readonly Dictionary<string, SessionVue> sessions =
            new Dictionary<string, SessionVue>(StringComparer.Ordinal);

        public UI2TelemetrieFile(string cheminExplicite = null)
        {
            chemin = cheminExplicite;
        }

        /// <summary>Chemin du fichier utilisé (racine configurée + nom).</summary>
        public string Chemin
        {
            get
            {
                if (string.IsNullOrEmpty(chemin))
                {
                    // The path is resolved lazily on first use, so the constructor does not touch
                    // the data root when an explicit path is given.
                    chemin = Path.Combine(SolvedexRacineDeDonnees.Racine, NomDuFichier);
                }
                return chemin;
            }
        }

        public int Compte => evenements.Count;

        /// <summary>Événements de la file, dans leur ordre de dépôt.</summary>
        public IList<UI2EvenementTelemetrie> Evenements => evenements;

        public void OuvrirLaSession(string session, DateTime debut)
        {
            // Empty identifiers are ignored so no session entry is ever created under an empty
            // key.
            if (string.IsNullOrEmpty(session)) return;
            if (!sessions.TryGetValue(session, out SessionVue vue))
            {
                vue = new SessionVue();
                sessions[session] = vue;
            }
            // Reopening a known session keeps its counter and only resets the closed state and the
            // start time.
            vue.close = false;
            vue.debut = UI2Telemetrie.Instant(debut);
        }

        public void CloreLaSession(string session)
        {
            if (string.IsNullOrEmpty(session)) return;
            if (sessions.TryGetValue(session, out SessionVue vue))
            {
                vue.close = true;
            }
        }

        public bool SessionClose(string session)
        {
            // A null session is looked up as an empty key, which is never stored, so it returns
            // false.
            return sessions.TryGetValue(session ?? string.Empty, out SessionVue vue) && vue.close;
        }

        /// <summary>Sessions connues de la file.</summary>
        public IEnumerable<string> SessionsVues => sessions.Keys;

        /// <summary>
        /// Dépose un événement. Renvoie FAUX si l'événement est nul ; au-delà
        /// du plafond, les événements les plus vieux sont jetés.
        /// </summary>
        public bool Ajouter(UI2EvenementTelemetrie evenement)
        {
            if (evenement == null) return false;
            ChargerSiNecessaire();
            evenements.Add(evenement);
            // The session counter only moves forward and only for sessions already opened or
            // loaded; an event from an unknown session leaves the table unchanged.
            if (!string.IsNullOrEmpty(evenement.sessionId)
                && sessions.TryGetValue(evenement.sessionId, out SessionVue vue)
                && evenement.seq > vue.seq)
            {
                vue.seq = evenement.seq;
            }
            // Dropping from index 0 discards the oldest events; with the cap at 500, adding a
            // 501st event removes the first one.
            while (evenements.Count > Plafond)
            {
                evenements.RemoveAt(0);
            }
            return true;
        }

        /// <summary>
        /// Lot prêt à partir : événements d'UNE seule session (celle du
        /// premier événement), dans l'ordre de la file, au plus [budget].
        /// Une file vide renvoie un lot vide. `session` reçoit l'identifiant
        /// de la session du lot.
        /// </summary>
        public List<UI2EvenementTelemetrie> LotSuivant(out string session)
        {
            List<UI2EvenementTelemetrie> lot = new List<UI2EvenementTelemetrie>();
            session = string.Empty;
            if (evenements.Count == 0) return lot;
            session = evenements[0].sessionId ?? string.Empty;
            // At most 50 events per batch, regardless of how many of that session are queued.
            int budget = 50;
            for (int i = 0; i < evenements.Count && lot.Count < budget; i++)
            {
                // Events of other sessions are skipped rather than ending the scan, so the batch
                // can gather events of the first session that lie after events of another one.
                if (string.Equals(evenements[i].sessionId ?? string.Empty, session, StringComparison.Ordinal))
                {
                    lot.Add(evenements[i]);
                }
            }
            return lot;
        }

        /// <summary>
        /// Retire les événements d'identifiants donnés (confirmés par le
        /// puits). Renvoie le nombre retiré.
        /// </summary>
        public int Retirer(ICollection<string> identifiants)
        {
            if (identifiants == null || identifiants.Count == 0) return 0;
            HashSet<string> cible = new HashSet<string>(identifiants, StringComparer.Ordinal);
            // Unknown identifiers are ignored and duplicates in the input count once because of
            // the set; null entries in the queue are never removed.
            return evenements.RemoveAll(e => e != null && cible.Contains(e.eventId));
        }

        /// <summary>
        /// Purge totale : mémoire ET disque.
        /// Le fichier est supprimé, pas juste vidé : l'état `relue` est mis
        /// à vrai SANS lire, sans quoi une purge avant tout chargement
        /// laisserait le fichier d'origine revenir au prochain accès.
        /// </summary>
        public void Purger()
        {
            // Marking the queue as loaded without reading keeps a later access from reloading the
            // file that is about to be deleted.
            relue = true;
            evenements.Clear();
            sessions.Clear();
            lock (verrouDisque)
            {
                // Dropping the pending JSON stops a background write from recreating the file
                // after the purge.
                jsonEnAttente = null;
                try
                {
                    if (File.Exists(Chemin))
                    {
                        File.Delete(Chemin);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[BBBUI2] UI2_TELEMETRIE purge=fichier-non-efface cause="
                                     + e.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Enregistre la file dans son fichier VERSIONNÉ — version,
        /// événements, compteur par session, clos/ouvert — sur le fil
        /// appelant. Renvoie vrai si l'écriture a abouti. Échec → file en
        /// mémoire seulement, avec trace.
        /// Le chemin parent est CRÉÉ s'il est absent.
        /// </summary>
        public bool Sauver()
        {
            string json = ComposerLeJson();
            if (json == null) return false;
            lock (verrouDisque)
            {
                // Any pending background JSON is older than the one composed here, so it is
                // dropped to keep it from overwriting this write.
                jsonEnAttente = null;        // le plus frais est écrit ici
                return EcrireSurLeDisque(json, Chemin);
            }
        }

        /// <summary>Vrai tant qu'une écriture de fond est en cours.</summary>
        public bool EcritureEnVol
        {
            get { lock (verrouDisque) { return ecritureEnVol; } }
        }

        /// <summary>
        /// Compose le JSON sur le fil appelant et confie l'écriture à un fil
        /// secondaire. Si une écriture est déjà en cours, seul le JSON le plus
        /// frais sera écrit ensuite.
        /// </summary>
        public bool SauverEnFond()
        {
            string json = ComposerLeJson();
            if (json == null) return false;
            // The path is resolved on the calling thread; the background thread only uses the copy
            // stored under the lock.
            string chemin = Chemin;
            lock (verrouDisque)
            {
                jsonEnAttente = json;        // seul le plus frais compte
                cheminEnAttente = chemin;
                // While a write is in flight only the pending JSON is replaced; the running loop
                // picks it up, so at most one worker thread exists at a time.
                if (ecritureEnVol)
                {
                    return true;             // le fil en cours reprendra le plus frais
                }
                ecritureEnVol = true;
            }
            ThreadPool.QueueUserWorkItem(EcrireEnFond);
            return true;
        }

        private readonly object verrouDisque = new object();
        private string jsonEnAttente;
        private string cheminEnAttente;
        private bool ecritureEnVol;

        private void EcrireEnFond(object etat)
        {
            // The loop drains whatever JSON arrived during the previous write and clears the
            // in-flight flag under the same lock, so no submission can slip between the last check
            // and exit.
            while (true)
            {
                lock (verrouDisque)
                {
                    string json = jsonEnAttente;
                    string dest = cheminEnAttente;
                    jsonEnAttente = null;
                    if (json == null || string.IsNullOrEmpty(dest))
                    {
                        ecritureEnVol = false;
                        return;
                    }
                    // Writing while holding the lock serialises background writes with Sauver,
                    // Purger and the file read in Charger.
                    EcrireSurLeDisque(json, dest);   // sous verrou : l'écriture
                                                     // suivante attend celle-ci
                }
            }
        }

        /// <summary>
        /// Le JSON de la file, composé sur le fil appelant : il LIT les
        /// événements, qui ne doivent pas être lus depuis le fil secondaire.
        /// </summary>
        private string ComposerLeJson()
        {
            // Composing triggers the lazy load first, so a save before any read merges the file
            // content instead of overwriting it.
            ChargerSiNecessaire();
            FichierDeFile fichier = new FichierDeFile { version = VersionDuFichier };
            List<SessionPersistee> vues = new List<SessionPersistee>();
            foreach (KeyValuePair<string, SessionVue> s in sessions)
            {
                vues.Add(new SessionPersistee
                {
                    session_id = s.Key, seq = s.Value.seq, closed = s.Value.close,
                    started_at = s.Value.debut ?? string.Empty
                });
            }
            fichier.sessions = vues.ToArray();
            List<EvenementPersiste> aPlat = new List<EvenementPersiste>(evenements.Count);
            for (int i = 0; i < evenements.Count; i++)
            {
                UI2EvenementTelemetrie e = evenements[i];
                aPlat.Add(new EvenementPersiste
                {
                    event_id = e.eventId, type = e.type, occurred_at = e.occurredAt, seq = e.seq,
                    session_id = e.sessionId ?? string.Empty,
                    properties = UI2Telemetrie.SerialiserLesProprietes(e)
                });
            }
            fichier.events = aPlat.ToArray();
            try
            {
                return JsonUtility.ToJson(fichier);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[BBBUI2] UI2_TELEMETRIE persistance=echec-serialisation cause="
                                 + e.GetType().Name + " consequence=file-en-memoire-seulement");
                return null;
            }
        }

        private bool EcrireSurLeDisque(string json, string chemin)
        {
            // Writing to a temporary file first keeps the real file intact if the write fails
            // partway.
            string temporaire = chemin + ".tmp";
            try
            {
                string dossier = Path.GetDirectoryName(chemin);
                if (!string.IsNullOrEmpty(dossier) && !Directory.Exists(dossier))
                {
                    Directory.CreateDirectory(dossier);
                }
                File.WriteAllText(temporaire, json);
                // Un fichier existant est remplacé par Replace ; sinon le
                // temporaire est simplement déplacé à sa place.
                if (File.Exists(chemin))
                {
                    // Replace needs an existing target, which is why a missing file goes through
                    // Move instead.
                    File.Replace(temporaire, chemin, null);
                }
                else
                {
                    File.Move(temporaire, chemin);
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[BBBUI2] UI2_TELEMETRIE persistance=echec cause="
                                 + e.GetType().Name + " consequence=file-en-memoire-seulement");
                // The temporary file is removed after a failure so a stale .tmp is not left beside
                // the queue; errors during that cleanup are ignored.
                try
                {
                    if (File.Exists(temporaire))
                    {
                        File.Delete(temporaire);
                    }
                }
                catch (Exception) { }
                return false;
            }
        }

        /// <summary>
        /// Recharge le fichier en fusionnant : les événements gardés en
        /// mémoire sont ajoutés APRÈS ceux du fichier, et si le plafond est
        /// dépassé, les plus vieux sont jetés — les plus récents restent.
        /// Fichier absent, illisible ou de version inconnue → rien n'est
        /// rechargé (traces), jamais un démarrage bloqué. Les sessions encore
        /// ouvertes dans le fichier sont CLOSES ANNOTÉES
        /// (app_session_end{reason=crash_recovered}). Renvoie le nombre de
        /// sessions ainsi récupérées.
        /// </summary>
        public int Charger()
        {
            // Set before any read so that the calls to Ajouter below, which go through
            // ChargerSiNecessaire, do not recurse into Charger; a missing or unreadable file also
            // counts as loaded.
            relue = true;
            // Events added before the first load are kept aside here so they can be appended after
            // the file's events, which preserves deposit order with the older file content first.
            List<UI2EvenementTelemetrie> enMemoire = new List<UI2EvenementTelemetrie>(evenements);
            string json;
            try
            {
                lock (verrouDisque)
                {
                    if (!File.Exists(Chemin)) return 0;
                    json = File.ReadAllText(Chemin);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[BBBUI2] UI2_TELEMETRIE rechargement=illisible cause="
                                 + e.GetType().Name);
                return 0;
            }
            FichierDeFile fichier = null;
            try
            {
                fichier = JsonUtility.FromJson<FichierDeFile>(json);
            }
            catch (Exception) { fichier = null; }
            // A parse failure and a version mismatch are handled the same way: the file content is
            // discarded and startup continues.
            if (fichier == null || fichier.version != VersionDuFichier)
            {
                Debug.LogWarning("[BBBUI2] UI2_TELEMETRIE rechargement=version-inconnue consequence=file-jetee");
                return 0;
            }
            // Memory is cleared only after the file has parsed with the right version; on any
            // earlier return the in-memory events and sessions stay untouched.
            evenements.Clear();
            sessions.Clear();
            if (fichier.sessions != null)
            {
                for (int i = 0; i < fichier.sessions.Length; i++)
                {
                    SessionPersistee s = fichier.sessions[i];
                    if (s == null || string.IsNullOrEmpty(s.session_id)) continue;
                    sessions[s.session_id] = new SessionVue
                    {
                        seq = s.seq, close = s.closed, debut = s.started_at
                    };
                }
            }
            if (fichier.events != null)
            {
                for (int i = 0; i < fichier.events.Length; i++)
                {
                    EvenementPersiste e = fichier.events[i];
                    // Entries without an identifier or a type are skipped, so a partially
                    // corrupted file still yields its valid events.
                    if (e == null || string.IsNullOrEmpty(e.event_id) || string.IsNullOrEmpty(e.type)) continue;
                    evenements.Add(new UI2EvenementTelemetrie
                    {
                        eventId = e.event_id, type = e.type, occurredAt = e.occurred_at, seq = e.seq,
                        sessionId = e.session_id ?? string.Empty,
                        proprietesBrutes = string.IsNullOrEmpty(e.properties) ? "{}" : e.properties
                    });
                }
            }
            // The in-memory events can refer to sessions that were dropped by the sessions.Clear
            // above; Ajouter then no longer advances their counter.
            evenements.AddRange(enMemoire);
            // Sessions du fichier encore ouvertes : closes annotées, dans
            // l'ordre ordinal de leur identifiant, au compteur qui suit le
            // dernier de leur session.
            int recuperees = 0;
            List<string> aClore = new List<string>();
            foreach (KeyValuePair<string, SessionVue> s in sessions)
            {
                if (!s.Value.close) aClore.Add(s.Key);
            }
            // Ordinal sorting makes the order of the appended recovery events independent of
            // dictionary enumeration order.
            aClore.Sort(StringComparer.Ordinal);
            for (int i = 0; i < aClore.Count; i++)
            {
                SessionVue vue = sessions[aClore[i]];
                vue.close = true;
                // The recovery event takes the next counter after the session's last seen one,
                // e.g. a session last at seq 7 gets its crash_recovered end at seq 8.
                vue.seq += 1;
                Ajouter(UI2Telemetrie.SessionEndDe(aClore[i], "crash_recovered", 0.0, vue.seq));
                recuperees++;
            }
            // Ajouter already trims, but AddRange of the in-memory events does not, so the cap is
            // enforced again once the merge and recovery are both done.
            while (evenements.Count > Plafond)
            {
                evenements.RemoveAt(0);
            }
            if (recuperees > 0)
            {
                Debug.Log("[BBBUI2] UI2_TELEMETRIE rechargement=ok evenements="
                          + evenements.Count + " sessions-recuperees=" + recuperees);
            }
            return recuperees;
        }

        /// <summary>Vue d'une session dans la file : compteur et état clos/ouvert.</summary>
        private sealed class SessionVue
        {
            public int seq;
            public bool close;
            public string debut;
        }

        // --- forme de fichier (JsonUtility exige classes [Serializable]) ---

        [Serializable]
        private sealed class FichierDeFile
        {
            public int version;
            public SessionPersistee[] sessions;
            public EvenementPersiste[] events;
        }

        [Serializable]
        private sealed class SessionPersistee
        {
            public string session_id;
            public int seq;
            public bool closed;
            public string started_at;
        }

        [Serializable]
        private sealed class EvenementPersiste
        {
            public string event_id;
            public string type;
            public string occurred_at;
            public int seq;
            public string session_id;
            public string properties;
        }

        /// <summary>Recharge paresseuse : une fois, avant le premier usage réel.</summary>
        public int ChargerSiNecessaire()
        {
            // Only the first call actually loads; later calls return 0 recovered sessions.
            return relue ? 0 : Charger();
        }

        public bool Relue => relue;
    }
}
