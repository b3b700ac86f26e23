/*
 * Carries the credentials and pending-attempt state for one linking or registration flow. Pour
 * builds it with a trimmed address. Callers get a key for an attempt from ClefPourLaTentative,
 * park it with SuspendreLaTentative and clear it with SolderLaTentative once the attempt settles,
 * so a retry with the same code and cession choice reuses the same key. Vider wipes the password,
 * side token and pending key and sets a flag after which the getters report empty and the setters
 * do nothing. ToString reports flags only.
 */
using System;

namespace SOLVEDEX.UI2
{
    public sealed class UI2PorteurDeLiaison
    {
        public const string Tag = "UI2_PORTEUR_LIAISON";

        private string adresse = string.Empty;

        private string motDePasse = string.Empty;

        private bool inscription;

        private string jetonLateral;

        private string clefEnSuspens;

        private string empreinteEnSuspens;

        private bool cessionDemandee;

        private bool vide;

        private UI2PorteurDeLiaison()
        {
        }

        /// <summary>
        /// Null inputs become empty strings; the address is trimmed and the password is kept as
        /// given.
        /// </summary>
        public static UI2PorteurDeLiaison Pour(string adresse, string motDePasse, bool inscription)
        {
            return new UI2PorteurDeLiaison
            {
                adresse = (adresse ?? string.Empty).Trim(),
                motDePasse = motDePasse ?? string.Empty,
                inscription = inscription,
            };
        }

        public string Adresse
        {
            get { return adresse ?? string.Empty; }
        }

        public bool Inscription
        {
            get { return inscription; }
        }

        public bool Vivant
        {
            get { return !vide && Adresse.Length > 0 && !string.IsNullOrEmpty(motDePasse); }
        }

        public bool PorteUnMotDePasse
        {
            get { return !vide && !string.IsNullOrEmpty(motDePasse); }
        }

        internal string MotDePasse
        {
            get { return vide ? string.Empty : (motDePasse ?? string.Empty); }
        }

        internal string JetonLateral
        {
            get { return vide ? string.Empty : (jetonLateral ?? string.Empty); }
        }

        public bool PorteUneSessionLaterale
        {
            get { return !vide && !string.IsNullOrEmpty(jetonLateral); }
        }

        internal void PoserLaSessionLaterale(string jeton)
        {
            if (vide)
            {
                return;
            }

            jetonLateral = jeton;
        }

        /// <summary>
        /// Unlike the setters, this clears the token even after Vider.
        /// </summary>
        internal void OublierLaSessionLaterale()
        {
            jetonLateral = null;
        }

        public bool CessionDemandee
        {
            get { return !vide && cessionDemandee; }
        }

        public void DemanderLaCession()
        {
            if (vide)
            {
                return;
            }

            cessionDemandee = true;
        }

        public void RenoncerALaCession()
        {
            cessionDemandee = false;
        }

        /// <summary>
        /// Example: a key suspended for code "1234" with no cession has the fingerprint "1234|0",
        /// so calling again with "1234" returns that key. After DemanderLaCession the fingerprint
        /// becomes "1234|1" and a fresh GUID is returned. A new key is not stored until
        /// SuspendreLaTentative is called.
        /// </summary>
        internal string ClefPourLaTentative(string code)
        {
            if (!string.IsNullOrEmpty(clefEnSuspens)
                && string.Equals(empreinteEnSuspens, Empreinte(code, CessionDemandee), StringComparison.Ordinal))
            {
                return clefEnSuspens;
            }

            return Guid.NewGuid().ToString("D");
        }

        internal void SuspendreLaTentative(string clef, string code)
        {
            if (vide)
            {
                return;
            }

            clefEnSuspens = clef;
            empreinteEnSuspens = Empreinte(code, CessionDemandee);
        }

        internal void SolderLaTentative()
        {
            clefEnSuspens = null;
            empreinteEnSuspens = null;
        }

        public bool TentativeEnSuspens
        {
            // Not gated by the emptied flag, but Vider clears the key, so this reads false
            // afterwards.
            get { return !string.IsNullOrEmpty(clefEnSuspens); }
        }

        private static string Empreinte(string code, bool cession)
        {
            return (code ?? string.Empty) + "|" + (cession ? "1" : "0");
        }

        /// <summary>
        /// No method clears the flag again; the address and the registration flag survive.
        /// </summary>
        public void Vider()
        {
            motDePasse = null;
            jetonLateral = null;
            clefEnSuspens = null;
            empreinteEnSuspens = null;
            cessionDemandee = false;
            vide = true;
        }

        public bool EstVide
        {
            get { return vide; }
        }

        public override string ToString()
        {
            return "UI2_PORTEUR_LIAISON(inscription=" + (inscription ? 1 : 0)
                + " vivant=" + (Vivant ? 1 : 0)
                + " laterale=" + (PorteUneSessionLaterale ? 1 : 0)
                + " cession=" + (CessionDemandee ? 1 : 0)
                + " suspens=" + (TentativeEnSuspens ? 1 : 0) + ")";
        }
    }
}
