using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SOLVEDEX.Online
{
    /// <summary>Stockage des fichiers du compte d'appareil et de ses compagnons.</summary>
    /// <remarks>
    /// Un repli est un fichier scellé pendant que DPAPI ne marchait pas : une marque
    /// `&lt;fichier&gt;.repli` le signale à côté de lui. Dès que DPAPI marche, un repli est écarté
    /// avant toute écriture — renommé en `&lt;fichier&gt;.repli-ecarte`, jamais écrasé — puis annoncé
    /// une fois au joueur et compté pour la télémétrie du démarrage.
    /// </remarks>
    public static class SolvedexStockageDuCompte
    {
        public const string SuffixeDeLaMarque = ".repli";
        public const string SuffixeDuRepliEcarte = ".repli-ecarte";

        public const string GenreIdentite = "identite";
        public const string GenreSession = "session";

        /// <summary>Fichier dont le repli se présente comme les identifiants du profil.</summary>
        public const string EtiquetteDeLIdentite = SolvedexOnlineAccountPathRuntime.AccountFileName;

        private static readonly object Verrou = new object();
        private static readonly HashSet<string> EcrituresEnRepli = new HashSet<string>(StringComparer.Ordinal);
        private static int replisEcartes;
        private static string annonceEnAttente;

        /// <summary>Dossier du compte pour ce processus : la racine de données ; null sans racine.</summary>
        public static string DossierDuCompteDuProcessus(string racine)
        {
            return string.IsNullOrEmpty(racine) ? null : racine;
        }

        /// <summary>
        /// À appeler avant d'écrire ou de créer <paramref name="chemin"/>. Sans DPAPI, l'écriture
        /// qui suit est notée comme un repli ; avec DPAPI, un repli laissé par une exécution
        /// antérieure est écarté. Faux seulement si l'écart échoue.
        /// </summary>
        public static bool EcarterUnRepliAvantDEcrire(string chemin, bool dpapiMarche, out string failure)
        {
            failure = string.Empty;
            if (string.IsNullOrEmpty(chemin))
            {
                return true;
            }
            lock (Verrou)
            {
                if (!dpapiMarche)
                {
                    EcrituresEnRepli.Add(chemin);
                    return true;
                }
                EcrituresEnRepli.Remove(chemin);
                var marque = chemin + SuffixeDeLaMarque;
                try
                {
                    if (!File.Exists(marque))
                    {
                        return true;
                    }
                    var etiquette = File.ReadAllText(marque).Trim();
                    if (File.Exists(chemin))
                    {
                        var ecarte = chemin + SuffixeDuRepliEcarte;
                        if (File.Exists(ecarte))
                        {
                            File.Delete(ecarte);
                        }
                        File.Move(chemin, ecarte);
                    }
                    File.Delete(marque);
                    replisEcartes++;
                    annonceEnAttente = string.Equals(etiquette, EtiquetteDeLIdentite, StringComparison.Ordinal)
                        ? GenreIdentite
                        : GenreSession;
                    Debug.LogWarning("[SOLVEDEXOnline] SOLVEDEX_COMPTE_STOCKAGE_REPLI_ECARTE fichier=" + etiquette
                        + " genre=" + annonceEnAttente);
                    return true;
                }
                catch (Exception exception)
                {
                    failure = "repli-non-ecarte-" + exception.GetType().Name;
                    return false;
                }
            }
        }

        /// <summary>
        /// Note une écriture réussie : marque posée si elle s'est faite en repli, retirée sinon.
        /// Une marque qui ne se pose pas n'empêche rien.
        /// </summary>
        public static void NoterLEcriture(string chemin, string etiquette, string enveloppe)
        {
            if (string.IsNullOrEmpty(chemin) || string.IsNullOrEmpty(enveloppe))
            {
                return;
            }
            lock (Verrou)
            {
                var marque = chemin + SuffixeDeLaMarque;
                try
                {
                    if (EcrituresEnRepli.Remove(chemin))
                    {
                        File.WriteAllText(marque, etiquette ?? string.Empty);
                    }
                    else if (File.Exists(marque))
                    {
                        File.Delete(marque);
                    }
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[SOLVEDEXOnline] SOLVEDEX_COMPTE_STOCKAGE_MARQUE_ECHEC exception="
                        + exception.GetType().Name);
                }
            }
        }

        /// <summary>Genre du repli écarté à annoncer (identite, session) ; null sinon.</summary>
        public static string AnnonceDuRepliEnAttente()
        {
            lock (Verrou)
            {
                return annonceEnAttente;
            }
        }

        public static void OublierLAnnonceDuRepli()
        {
            lock (Verrou)
            {
                annonceEnAttente = null;
            }
        }

        /// <summary>Rend le nombre de replis écartés depuis le dernier appel, puis le remet à zéro.</summary>
        public static int PrendreLeCompteDesReplis()
        {
            lock (Verrou)
            {
                var compte = replisEcartes;
                replisEcartes = 0;
                return compte;
            }
        }
    }
}
