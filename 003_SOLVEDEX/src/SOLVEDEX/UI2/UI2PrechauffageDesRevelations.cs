/*
 * Each call to Avancer goes through the current account's creation ledger and picks the entries
 * whose served result is an undiscovered generated character shown as a reveal or a gift. It moves
 * each one on by one step. If the character bundle is not yet ready, the step requests it, with a
 * limit of EssaisParSeance requests. Once the bundle is ready, the step starts loading the
 * creature's catalog shell on the backend client's coroutine host. Two static collections remember
 * the request counts and the ids already settled between calls, and both are cleared whenever the
 * account changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Prewarms the character bundles and shells of undiscovered creation reveals.
    /// </summary>
    public static class UI2PrechauffageDesRevelations
    {
        public const string Tag = "UI2_PRECHAUFFAGE_REVELATION";

        /// <summary>
        /// Bundle requests per creature before it is given up for the session.
        /// </summary>
        public const int EssaisParSeance = 2;

        /// <summary>
        /// Bundle requests already made per id in this session, compared with EssaisParSeance
        /// before each new request.
        /// </summary>
        static readonly Dictionary<string, int> paquetsDemandes =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Ids that Avancer no longer touches, whether their shell was launched or they were given
        /// up as refused, invalid or out of tries.
        /// </summary>
        static readonly HashSet<string> traitees = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Account that the two collections belong to; while it is empty Avancer resets nothing
        /// further and does no work.
        /// </summary>
        static string compte = string.Empty;

        /// <summary>
        /// Returns the result id only when every check passes and otherwise an empty string, so
        /// callers test Length rather than null.
        /// </summary>
        public static string CorpsAPrechauffer(UI2Creation.Dossier dossier)
        {
            if (dossier == null || !dossier.instantane.servi || dossier.retireeParLaModeration ||
                !dossier.instantane.resultat.servi)
            {
                return string.Empty;
            }
            var presentation = UI2AtelierPresentation.PresentationDe(dossier);
            if (presentation != UI2AtelierPresentation.Presentation.Revelation &&
                presentation != UI2AtelierPresentation.Presentation.Cadeau)
            {
                return string.Empty;
            }
            if (!UI2AtelierPresentation.EstNonDecouverte(dossier))
            {
                return string.Empty;
            }
            var id = dossier.instantane.resultat.Identifiant ?? string.Empty;
            return UI2PersonnagesRuntime.EstUnPersonnageGenere(id) ? id : string.Empty;
        }

        public static void Avancer()
        {
            if (!Application.isPlaying) return;
            var compteCourant = UI2Creation.Compte ?? string.Empty;
            // Switching accounts drops the previous account's counts and settled ids, so its tries
            // do not count against the new account's creatures.
            if (!string.Equals(compteCourant, compte, StringComparison.Ordinal))
            {
                compte = compteCourant;
                paquetsDemandes.Clear();
                traitees.Clear();
            }
            // Yielding keeps all state intact, so the next call picks up where this one would have
            // started.
            if (compte.Length == 0 || UI2PrechauffageDeStudio.DoitCederLaFileDesPaquets)
            {
                return;
            }
            var ledger = UI2Creation.Dossiers;
            for (int i = 0; i < ledger.Count; i++)
            {
                var id = CorpsAPrechauffer(ledger[i]);
                if (id.Length > 0 && !traitees.Contains(id))
                {
                    AvancerLaCreation(id);
                }
            }
        }

        static void AvancerLaCreation(string identifiant)
        {
            // Only these three states return early; any other state falls through and may issue a
            // new request.
            switch (UI2PaquetsDePersonnage.EtatDe(identifiant))
            {
                case UI2PaquetsDePersonnage.Etat.EnCours:
                    return;
                case UI2PaquetsDePersonnage.Etat.Refuse:
                    traitees.Add(identifiant);
                    return;
                case UI2PaquetsDePersonnage.Etat.Pret:
                    LancerLaCoquille(identifiant);
                    return;
            }
            // A missing key leaves essais at 0. With EssaisParSeance at 2, two calls record 1 and
            // then 2, and a third call sees 2 and gives the id up.
            paquetsDemandes.TryGetValue(identifiant, out var essais);
            if (essais >= EssaisParSeance)
            {
                traitees.Add(identifiant);
                return;
            }
            // The try is counted before the character is checked, so an invalid character uses one
            // try even though it is settled right after.
            paquetsDemandes[identifiant] = essais + 1;
            var personnage = UI2Resultat.PersonnageDuContenu(identifiant);
            if (!personnage.Valide)
            {
                traitees.Add(identifiant);
                return;
            }
            var saisi = UI2PaquetsDePersonnage.AcquerirPourLePrechargement(personnage);
            UnityEngine.Debug.Log("[BBBUI2] " + Tag + " creature=" + identifiant + " paquet=" +
                                  (saisi ? "demande" : "refuse"));
            if (!saisi)
            {
                traitees.Add(identifiant);
            }
        }

        static void LancerLaCoquille(string identifiant)
        {
            var adresse = UI2CreatureCatalog.Adresse(identifiant);
            if (string.IsNullOrEmpty(adresse)) return;

            // The id is settled before the residency check and the coroutine start, so the shell
            // is launched at most once per session; an empty address returns before this and is
            // retried on a later call.
            traitees.Add(identifiant);
            if (UI2CreatureCatalog.EstResidente(adresse) ||
                UI2PersonnagesRuntime.EnRoute(adresse))
            {
                return;
            }
            var solliciteur = UI2BackendClient.Courant;
            // Without a backend client the id is already settled, so no later call tries to launch
            // this shell again.
            if (solliciteur == null) return;

            solliciteur.StartCoroutine(UI2CreatureCatalog.Charger(adresse, null, false));
            UnityEngine.Debug.Log("[BBBUI2] " + Tag + " creature=" + identifiant + " coquille=lancee");
        }

        /// <summary>Test witness.</summary>
        public static bool Traitee(string identifiant)
        {
            return !string.IsNullOrEmpty(identifiant) && traitees.Contains(identifiant);
        }
    }
}
