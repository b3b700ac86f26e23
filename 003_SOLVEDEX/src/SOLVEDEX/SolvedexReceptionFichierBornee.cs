using System;
using System.IO;
using SOLVEDEX.MiseAJour;
using Microsoft.Win32.SafeHandles;
using Unity.Profiling;
using UnityEngine.Networking;

namespace SOLVEDEX
{
    /// <summary>
    /// Reception d'un contenu téléchargé, écrite dans un fichier au fil de l'eau : aucune
    /// copie intermédiaire plus grande que la mémoire courte réutilisée.
    ///
    /// Le serveur peut mentir sur la taille ou omettre l'en-tête ; l'octet lu fait foi.
    /// Toute erreur (plafond dépassé, disque plein) rend false à Unity, qui annule.
    /// </summary>
    public sealed class SolvedexReceptionFichierBornee : DownloadHandlerScript
    {
        /// <summary>
        /// Counts only bytes actually written to the file, so it is the figure compared against the
        /// cap, whatever the Content-Length header announced.
        /// </summary>
        public long OctetsEcrits { get; private set; }
        public bool Depassee { get; private set; }
        /// <summary>
        /// Ecriture refusée par le système : rejouer l'envoi n'y changera rien.
        /// </summary>
        public bool EcritureEchouee { get; private set; }
        /// <summary>
        /// Ce qui a refusé l'écriture, en catégorie : aucun chemin ni détail natif ne quitte
        /// cette frontière.
        /// </summary>
        public string MotifDEcriture { get; private set; }

        /// <summary>Échantillon de frontière native quand le profileur écoute.</summary>
        public static readonly ProfilerMarker MarqueurDEcriture =
            new ProfilerMarker("SOLVEDEX.Reception.Fichier");

        private readonly long plafond;
        private FileStream fichier;
        private SafeFileHandle poignee;

        /// <summary>
        /// The 32 KiB array is the reused receive buffer handed to Unity; each chunk arrives
        /// through it, so memory use stays flat however large the file.
        /// </summary>
        public SolvedexReceptionFichierBornee(string chemin, long plafond) : base(new byte[32 * 1024])
        {
            // A cap of zero or below would refuse every byte, so it is rejected at construction
            // rather than producing an empty download.
            if (plafond <= 0L)
                throw new ArgumentOutOfRangeException(nameof(plafond));
            this.plafond = plafond;
            try
            {
                // When the destination folder is a link, the handler is left with no open file;
                // ReceiveData then returns false on the first chunk.
                if (DossierEstUnLien(chemin))
                {
                    // Dossier lien : l'écriture est refusée sans réessayer.
                    EcritureEchouee = true;
                    MotifDEcriture = "ecriture-impossible";
                    return;
                }
                // The handle is filled through ref so that Dispose can release it separately from
                // the stream.
                fichier = SolvedexFichierTenu.CreerPourEcrire(chemin, false, ref poignee);
            }
            catch (IOException exception)
            {
                EcritureEchouee = true;
                MotifDEcriture = Classer(exception);
            }
            catch (UnauthorizedAccessException)
            {
                EcritureEchouee = true;
                MotifDEcriture = "ecriture-refusee";
            }
        }

        /// <summary>
        /// true par défaut : la vidange de fin force l'écriture jusqu'au disque.
        /// </summary>
        public bool SynchroniserALaFin = true;

        /// <summary>
        /// Only marks the overflow here; the refusal itself happens when ReceiveData next sees
        /// Depassee and returns false.
        /// </summary>
        protected override void ReceiveContentLengthHeader(ulong longueur)
        {
            // Avant le premier octet : un corps absurde refuse sans consommer le disque.
            if (longueur > (ulong)plafond)
                Depassee = true;
        }

        /// <summary>
        /// Example: cap 100, 90 written, chunk 10 accepted, chunk 11 refused. Equality is allowed,
        /// so exactly the cap fits.
        /// </summary>
        private bool AccepterTaille(int longueur)
        {
            // Soustraction, pas addition : la somme pourrait déborder.
            return longueur <= plafond - OctetsEcrits;
        }

        protected override bool ReceiveData(byte[] donnees, int longueur)
        {
            // A null file covers both a failed open and a link folder; a negative or oversized
            // length guards the copy out of the buffer.
            if (EcritureEchouee || Depassee || fichier == null || donnees == null
                || longueur < 0 || longueur > donnees.Length)
                return false;
            if (!AccepterTaille(longueur))
            {
                Depassee = true;
                return false;
            }

            try
            {
                using (MarqueurDEcriture.Auto())
                    fichier.Write(donnees, 0, longueur);
                // The counter is only advanced after a successful write, so a failed write never
                // counts toward the cap.
                OctetsEcrits += longueur;
                return true;
            }
            catch (IOException exception)
            {
                EcritureEchouee = true;
                MotifDEcriture = Classer(exception);
                return false;
            }
        }

        protected override void CompleteContent()
        {
            try
            {
                // Flush(true) also asks the OS to push its cache to the disk, which is slower but
                // surfaces a full disk before the file is used.
                using (MarqueurDEcriture.Auto())
                    if (SynchroniserALaFin) fichier?.Flush(true);
                    else fichier?.Flush();
            }
            catch (IOException exception)
            {
                // Le disque plein s'annonce souvent ici, à la vidange.
                EcritureEchouee = true;
                MotifDEcriture = Classer(exception);
            }
        }

        /// <summary>Ferme le fichier puis laisse Unity détruire le gestionnaire : un seul sort.</summary>
        public override void Dispose()
        {
            try
            {
                // The stream is closed before the handle, and the handle and the base handler are
                // always released in finally, even when closing throws.
                fichier?.Dispose();
            }
            catch (IOException exception)
            {
                // Le disque plein s'exprime souvent à la fermeture, après le tampon traité.
                EcritureEchouee = true;
                MotifDEcriture = Classer(exception);
            }
            finally
            {
                // La poignée tient le fichier ouvert même stream fermé : sans ce relâchement
                // elle survivrait au téléchargement.
                fichier = null;
                poignee?.Dispose();
                poignee = null;
                base.Dispose();
            }
        }

        /// <summary>
        /// Vrai quand le dossier de destination existe et est un point de réanalyse (lien).
        /// </summary>
        private static bool DossierEstUnLien(string chemin)
        {
            // GetDirectoryName can return null or an empty string for a bare name or a root, which
            // counts as not a link.
            string dossier = System.IO.Path.GetDirectoryName(chemin);
            return !string.IsNullOrEmpty(dossier) && Directory.Exists(dossier)
                && (File.GetAttributes(dossier) & FileAttributes.ReparsePoint) != 0;
        }

        /// <summary>
        /// Écritures refusées catégorisées : disque plein ou écriture impossible, sans le
        /// HResult natif.
        /// </summary>
        private static string Classer(IOException exception)
        {
            // Only the low 16 bits of the HResult carry the system error code; the other codes are
            // all grouped under a generic category.
            int erreur = exception.HResult & 0xFFFF;
            // The three values are matched as disk-full codes; any other code counts as a generic
            // write failure.
            if (erreur == 112 || erreur == 39 || erreur == 28)
                return "disque-plein";
            return "ecriture-impossible";
        }
    }
}
