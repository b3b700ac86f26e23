/*
 * Runs a scripted player session that logs in, reaches the home screen, queues for a match and
 * accepts it, for use only in development builds. Installer reads three environment variables and
 * checks them with DoitSArmer. If they pass, it adds the component to the host object and starts
 * the Conduire coroutine. Conduire runs in a fixed order: wait for the backend client, log in with
 * retries, open the title and Ecrin screens, wait for the matchmaking banner, pick the first mode,
 * start the queue and accept the found match. Each phase has its own real-time limit, and the
 * first failure ends the coroutine after logging the failed step. The FileDemandee and
 * ConsentementDonne properties expose its progress.
 */
using System;
using System.Collections;
using SOLVEDEX.UI2;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Harnais d'armature 2 côté joueur : connexion, ouverture du Lancer, file demandée = entrée portée.</summary>
    public sealed class UI2MatchmadeBench : MonoBehaviour
    {
        /// <summary>
        /// To arm the component, this variable must equal ValeurDArmement exactly, under an ordinal
        /// comparison.
        /// </summary>
        public const string ArmementEnvironmentVariable = "SOLVEDEX_UI2_MATCHMADE_BENCH";
        public const string IdentifiantEnvironmentVariable = "SOLVEDEX_UI2_MATCHMADE_IDENTIFIANT";
        public const string MotDePasseEnvironmentVariable = "SOLVEDEX_UI2_MATCHMADE_MOTDEPASSE";
        public const string ValeurDArmement = "1";
        public const string Tag = "UI2_MATCHMADE_BENC";

        private bool connexionDemandee;
        private bool fileDemandee;
        private bool consentementDonne;

        /// <summary>
        /// All four conditions must hold, so a release build always returns false. A value such as
        /// "1 " with a trailing space also fails, because the comparison is ordinal and does not
        /// trim.
        /// </summary>
        public static bool DoitSArmer(string armement, string identifiant, string motDePasse, bool buildDeDeveloppement)
        {
            return buildDeDeveloppement
                && string.Equals(armement, ValeurDArmement, StringComparison.Ordinal)
                && !string.IsNullOrEmpty(identifiant)
                && !string.IsNullOrEmpty(motDePasse);
        }

        public static UI2MatchmadeBench Installer(GameObject hote)
        {
            if (hote == null) return null;
            var armement = Environment.GetEnvironmentVariable(ArmementEnvironmentVariable);
            // The unset-variable check comes first, so an already attached component is returned
            // only while the variable is set.
            if (string.IsNullOrEmpty(armement)) return null;
            var deja = hote.GetComponent<UI2MatchmadeBench>();
            // Returning the existing component stops a second Conduire coroutine from being
            // started on the same host.
            if (deja != null) return deja;

            var identifiant = Environment.GetEnvironmentVariable(IdentifiantEnvironmentVariable);
            var motDePasse = Environment.GetEnvironmentVariable(MotDePasseEnvironmentVariable);
            if (!DoitSArmer(armement, identifiant, motDePasse, Debug.isDebugBuild))
            {
                // The warning records only whether each input is present (0 or 1), never the
                // identifier or password values.
                Debug.LogWarning($"[BBBUI2] UI2_MATCHMADE_BENCH_REFUSE developpement={(Debug.isDebugBuild ? 1 : 0)} identifiant={(string.IsNullOrEmpty(identifiant) ? 0 : 1)} motdepasse={(string.IsNullOrEmpty(motDePasse) ? 0 : 1)} consequence=harnais-inerte");
                return null;
            }

            var bench = hote.AddComponent<UI2MatchmadeBench>();
            // Keeping the application running while unfocused lets the coroutine keep advancing on
            // a machine nobody is watching.
            Application.runInBackground = true;
            Debug.LogWarning($"[BBBUI2] UI2_MATCHMADE_BENCH_ARME identifiant=fourni source=environnement runInBackground=1");
            bench.StartCoroutine(bench.Conduire(identifiant, motDePasse));
            return bench;
        }

        /// <summary>Vrai une fois la file ouverte.</summary>
        public bool FileDemandee => fileDemandee;

        /// <summary>Vrai une fois le consentement envoyé.</summary>
        public bool ConsentementDonne => consentementDonne;

        /// <summary>
        /// The scan starts from the bottom of the menu stack and checks ranks 0 to 7, keeping the
        /// last non-null screen. The result is therefore the highest open screen within the first
        /// eight ranks, which must be the Ecrin screen or a hub carrying the matchmaking banner.
        /// </summary>
        private static bool PorteLaBanniere()
        {
            UI2MenuBase fond = UI2Menus.FondDeLaPile();
            for (int i = 0; i < 8; i++)
            {
                var au = UI2Menus.EcranOuvertAuRang(i);
                if (au != null) fond = au;
            }
            var hub = fond as UI2HubScreen;
            return fond is UI2EcrinScreen || (hub != null && hub.PorteLaBanniereDuMatchmaking);
        }

        private IEnumerator Conduire(string identifiant, string motDePasse)
        {
            UI2BackendClient client = null;
            // The client is polled once per frame for up to 60 real seconds.
            var limite = Time.realtimeSinceStartup + 60f;
            while (client == null && Time.realtimeSinceStartup < limite)
            {
                client = UI2BackendClient.Courant;
                yield return null;
            }
            if (client == null) { Debug.LogError("[BBBUI2] UI2_MATCHMADE_BENCH_ECHEC etape=client-absent"); yield break; }
            connexionDemandee = true;
            var ouverte = false;
            // There are at most 10 attempts, each waiting up to 30 s for the callback and then
            // pausing 2 s after a failure. The worst case is about 10 × 32 = 320 s.
            for (int essai = 1; essai <= 10 && !ouverte; essai++)
            {
                var termine = false;
                var motif = string.Empty;
                // The callback sets termine, which lets the log tell a refusal, with its reason,
                // apart from no answer at all.
                client.Connexion(identifiant, motDePasse, resultat => { ouverte = resultat.Reussi; motif = resultat.Reussi ? "ok" : resultat.motif.ToString(); termine = true; });
                limite = Time.realtimeSinceStartup + 30f;
                while (!termine && Time.realtimeSinceStartup < limite) yield return null;
                if (!ouverte)
                {
                    Debug.LogWarning($"[BBBUI2] UI2_MATCHMADE_BENCH_CONNEXION_RETENTEE essai={essai} motif={(termine ? motif : "sans-reponse")}");
                    yield return new WaitForSecondsRealtime(2f);
                }
            }
            if (!ouverte) { Debug.LogError("[BBBUI2] UI2_MATCHMADE_BENCH_ECHEC etape=connexion"); yield break; }
            Debug.LogWarning("[BBBUI2] UI2_MATCHMADE_BENCH_CONNECTE");

            UI2Menus.Open(nameof(UI2TitleScreen));
            UI2Menus.Open(nameof(UI2EcrinScreen));
            limite = Time.realtimeSinceStartup + 60f;
            while (Time.realtimeSinceStartup < limite && !PorteLaBanniere()) yield return new WaitForSecondsRealtime(0.5f);
            // The check is repeated after the loop because the loop can also end by timing out.
            if (!PorteLaBanniere()) { Debug.LogError("[BBBUI2] UI2_MATCHMADE_BENCH_ECHEC etape=accueil-sans-banniere"); yield break; }
            Debug.LogWarning("[BBBUI2] UI2_MATCHMADE_BENCH_ACCUEIL_PRET");

            UI2Session.ChoisirMode(UI2ModesScreen.Modes[0]);
            Debug.LogWarning($"[BBBUI2] UI2_MATCHMADE_BENCH_MODE_CHOISI mode={UI2Session.ModeSelectionne} reelle={(UI2Matchmaking.FileReelle() ? 1 : 0)}");

            // The whole queue-opening phase gets 120 real seconds, shared by every launch attempt.
            limite = Time.realtimeSinceStartup + 120f;
            var essais = 0;
            while (!fileDemandee && Time.realtimeSinceStartup < limite)
            {
                var branchee = UI2Matchmaking.OuvertureDeLaFile != null;
                var reelle = UI2Matchmaking.FileReelle();
                var prete = client.PretAOuvrirLaFile;
                // Short-circuit evaluation means Lancer is called only after the hook is set, the
                // queue is real and the client is ready.
                if (branchee && reelle && prete && UI2Matchmaking.Lancer())
                {
                    essais++;
                    Debug.LogWarning($"[BBBUI2] UI2_MATCHMADE_BENCH_FILE_DEMANDEE essai={essais} etat={UI2Matchmaking.Courant}");
                    var delai = Time.realtimeSinceStartup + 10f;
                    // A launch counts as successful once the client's PretAOuvrirLaFile turns
                    // false within 10 s. It is polled every 0.25 s.
                    while (Time.realtimeSinceStartup < delai)
                    {
                        if (!client.PretAOuvrirLaFile) { fileDemandee = true; Debug.LogWarning($"[BBBUI2] UI2_MATCHMADE_BENCH_FILE_OUVERTE essai={essais}"); break; }
                        yield return new WaitForSecondsRealtime(0.25f);
                    }
                    if (!fileDemandee)
                    {
                        Debug.LogWarning($"[BBBUI2] UI2_MATCHMADE_BENCH_APPUI_SANS_EFFET essai={essais} consequence=annulation-puis-nouvel-essai");
                        // An attempt that had no effect is cancelled, followed by a 1 s pause. The
                        // continue then skips the waiting log and goes straight to a new attempt.
                        UI2Matchmaking.Annuler();
                        yield return new WaitForSecondsRealtime(1f);
                    }
                    continue;
                }
                Debug.Log($"[BBBUI2] UI2_MATCHMADE_BENCH_ATTENTE_FILE branchee={(branchee ? 1 : 0)} reelle={(reelle ? 1 : 0)} prete={(prete ? 1 : 0)} mode={UI2Session.ModeSelectionne} etat={UI2Matchmaking.Courant}");
                yield return new WaitForSecondsRealtime(0.5f);
            }
            if (!fileDemandee) { Debug.LogError("[BBBUI2] UI2_MATCHMADE_BENCH_ECHEC etape=lancer"); yield break; }

            // This final loop has no time limit and ends only when the state reaches MatchPret.
            while (true)
            {
                var etat = UI2Matchmaking.Courant;
                // Setting consentementDonne before calling Accepter ensures the match is accepted
                // at most once, even if JAiAccepte has not yet become true on the next poll.
                if (etat == UI2Matchmaking.Etat.MatchTrouve && !UI2Matchmaking.JAiAccepte && !consentementDonne)
                {
                    consentementDonne = true;
                    UI2Matchmaking.Accepter();
                    Debug.LogWarning("[BBBUI2] UI2_MATCHMADE_BENCH_ACCEPTE");
                }
                if (etat == UI2Matchmaking.Etat.MatchPret)
                {
                    Debug.LogWarning("[BBBUI2] UI2_MATCHMADE_BENCH_MATCH_PRET consequence=route-de-production-prend-la-main");
                    yield break;
                }
                yield return new WaitForSecondsRealtime(0.25f);
            }
        }
    }
}
