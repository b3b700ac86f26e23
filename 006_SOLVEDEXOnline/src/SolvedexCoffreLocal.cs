using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Le coffre local des fichiers du compte : un texte scellé devient une enveloppe (AES-GCM,
    /// clé par étiquette) ; un texte clair se lit encore, signalé comme consommé en clair pour
    /// que l'appelant le rescelle ou le refuse.
    /// </summary>
    /// <remarks>
    /// DPAPI n'existe pas sur cette plate-forme : la clé se dérive du compte du système et de la
    /// machine (PBKDF2), et chaque écriture compte comme un repli pour le stockage du compte.
    /// </remarks>
    public static class SolvedexCoffreLocal
    {
        public const string Tag = "SOLVEDEX_COFFRE_LOCAL";
        public const string PrefixeDEnveloppe = "solvedex-coffre:v1:";
        private const int TailleDeCle = 32;
        private const int TailleDuNonce = 12;
        private const int TailleDuSceau = 16;
        private const int IterationsDeDerivation = 100000;
        private static readonly byte[] SelDuCoffre = Encoding.UTF8.GetBytes("SOLVEDEX.CoffreLocal.v1");

        private static readonly object Verrou = new object();
        private static readonly Dictionary<string, byte[]> Cles = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        /// <summary>Faux : la protection de la plate-forme (DPAPI) n'est pas disponible ici.</summary>
        public static bool DpapiMarche => false;

        /// <summary>Vrai quand le texte a la forme d'une enveloppe du coffre.</summary>
        public static bool EstUneEnveloppe(string texte)
        {
            return texte != null && texte.TrimStart().StartsWith(PrefixeDEnveloppe, StringComparison.Ordinal);
        }

        /// <summary>Vrai quand la clé de cette étiquette est déjà dérivée.</summary>
        public static bool CleDisponible(string etiquette)
        {
            lock (Verrou) return Cles.ContainsKey(etiquette ?? string.Empty);
        }

        /// <summary>Vrai quand ce contenu se lit sans dériver de clé : absent, vide ou en clair.</summary>
        public static bool SansDerivation(string contenu)
        {
            return string.IsNullOrEmpty(contenu) || !EstUneEnveloppe(contenu);
        }

        /// <summary>Dérive la clé de l'étiquette ; faux si la dérivation échoue.</summary>
        public static bool PreparerLaCle(string etiquette)
        {
            return Cle(etiquette) != null;
        }

        public static bool TrySceller(string etiquette, string clair, out string enveloppe, out string raison)
        {
            enveloppe = string.Empty;
            raison = string.Empty;
            byte[] cle = Cle(etiquette);
            if (cle == null) { raison = "coffre-cle-indisponible"; return false; }
            try
            {
                byte[] donnees = Encoding.UTF8.GetBytes(clair ?? string.Empty);
                byte[] nonce = new byte[TailleDuNonce];
                RandomNumberGenerator.Fill(nonce);
                byte[] chiffre = new byte[donnees.Length];
                byte[] sceau = new byte[TailleDuSceau];
                using (var aes = new AesGcm(cle, TailleDuSceau))
                    aes.Encrypt(nonce, donnees, chiffre, sceau, Encoding.UTF8.GetBytes(etiquette ?? string.Empty));
                byte[] tout = new byte[nonce.Length + sceau.Length + chiffre.Length];
                Buffer.BlockCopy(nonce, 0, tout, 0, nonce.Length);
                Buffer.BlockCopy(sceau, 0, tout, nonce.Length, sceau.Length);
                Buffer.BlockCopy(chiffre, 0, tout, nonce.Length + sceau.Length, chiffre.Length);
                enveloppe = PrefixeDEnveloppe + Convert.ToBase64String(tout);
                return true;
            }
            catch (Exception e) when (e is CryptographicException || e is PlatformNotSupportedException)
            {
                raison = "coffre-scellement-echoue:" + e.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Ouvre un contenu : une enveloppe se déchiffre ; un texte clair est rendu tel quel avec
        /// <paramref name="consommeEnClair"/> vrai. Faux pour une enveloppe illisible.
        /// </summary>
        public static bool TryOuvrir(string etiquette, string contenu, out string clair, out bool consommeEnClair, out string raison)
        {
            clair = string.Empty;
            consommeEnClair = false;
            raison = string.Empty;
            if (!EstUneEnveloppe(contenu))
            {
                clair = contenu ?? string.Empty;
                consommeEnClair = true;
                return true;
            }
            byte[] cle = Cle(etiquette);
            if (cle == null) { raison = "coffre-cle-indisponible"; return false; }
            try
            {
                byte[] tout = Convert.FromBase64String(contenu.Trim().Substring(PrefixeDEnveloppe.Length));
                if (tout.Length < TailleDuNonce + TailleDuSceau) { raison = "coffre-enveloppe-tronquee"; return false; }
                byte[] nonce = new byte[TailleDuNonce];
                byte[] sceau = new byte[TailleDuSceau];
                byte[] chiffre = new byte[tout.Length - TailleDuNonce - TailleDuSceau];
                Buffer.BlockCopy(tout, 0, nonce, 0, nonce.Length);
                Buffer.BlockCopy(tout, nonce.Length, sceau, 0, sceau.Length);
                Buffer.BlockCopy(tout, nonce.Length + sceau.Length, chiffre, 0, chiffre.Length);
                byte[] donnees = new byte[chiffre.Length];
                using (var aes = new AesGcm(cle, TailleDuSceau))
                    aes.Decrypt(nonce, chiffre, sceau, donnees, Encoding.UTF8.GetBytes(etiquette ?? string.Empty));
                clair = Encoding.UTF8.GetString(donnees);
                return true;
            }
            catch (FormatException) { raison = "coffre-enveloppe-illisible"; return false; }
            catch (Exception e) when (e is CryptographicException || e is PlatformNotSupportedException)
            {
                raison = "coffre-ouverture-refusee:" + e.GetType().Name;
                return false;
            }
        }

        public static void ResetForTests()
        {
            lock (Verrou) Cles.Clear();
        }

        private static byte[] Cle(string etiquette)
        {
            string nom = etiquette ?? string.Empty;
            lock (Verrou)
            {
                byte[] cle;
                if (Cles.TryGetValue(nom, out cle)) return cle;
                try
                {
                    string secret = Environment.UserName + "|" + Environment.MachineName + "|" + nom;
                    cle = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(secret), SelDuCoffre,
                        IterationsDeDerivation, HashAlgorithmName.SHA256, TailleDeCle);
                }
                catch (Exception e) when (e is CryptographicException || e is PlatformNotSupportedException)
                {
                    Debug.LogWarning("[SOLVEDEXOnline] " + Tag + " derivation=echouee etiquette=" + nom + " raison=" + e.GetType().Name);
                    return null;
                }
                Cles[nom] = cle;
                return cle;
            }
        }
    }
}
