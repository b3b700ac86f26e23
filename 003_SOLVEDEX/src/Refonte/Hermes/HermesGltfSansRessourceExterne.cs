/*
 * Stands in for GLTFast's download provider and fails every download, so a glTF load cannot fetch
 * anything outside the data it was given. The first URI requested is recorded only in masked form,
 * keeping its scheme and length, and is logged once as a warning. Every Request and RequestTexture
 * call returns a Refus object whose Success is false. After loading, callers can read UriDemandee
 * and PremiereUriMasquee to find out whether an external resource was asked for.
 */
using System;
using System.Threading.Tasks;
using GLTFast;
using GLTFast.Loading;
using UnityEngine;

namespace Refonte.Hermes
{
    // Fournisseur de téléchargement qui refuse toute ressource EXTERNE : GLTFast ne
    // consulte QUE ses Downloads ; la première URI demandée est notée, masquée et
    // tracée, puis chaque demande reçoit un échec.
    public sealed class HermesGltfSansRessourceExterne : IDownloadProvider
    {
        public const string Tag = "HERMES_GLTF_URI_EXTERNE";

        /// <summary>
        /// These stay set after the load, so callers can check whether any external URI was
        /// requested and which one came first.
        /// </summary>
        public bool UriDemandee { get; private set; }
        public string PremiereUriMasquee { get; private set; }

        public Task<IDownload> Request(Uri url)
        {
            Noter(url);
            return Task.FromResult<IDownload>(new Refus());
        }

        public Task<ITextureDownload> RequestTexture(Uri url, bool nonReadable)
        {
            Noter(url);
            return Task.FromResult<ITextureDownload>(new Refus());
        }

        void Noter(Uri url)
        {
            // Only the first URI is recorded and logged; later requests still fail but add
            // nothing.
            if (UriDemandee) return;
            UriDemandee = true;
            PremiereUriMasquee = Masquer(url);
            Debug.LogWarning("[Hermes] " + Tag + " uri=" + PremiereUriMasquee
                + " consequence=package-refuse-aucune-ressource-hors-package");
        }

        /// <summary>
        /// Keeps only the scheme and the length of the original string, never its content; asking a
        /// relative Uri for its Scheme throws InvalidOperationException, so such URIs are reported
        /// as relative.
        /// </summary>
        public static string Masquer(Uri url)
        {
            if (url == null) return "(nulle)";
            string brut = url.OriginalString ?? string.Empty;
            string schema;
            try { schema = url.IsAbsoluteUri ? url.Scheme : "(relative)"; }
            catch (InvalidOperationException) { schema = "(relative)"; }
            return "(masquee schema=" + schema + " len=" + brut.Length + ")";
        }

        /// <summary>
        /// A download that has already failed: Success is false, Error explains the refusal, every
        /// payload is null, and Dispose has nothing to release.
        /// </summary>
        sealed class Refus : ITextureDownload
        {
            public bool Success { get { return false; } }
            public string Error
            {
                get { return "Character Package : ressource EXTERNE refusée — un package `chr_` ne charge que ce que son hash couvre."; }
            }
            public byte[] Data { get { return null; } }
            public string Text { get { return null; } }
            public bool? IsBinary { get { return null; } }
            public Texture2D Texture { get { return null; } }
            public void Dispose() { }
        }
    }
}
