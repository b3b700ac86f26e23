/*
 * Download requests for shell update pieces: each receive method builds a request from the
 * embedded base address, the version and the file path, and hands it to Recevoir. Recevoir
 * converts it into a bounded SolvedexTelechargementBorne request that accepts HTTPS only and has
 * no bearer, then runs RecevoirAvecReprises with 3 as its retry count. Once that coroutine ends,
 * it reports success, failure text and the destination path through the callback. Manifest and
 * signature go to a side file ending in ".recu", while objects go straight to their prepared path.
 */
using System;
using System.Collections;
using SOLVEDEX.MiseAJour;

namespace SOLVEDEX
{
    /// <summary>Demande de téléchargement d'une archive de coquille.</summary>
    public sealed class SolvedexDemandeDeCoquille
    {
        public string Url;
        public string Destination;
        public long PlafondOctets;
        /// <summary>
        /// Left at -1 by the manifest and signature requests; only RecevoirLObjet sets it, to the
        /// file's declared size.
        /// </summary>
        public long LongueurExacte = -1;
        /// <summary>
        /// The manifest and signature keep this default of 30; objects pass the caller's delay
        /// instead.
        /// </summary>
        public int DelaiSecondes = 30;
    }

    /// <summary>Résultat du transport seul: la validité de l'archive est jugée ensuite.</summary>
    public sealed class SolvedexReceptionDeCoquille
    {
        public bool Reussie;
        /// <summary>
        /// Holds the download result's failure text, or "transport-ou-delai" when no result came
        /// back at all.
        /// </summary>
        public string Echec;
        /// <summary>Le fichier reçu.</summary>
        public string Chemin;
    }

    /// <summary>
    /// Transport borné: HTTPS seul, plafond d'octets, longueur attendue et trois reprises.
    /// </summary>
    public sealed class SolvedexTransportBorneDeCoquille : ISolvedexTransportDeCoquille
    {
        private readonly SolvedexEnvironnementDeMiseAJourAuto env;

        /// <summary>Les adresses viennent de la base embarquée de l'environnement, les fichiers
        /// reçus vont dans sa préparation.</summary>
        public SolvedexTransportBorneDeCoquille(SolvedexEnvironnementDeMiseAJourAuto env)
        {
            this.env = env;
        }

        // Reçus à côté du manifeste préparé : seul un manifeste vérifié est réécrit sous ce nom.
        public IEnumerator RecevoirLeManifeste(string shellId, Action<SolvedexReceptionDeCoquille> fini)
        {
            // Uses the Mac layout's prepared path when env.Mac is set, otherwise the path joined
            // under Racine; AcoteDe then appends ".recu" to it. The cap is 1048576 bytes.
            return Recevoir(AcoteDe(env.Mac != null
                    ? env.Mac.ManifestePrepare(shellId)
                    : SolvedexCheminDeCoquille.Joindre(env.Racine, SolvedexDossierDeMiseAJour.ManifestePrepare(shellId)),
                Url(shellId, "manifest.json"), 1048576L), null, null, fini);
        }

        public IEnumerator RecevoirLaSignature(string shellId, Action<SolvedexReceptionDeCoquille> fini)
        {
            // Same routing as the manifest, with a much smaller cap of 4096 bytes.
            return Recevoir(AcoteDe(env.Mac != null
                    ? env.Mac.SignaturePreparee(shellId)
                    : SolvedexCheminDeCoquille.Joindre(env.Racine, SolvedexDossierDeMiseAJour.SignaturePreparee(shellId)),
                Url(shellId, "manifest.json.sig"), 4096L), null, null, fini);
        }

        public IEnumerator RecevoirLObjet(string shellId, SolvedexFichierDeCoquille fichier, string prepare,
            int delaiSecondes, Action<long> progres, Action<SolvedexReceptionDeCoquille> fini)
        {
            // Both the byte cap and the expected length are the manifest's declared size. The
            // destination is the prepared path itself, with no ".recu" suffix.
            return Recevoir(new SolvedexDemandeDeCoquille
            {
                Url = Url(shellId, fichier.Chemin),
                Destination = prepare,
                PlafondOctets = fichier.Taille,
                LongueurExacte = fichier.Taille,
                DelaiSecondes = delaiSecondes
            }, progres, null, fini);
        }

        private static SolvedexDemandeDeCoquille AcoteDe(string prepare, string url, long plafond)
        {
            return new SolvedexDemandeDeCoquille { Url = url, Destination = prepare + ".recu", PlafondOctets = plafond };
        }

        /// <summary><c>&lt;base embarquée&gt;&lt;version&gt;/&lt;chemin&gt;</c>, chaque segment échappé.</summary>
        private string Url(string shellId, string chemin)
        {
            // The path is split on '/' before escaping, so its separators survive. For example,
            // shellId "1.2.0" and chemin "data/a b.bin" give base + "1.2.0/data/a%20b.bin". The
            // base must therefore end with '/'.
            return env.BaseEmbarquee + Uri.EscapeDataString(shellId) + "/" +
                   string.Join("/", Array.ConvertAll(chemin.Split('/'), Uri.EscapeDataString));
        }

        public System.Collections.IEnumerator Recevoir(
            SolvedexDemandeDeCoquille demande, Action<long> progres, Func<bool> abandon,
            Action<SolvedexReceptionDeCoquille> fini)
        {
            SolvedexTelechargementBorne.Resultat resultat = null;
            // The callback captures the result; the wrappers above always pass null for abandon.
            yield return SolvedexTelechargementBorne.RecevoirAvecReprises(
                DemandeBornee(demande), 3, 1f, progres, abandon, r => resultat = r);
            // fini is called only after the retry coroutine finishes. Chemin is set even on
            // failure, and Reussie stays false if the callback never fired.
            fini(new SolvedexReceptionDeCoquille
            {
                Reussie = resultat != null && resultat.Reussi,
                Echec = resultat == null ? "transport-ou-delai" : resultat.Echec,
                Chemin = demande.Destination
            });
        }

        public static SolvedexTelechargementBorne.Demande DemandeBornee(SolvedexDemandeDeCoquille demande)
        {
            return new SolvedexTelechargementBorne.Demande
            {
                UrlAbsolue = demande.Url,
                Destination = demande.Destination,
                PlafondOctets = demande.PlafondOctets,
                LongueurAttendue = demande.LongueurExacte,
                DelaiSecondes = demande.DelaiSecondes,
                Bearer = null,
                Schema = SolvedexTelechargementBorne.PolitiqueDeSchema.HttpsSeul
            };
        }
    }

    /// <summary>Environnement de la mise à jour automatique de la coquille.</summary>
    public sealed class SolvedexEnvironnementDeMiseAJourAuto
    {
        public string Racine;
        public string CoquilleLocale;
        public string ExecutableActuel;
        public int Pid;
        public SolvedexClePubliqueDeCoquille Cle;
        public ISolvedexTransportDeCoquille Transport;
        /// <summary>
        /// Called with the executable path, an argument string and the install root; true means the
        /// launch took place.
        /// </summary>
        public Func<string, string, string, bool> Lancer;
        public Action Quitter;
        public Func<bool> EnPartie;
        public Func<string, long, bool> PlaceSuffisante;
        public Action<string> TemoinDuTravailLourd;
        /// <summary>
        /// Ends with '/' because Url appends the escaped version directly after it.
        /// </summary>
        public string BaseEmbarquee = "https://releases.example/shell/windows/";
        public double DelaiDAcquittementSecondes = 10.0;
        /// <summary>
        /// When non-null, manifest and signature downloads use this layout's prepared paths instead
        /// of paths under Racine.
        /// </summary>
        public SolvedexAgencementMac Mac;
        public Action FermerAvantLEchange;
        public ISolvedexRelanceurMac Relanceur;
        /// <summary>
        /// Appelé avec la version dont le manifeste est absent, rejeté ou incohérent : elle n'est
        /// plus proposée.
        /// </summary>
        public Action<string> IgnorerCetteVersion;
    }

}
