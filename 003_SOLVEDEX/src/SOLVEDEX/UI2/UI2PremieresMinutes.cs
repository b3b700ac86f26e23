/*
 * Tracks a two-page onboarding walkthrough for each account, with its state kept on a backend.
 * SuivreLeCompte ties the state to the current human account and session, raising generation and
 * asking for one read. Recevoir applies replies only while that identity still holds. Commencer,
 * AllerALaPage, Terminer and PlusTard drive the walkthrough locally, and each write stamps a new
 * revision so that only the reply to the latest request is applied. When set, the hooks replace
 * the backend client for reads and writes and add an event sink.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2PremieresMinutes
    {
        public const string Route = "/me/first-steps";
        public static Func<string, int, bool> LectureHook;
        public static Func<string, int, int, string, int, bool> EcritureHook;
        public static Action<string, int> EvenementHook;
        public const int NombreDePages = 2;
        static string compte = string.Empty;
        /// <summary>
        /// generation rises on every identity change so that replies tagged with an older epoch are
        /// ignored, and revision counts writes within one generation.
        /// </summary>
        static int session = -1, generation, revision;
        static bool demandeFaite, disponible, differeCetteSession, lecture, conclue;
        static string statut = "not_started"; static int page = 1;
        public static string Compte => compte; public static int Generation => generation; public static int Revision => revision; public static int Page => page;
        public static bool Disponible => disponible && IdentiteCourante(compte, generation); public static string Statut => statut; public static bool LectureEnCours => lecture;
        /// <summary>
        /// This turns false once the user finishes or postpones in this session, even though statut
        /// itself is never changed locally.
        /// </summary>
        public static bool DoitProposer => Disponible && !differeCetteSession && (statut == "not_started" || statut == "in_progress");
        static string CompteHumain()
        {
            // The result is empty unless the backend is online, the account is loaded, the type is
            // guest or full (taken from Account.accountType when AccountType is empty) and the id
            // passes CompteValide.
            var s = UI2Stubs.BackendSnapshot; if (s == null || !s.IsOnline || !s.AccountLoaded) return string.Empty;
            var t = string.IsNullOrEmpty(s.AccountType) ? s.Account.accountType : s.AccountType;
            return (t == "guest" || t == "full") && UI2EntrainementDesBots.CompteValide(s.AccountId) ? s.AccountId : string.Empty;
        }
        public static bool IdentiteCourante(string attendu, int epoch) => !string.IsNullOrEmpty(attendu)
            && attendu == compte && epoch == generation && session == UI2Stubs.GenerationDeSession
            && attendu == CompteHumain();
        public static void SuivreLeCompte()
        {
            var nouveau = CompteHumain(); var sg = UI2Stubs.GenerationDeSession;
            // A new account or session generation resets all walkthrough state and allows a fresh
            // read.
            if (nouveau != compte || sg != session)
            {
                compte = nouveau; session = sg; generation++; revision = 0; conclue = lecture = differeCetteSession = disponible = demandeFaite = false;
                statut = "not_started"; page = 1;
            }
            // demandeFaite limits reads to one per identity, and an empty account never reads.
            if (compte.Length == 0 || demandeFaite) return;
            demandeFaite = true;
            if (LectureHook != null) LectureHook(compte, generation);
            else if (UI2BackendClient.Courant != null) UI2BackendClient.Courant.LireLesPremieresMinutes(compte, generation);
        }
        [Serializable] public sealed class EtatServi { public int version; public string status; public int step; }
        public static bool TryLire(string json, out EtatServi etat)
        {
            etat = null; if (string.IsNullOrEmpty(json)) return false;
            try { etat = JsonUtility.FromJson<EtatServi>(json); }
            catch (Exception) { return false; }
            // Only version 1, a step from 1 to 2 and a known status are accepted, and completed
            // only at step 2, so completed at step 1 is rejected.
            return etat != null && etat.version == 1 && etat.step >= 1 && etat.step <= NombreDePages
                && (etat.status == "not_started" || etat.status == "in_progress" || etat.status == "skipped" || etat.status == "completed")
                && (etat.status != "completed" || etat.step == NombreDePages);
        }
        public static void Recevoir(string attendu, int epoch, int versionDuGeste, bool succes, string json)
        {
            // After two writes, revision is 2, so a late reply tagged 1, or the initial read
            // tagged 0, is dropped.
            if (!IdentiteCourante(attendu, epoch) || versionDuGeste != revision) return;
            // A failed or malformed reply marks the state unavailable, which hides the prompt.
            EtatServi e = null; disponible = succes && TryLire(json, out e);
            // The server's step is not applied during reading, so it cannot move the page the user
            // is on.
            if (disponible) { statut = e.status; if (!lecture) page = e.step; }
            UI2EtatsDeDomaine.SignalerUnChangement();
        }
        public static int Commencer()
        {
            // The stored page is resumed only for in_progress, and otherwise reading starts at
            // page 1.
            SuivreLeCompte(); page = statut == "in_progress" ? page : 1; lecture = true; conclue = false;
            Emettre("tutorial_started", page); Ecrire("start", page); return page;
        }
        public static void AllerALaPage(int nouvellePage)
        {
            // This is ignored unless reading has started and is not concluded, and a request for
            // page 5 clamps to 2.
            if (!lecture || conclue) return; page = Mathf.Clamp(nouvellePage, 1, NombreDePages); Ecrire("progress", page);
        }
        public static void Terminer()
        {
            // This works once and only on the last page, and it also holds back the prompt for the
            // rest of the session.
            if (!lecture || conclue || page != NombreDePages) return; conclue = true; differeCetteSession = true; Emettre("tutorial_completed", page); Ecrire("complete", page);
        }
        public static void PlusTard()
        {
            // Postponing happens at most once per session, and later calls do nothing until the
            // account or session changes.
            SuivreLeCompte(); if (differeCetteSession) return; differeCetteSession = true; Emettre("tutorial_skipped", page); Ecrire("skip", page); UI2EtatsDeDomaine.SignalerUnChangement();
        }
        public static void Interrompre() { lecture = false; }
        static void Ecrire(string action, int etape)
        {
            // The pre-increment gives each write a new version, which Recevoir compares against.
            if (!IdentiteCourante(compte, generation)) return; int v = ++revision;
            if (EcritureHook != null) EcritureHook(compte, generation, v, action, etape);
            else if (UI2BackendClient.Courant != null) UI2BackendClient.Courant.EcrireLesPremieresMinutes(compte, generation, v, action, etape);
        }
        static void Emettre(string type, int etape)
        {
            if (!IdentiteCourante(compte, generation)) return;
            // The hook runs in addition to the telemetry call, not instead of it.
            if (EvenementHook != null) EvenementHook(type, etape);
            UI2TelemetrieAccroches.Accompagnement(type, etape);
        }
        public static void ResetForTests()
        {
            // The hooks are cleared too, so later calls fall back to the backend client.
            compte = string.Empty; session = -1; generation = revision = 0; conclue = lecture = differeCetteSession = disponible = demandeFaite = false;
            statut = "not_started"; page = 1; LectureHook = null; EcritureHook = null; EvenementHook = null;
        }
    }
}
