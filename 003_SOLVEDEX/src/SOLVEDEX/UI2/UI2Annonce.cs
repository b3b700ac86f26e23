using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2Annonce
    {
        public const int LongueurMaximale = 280;
        public const float CacheSecondes = 15f;
        public const string Tag = "UI2_ANNONCE";

        public const string Domaine = "announcements";

        /// <summary>
        /// Raison de capacites affichee quand le domaine des annonces est indisponible :
        /// le backend de la session est injoignable.
        /// </summary>
        public const string RaisonHorsLigne = "backend_unreachable";

        /// <summary>
        /// False until a response is taken, and again after Oublier.
        /// </summary>
        private static bool servieLue;
        private static bool servieActive;
        private static string servieMessage = string.Empty;
        private static Severite servieSeverite = Severite.Info;
        private static bool servieAUneEcheance;
        private static DateTime servieExpireLe;

        public static bool Servie { get { return servieLue; } }

        /// <summary>
        /// Prend la reponse de <c>/ui/v1/announcement</c> telle que le fait l'accueil.
        ///
        /// Inactive efface ce qu'un appel precedent a pose.
        ///
        /// Un message vide, trop long ou hors severite est refuse — et l'annonce en cours
        /// reste en place.
        /// </summary>
        public static bool Publier(bool active, string message, string severite, bool aUneEcheance, DateTime expireLeUtc)
        {
            if (!active)
            {
                servieLue = true;
                servieActive = false;
                servieMessage = string.Empty;
                servieSeverite = Severite.Info;
                servieAUneEcheance = false;
                return true;
            }

            string validation = (message ?? string.Empty).Trim();
            // The length bound applies after trimming; for example, 285 characters with 10
            // surrounding spaces (275 once trimmed) pass.
            if (validation.Length == 0 || validation.Length > LongueurMaximale)
            {
                // Only the length is logged, never the message text.
                Debug.LogWarning("[BBBUI2] " + Tag + " message=" + (validation.Length == 0 ? "(vide)" : validation.Length + "-caracteres") + " borne=" + LongueurMaximale + " consequence=annonce-refusee (aucune banniere)");
                return false;
            }

            Severite severiteResolue;
            if (!TrySeverite(severite, out severiteResolue))
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " severite=" + (string.IsNullOrEmpty(severite) ? "(vide)" : severite) + " connues=info,warning consequence=annonce-refusee");
                return false;
            }

            // Nothing is overwritten until both message and severity pass, so a rejected response
            // leaves the previous announcement in place.
            servieLue = true;
            servieActive = true;
            servieMessage = validation;
            servieSeverite = severiteResolue;
            servieAUneEcheance = aUneEcheance;
            servieExpireLe = expireLeUtc;
            return true;
        }

        /// <summary>
        /// Oublie la derniere annonce servie sans en fabriquer une fausse.
        /// </summary>
        public static void Oublier()
        {
            servieLue = false;
            servieActive = false;
            servieMessage = string.Empty;
            servieAUneEcheance = false;
        }

        /// <summary>
        /// Lit la severite servie (info ou warning), sans tenir compte de la casse.
        /// </summary>
        public static bool TrySeverite(string servi, out Severite severite)
        {
            severite = Severite.Info;
            // Trimmed and lowercased with invariant rules, so " WARNING " is accepted; anything
            // else is rejected with Info left in the out value.
            string normalise = (servi ?? string.Empty).Trim().ToLowerInvariant();
            if (normalise == "info")
            {
                return true;
            }

            if (normalise == "warning")
            {
                severite = Severite.Avertissement;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Etat observable de l'annonce a l'instant donne. L'annonce servie gagne tant
        /// qu'elle est due ; le HORS LIGNE ne sert que de repli, a l'endroit meme ou
        /// l'annonce devrait etre affichee, quand le domaine des annonces est indisponible.
        /// </summary>
        public static Etat EtatA(DateTime maintenantUtc)
        {
            // A served announcement without an expiry stays until replaced; with one, it is shown
            // only while the expiry is strictly after the given instant.
            if (servieLue && servieActive && (!servieAUneEcheance || servieExpireLe > maintenantUtc))
            {
                return new Etat
                {
                    origine = Origine.Servie,
                    message = servieMessage,
                    severite = servieSeverite,
                    aUneEcheance = servieAUneEcheance,
                    expireLe = servieExpireLe
                };
            }

            // The offline fallback only shows when no served announcement is due.
            if (UI2EtatsDeDomaine.Indisponible(Domaine))
            {
                return new Etat
                {
                    origine = Origine.HorsLigne,
                    message = UI2Capabilities.ReasonText(RaisonHorsLigne),
                    severite = Severite.Avertissement
                };
            }

            return new Etat { origine = Origine.Aucune, message = string.Empty };
        }

        public static Etat Courant { get { return EtatA(DateTime.UtcNow); } }

        /// <summary>Reset des statics entre deux runs de play mode.</summary>
        public static void ResetForTests()
        {
            Oublier();
            // Oublier leaves the expiry alone; it is cleared here so tests start with a default
            // date.
            servieExpireLe = default(DateTime);
        }

        public struct Etat
        {
            public Origine origine;
            public string message;
            public Severite severite;
            public bool aUneEcheance;
            public DateTime expireLe;

            public bool Visible { get { return origine != Origine.Aucune; } }
        }

        public enum Origine
        {
            Aucune,
            Servie,
            HorsLigne
        }

        public enum Severite
        {
            Info,
            Avertissement
        }
    }
}
