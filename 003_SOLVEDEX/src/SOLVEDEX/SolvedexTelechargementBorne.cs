using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX
{
    /// <remarks>
    /// Téléchargement borné d'un fichier vers le disque : plafond d'octets, coupure par inactivité, arrêt demandé et reprises contrôlées.
    /// </remarks>
    public static class SolvedexTelechargementBorne
    {
        /// <summary>Marge qu'une réception exige sur le disque au-delà de la taille voulue avant de démarrer.</summary>
        public const long MargeDisqueOctets = 8L * 1024 * 1024;
        /// <summary>
        /// Marks an unknown expected length: any negative value in LongueurAttendue skips the
        /// exact-length check after the transfer.
        /// </summary>
        public const long LongueurInconnue = -1L;

        /// <summary>
        /// Failure codes are plain strings compared by value; callers may match on them, so
        /// changing a text changes the contract.
        /// </summary>
        public const string EchecUrlInvalide = "origine-url-invalide";
        public const string EchecNonHttps = "origine-non-https";
        public const string EchecUrlHorsContrat = "origine-url-hors-contrat";
        public const string EchecDestinationOccupee = "destination-occupee";
        public const string EchecDisqueInsuffisant = "disque-insuffisant";
        public const string EchecDisquePlein = "disque-plein";
        public const string EchecEcritureImpossible = "ecriture-impossible";
        public const string EchecEcritureRefusee = "ecriture-refusee";
        public const string EchecTropGros = "taille-au-dessus-du-manifeste";
        public const string EchecLongueurInattendue = "longueur-differente-du-manifeste";
        public const string EchecRedirection = "redirection-refusee";
        public const string EchecTransport = "transport-ou-delai";
        public const string EchecAbandon = "abandon";
        public const string PrefixeEchecHttp = "http-";

        /// <summary>Le schéma accepté pour la cible d'une récolte : HTTPS partout, HTTP clair seulement vers la boucle locale.</summary>
        public enum PolitiqueDeSchema : byte
        {
            HttpsSeul = 0,
            HttpsOuBoucleLocale = 1,
        }

        /// <summary>Une demande de téléchargement bornée, sans état propre.</summary>
        public sealed class Demande
        {
            public string UrlAbsolue;
            public string Destination;
            public long PlafondOctets;
            /// <summary>
            /// Used only when InactiviteSecondes is zero or less; it is clamped to at least one
            /// second before it reaches the request timeout.
            /// </summary>
            public int DelaiSecondes = 60;
            /// <summary>
            /// A value above zero switches to silence watching and sets the request timeout to
            /// zero, so DelaiSecondes no longer applies.
            /// </summary>
            public double InactiviteSecondes;
            /// <summary>
            /// The default of -1 turns the exact-length check off; zero bytes are still refused as
            /// a failure.
            /// </summary>
            public long LongueurAttendue = LongueurInconnue;
            public string Bearer;
            public PolitiqueDeSchema Schema;
            /// <summary>En-têtes supplémentaires posés tels quels sur la requête.</summary>
            public IList<KeyValuePair<string, string>> EnTetes;
        }

        /// <summary>Ce qu'une réception a rendu.</summary>
        public sealed class Resultat
        {
            public bool Reussi;
            public string Echec;
            /// <summary>Vrai quand une reprise peut aboutir : jamais après un arrêt demandé, une taille plafond dépassée ou une redirection.</summary>
            public bool Retentable;
            public long CodeHttp;
            public long OctetsRecus;
            /// <summary>Les octets qui manquaient sur le disque quand la demande a été refusée avant l'envoi, zéro dans les autres cas.</summary>
            public long OctetsManquantsSurLeDisque;
            /// <summary>Vrai quand la coupure vient du silence du flot, pour la distinguer d'une panne de transport.</summary>
            public bool Inactif;
        }

        /// <summary>
        /// Un téléchargement d'un fichier vers un chemin, avec arrêt demandé, coupure par inactivité et plafond d'octets.
        /// Les octets passent par <c>SolvedexReceptionFichierBornee</c> ; un rendu non réussi ne laisse pas de fichier.
        /// </summary>
        public static IEnumerator Recevoir(
            Demande demande,
            Action<long> progres,
            Func<bool> abandonDemande,
            Action<Resultat> fini)
        {
            // Retentable defaults to false, so every early refusal below is final and is not
            // retried by RecevoirAvecReprises.
            Resultat resultat = new Resultat();
            // A missing URL or destination, or a cap of zero or less, is refused before anything
            // touches the disk.
            if (demande == null ||
                string.IsNullOrEmpty(demande.UrlAbsolue) ||
                string.IsNullOrEmpty(demande.Destination) ||
                demande.PlafondOctets <= 0)
            {
                resultat.Echec = EchecUrlInvalide;
                Rendre(fini, resultat);
                yield break;
            }
            if (!Uri.TryCreate(demande.UrlAbsolue, UriKind.Absolute, out Uri cible))
            {
                resultat.Echec = EchecUrlInvalide;
                Rendre(fini, resultat);
                yield break;
            }
            if (!SchemaAccepte(cible, demande.Schema))
            {
                resultat.Echec = EchecNonHttps;
                Rendre(fini, resultat);
                yield break;
            }
            // Un userinfo dans l'URL est un secret : il finirait dans les rendus et les journaux.
            if (!string.IsNullOrEmpty(cible.UserInfo))
            {
                resultat.Echec = EchecUrlHorsContrat;
                Rendre(fini, resultat);
                yield break;
            }
            // Un Bearer ne part jamais en clair, même vers la boucle locale.
            if (!string.IsNullOrEmpty(demande.Bearer) &&
                !string.Equals(cible.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                resultat.Echec = EchecNonHttps;
                Rendre(fini, resultat);
                yield break;
            }

            // A bare file name gives an empty folder, which means the current directory, so
            // nothing is created.
            string dossier = Path.GetDirectoryName(demande.Destination);
            if (!string.IsNullOrEmpty(dossier))
            {
                try
                {
                    Directory.CreateDirectory(dossier);
                }
                catch (Exception)
                {
                    resultat.Echec = EchecEcritureImpossible;
                    Rendre(fini, resultat);
                    yield break;
                }
            }
            // The old file is removed first, so a failure further on cannot leave the earlier copy
            // looking valid.
            if (File.Exists(demande.Destination))
            {
                try
                {
                    File.Delete(demande.Destination);
                }
                catch (Exception)
                {
                    resultat.Echec = EchecDestinationOccupee;
                    Rendre(fini, resultat);
                    yield break;
                }
            }
            // The check uses the byte cap plus the 8 MiB margin, not the expected length, so a 100
            // MiB cap needs 108 MiB free.
            if (!PlaceSuffisante(demande.Destination, demande.PlafondOctets, out long manquants))
            {
                resultat.Echec = EchecDisqueInsuffisant;
                resultat.OctetsManquantsSurLeDisque = manquants;
                Rendre(fini, resultat);
                yield break;
            }

            using (UnityWebRequest requete = new UnityWebRequest(cible.AbsoluteUri, UnityWebRequest.kHttpVerbGET))
            {
                SolvedexReceptionFichierBornee reception = new SolvedexReceptionFichierBornee(
                    demande.Destination,
                    demande.PlafondOctets);
                requete.downloadHandler = reception;

                // Ouvrir le fichier peut échouer avant tout envoi (permissions, disque) : on le rend tel quel, sans reprise.
                if (reception.EcritureEchouee)
                {
                    resultat.Echec = reception.MotifDEcriture ?? EchecEcritureImpossible;
                    Rendre(fini, resultat);
                    yield break;
                }

                // A single deadline would cut off a slow transfer that is still moving, so with
                // silence watching the loop below is the only cut-off.
                bool surveillee = demande.InactiviteSecondes > 0d;
                requete.timeout = surveillee
                    ? 0
                    : Mathf.Max(1, demande.DelaiSecondes);
                // Aucune redirection n'est suivie.
                requete.redirectLimit = 0;
                if (!string.IsNullOrEmpty(demande.Bearer))
                {
                    requete.SetRequestHeader("Authorization", "Bearer " + demande.Bearer);
                }
                if (demande.EnTetes != null)
                {
                    for (int i = 0; i < demande.EnTetes.Count; i++)
                    {
                        requete.SetRequestHeader(demande.EnTetes[i].Key, demande.EnTetes[i].Value);
                    }
                }

                UnityWebRequestAsyncOperation operation = requete.SendWebRequest();
                bool abandonne = false;
                bool inactif = false;
                double derniereActivite = Time.realtimeSinceStartupAsDouble;
                long octetsVus = 0;
                bool statutVu = false;

                // While running, the loop stops checking for an abort request or silence once
                // either has fired, so Abort is called at most once.
                while (!operation.isDone)
                {
                    if (!abandonne && !inactif && abandonDemande != null && abandonDemande())
                    {
                        abandonne = true;
                        requete.Abort();
                    }
                    // La coupure par silence se lit ici sur les octets reçus et le statut.
                    if (surveillee && !abandonne && !inactif)
                    {
                        double maintenant = Time.realtimeSinceStartupAsDouble;
                        // The larger of the network count and the written count is used, so
                        // progress seen by either one counts as activity.
                        long octetsLus = Math.Max((long)requete.downloadedBytes, reception.OctetsEcrits);
                        // The first status code counts as activity once, so a server that answers
                        // its headers slowly is not mistaken for a stalled one.
                        if (octetsLus > octetsVus || (!statutVu && requete.responseCode > 0))
                        {
                            derniereActivite = maintenant;
                        }
                        octetsVus = Math.Max(octetsVus, octetsLus);
                        statutVu |= requete.responseCode > 0;
                        if (maintenant - derniereActivite >= demande.InactiviteSecondes)
                        {
                            inactif = true;
                            requete.Abort();
                        }
                    }
                    progres?.Invoke((long)requete.downloadedBytes);
                    yield return null;
                }

                resultat.CodeHttp = requete.responseCode;
                resultat.OctetsRecus = reception.OctetsEcrits;

                // The order below matters: local causes (abort, cap, write) come before silence,
                // and silence comes before HTTP codes and transport errors.
                if (abandonne)
                {
                    resultat.Echec = EchecAbandon;
                }
                else if (reception.Depassee)
                {
                    resultat.Echec = EchecTropGros;
                }
                else if (reception.EcritureEchouee)
                {
                    resultat.Echec = reception.MotifDEcriture ?? EchecEcritureImpossible;
                    // A full disk stays full on the next attempt; any other write failure can be
                    // retried.
                    resultat.Retentable = resultat.Echec != EchecDisquePlein;
                }
                // La coupure par silence passe avant le code rendu : elle ne doit pas se lire comme une autre panne.
                else if (inactif)
                {
                    resultat.Echec = EchecTransport;
                    resultat.Retentable = true;
                    resultat.Inactif = true;
                }
                else if (EstUneRedirection(requete))
                {
                    resultat.Echec = EchecRedirection;
                    resultat.Retentable = false;
                }
                else if (requete.result == UnityWebRequest.Result.ProtocolError ||
                         (requete.result == UnityWebRequest.Result.Success && requete.responseCode != 200))
                {
                    resultat.Echec = PrefixeEchecHttp + requete.responseCode.ToString(CultureInfo.InvariantCulture);
                    // Un 429 ou un 5xx attendent ; un autre code ne se corrige pas par une reprise.
                    resultat.Retentable = (requete.responseCode == 429) || (requete.responseCode >= 500);
                }
                else if (requete.result != UnityWebRequest.Result.Success)
                {
                    resultat.Echec = EchecTransport;
                    resultat.Retentable = true;
                }
                else if (demande.LongueurAttendue >= 0 && reception.OctetsEcrits != demande.LongueurAttendue)
                {
                    resultat.Echec = EchecLongueurInattendue;
                    resultat.Retentable = true;
                }
                else if (reception.OctetsEcrits == 0)
                {
                    resultat.Echec = EchecLongueurInattendue;
                    resultat.Retentable = true;
                }
                else
                {
                    resultat.Reussi = true;
                }
            }

            // Jamais de fichier partiel laissé derrière un échec.
            if (!resultat.Reussi)
            {
                Nettoyer(demande.Destination);
            }
            Rendre(fini, resultat);
        }

        /// <summary>
        /// La même réception avec des reprises contrôlées : backoff exponentiel, plafond d'essais, reprise seulement quand <see cref="Resultat.Retentable"/> l'accepte. Une taille plafond dépassée, une redirection ou un arrêt demandé ne repartent jamais.
        /// </summary>
        public static IEnumerator RecevoirAvecReprises(
            Demande demande,
            int essaisMax,
            float attenteInitialeSecondes,
            Action<long> progres,
            Func<bool> abandonDemande,
            Action<Resultat> fini)
        {
            // The delay doubles after each retryable failure: with 0.5 s and four attempts, the
            // waits are 0.5, 1 and 2 s.
            Resultat dernier = null;
            float attente = Mathf.Max(0.05f, attenteInitialeSecondes);
            for (int essai = 1; essai <= Mathf.Max(1, essaisMax); essai++)
            {
                Resultat courant = null;
                yield return Recevoir(demande, progres, abandonDemande, r => courant = r);
                dernier = courant;
                // A null result means Recevoir never called back; the loop stops instead of going
                // on blindly.
                if (courant == null || courant.Reussi || !courant.Retentable)
                {
                    break;
                }
                // An abort request seen between attempts replaces the last failure, so the caller
                // reads it as an abort and not a transport failure.
                if (abandonDemande != null && abandonDemande())
                {
                    dernier = new Resultat { Echec = EchecAbandon };
                    break;
                }
                if (essai < Mathf.Max(1, essaisMax))
                {
                    // Recevoir supprime le fichier d'un rendu non réussi : pas de nettoyage en plus ici.
                    float fin = Time.realtimeSinceStartup + attente;
                    while (Time.realtimeSinceStartup < fin)
                    {
                        if (abandonDemande != null && abandonDemande())
                        {
                            // An abort during the wait ends only the wait; it is picked up by the
                            // next attempt's own check.
                            break;
                        }
                        yield return null;
                    }
                    attente *= 2f;
                }
            }
            // The fallback covers essaisMax paths where nothing was recorded; in practice at least
            // one attempt always runs.
            fini?.Invoke(dernier ?? new Resultat { Echec = EchecTransport, Retentable = true });
        }

        private static bool EstUneRedirection(UnityWebRequest requete)
        {
            const long codeRedirectionMin = 300;
            const long codeRedirectionMaxExclu = 400;
            if (requete.responseCode >= codeRedirectionMin && requete.responseCode < codeRedirectionMaxExclu)
            {
                return true;
            }
            // With redirectLimit at zero, a redirect can come back only as an error text and not
            // as a 3xx code, so both are checked.
            string erreur = requete.error;
            return !string.IsNullOrEmpty(erreur) &&
                   erreur.IndexOf("Redirect", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool SchemaAccepte(Uri cible, PolitiqueDeSchema politique)
        {
            if (string.Equals(cible.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Plain HTTP is checked only under the loopback policy; every other scheme is refused.
            if (politique != PolitiqueDeSchema.HttpsOuBoucleLocale)
            {
                return false;
            }
            if (!string.Equals(cible.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // 127.0.0.0/8 et ::1 (IsLoopback couvre aussi le nom localhost).
            return cible.IsLoopback;
        }

        /// <summary>Vrai quand le lecteur de la destination peut loger octetsVoulus plus la marge. Sur une erreur de lecture, vrai pour ne pas bloquer la réception.</summary>
        public static bool PlaceSuffisante(string destination, long octetsVoulus, out long manquants)
        {
            manquants = 0;
            try
            {
                string racine = Path.GetPathRoot(Path.GetFullPath(destination));
                if (string.IsNullOrEmpty(racine))
                {
                    // With no root to measure, the check passes so that the download is not
                    // blocked.
                    return true;
                }
                long libres = new DriveInfo(racine).AvailableFreeSpace;
                long voulus = octetsVoulus + MargeDisqueOctets;
                if (libres >= voulus)
                {
                    return true;
                }
                // manquants is set only on refusal; every passing path leaves it at zero.
                manquants = voulus - libres;
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private static void Nettoyer(string chemin)
        {
            try
            {
                if (File.Exists(chemin))
                {
                    File.Delete(chemin);
                }
            }
            catch (Exception)
            {
                // Un fichier verrouillé par un autre processus reste en place.
            }
        }

        private static void Rendre(Action<Resultat> fini, Resultat resultat)
        {
            fini?.Invoke(resultat);
        }
    }
}
