using System;
using UnityEngine.Networking;

namespace SOLVEDEX
{
    /// <summary>
    /// Reception d'un petit contenu en mémoire, comptée au fil des octets, sous un plafond.
    /// </summary>
    public sealed class SolvedexReceptionMemoireBornee : DownloadHandlerScript
    {
        /// <summary>
        /// Plus grand cumul jamais vu par ce gestionnaire, toutes instances confondues.
        /// </summary>
        public static long PlusGrandCumul;
        /// <summary>
        /// The constructor keeps this at or below int.MaxValue, so the buffer length and the int
        /// counter can always hold it.
        /// </summary>
        private readonly long plafond;
        private byte[] tampon;
        private int octets;

        public bool Depassee { get; private set; }
        public long Octets
        {
            get { return octets; }
        }

        public SolvedexReceptionMemoireBornee(long plafond) : base(new byte[16 * 1024])
        {
            if (plafond <= 0L || plafond > int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(plafond));
            this.plafond = plafond;
        }

        /// <summary>
        /// Avant le premier octet : un en-tête qui dépasse le plafond refuse d'emblée.
        /// </summary>
        protected override void ReceiveContentLengthHeader(ulong longueur)
        {
            if (longueur > (ulong)plafond)
                Depassee = true;
        }

        protected override bool ReceiveData(byte[] donnees, int longueur)
        {
            // Once Depassee is set, by the header or by a chunk, every later chunk is refused.
            if (Depassee || donnees == null || longueur < 0 || longueur > donnees.Length)
                return false;

            // Soustraction, pas addition : la somme pourrait déborder.
            if (longueur > plafond - octets)
            {
                Depassee = true;
                return false;
            }

            // The buffer grows geometrically from 4096 bytes, capped at plafond. Example: 4096
            // holding 4000, chunk 500, gives max(4500, 8192) = 8192.
            if (tampon == null || octets + longueur > tampon.Length)
            {
                byte[] agrandi = new byte[Math.Min(plafond,
                    Math.Max((long)octets + longueur, tampon == null ? 4096L : tampon.Length * 2L))];
                // Only the filled part is copied, so the spare tail of the old buffer is never
                // carried over.
                if (tampon != null)
                    Buffer.BlockCopy(tampon, 0, agrandi, 0, octets);
                tampon = agrandi;
            }

            Buffer.BlockCopy(donnees, 0, tampon, octets, longueur);
            octets += longueur;
            // This static is updated without locking, so concurrent handlers may lose an update.
            if (octets > PlusGrandCumul)
                PlusGrandCumul = octets;
            return true;
        }

        public byte[] Corps()
        {
            // null means refused, which is distinct from an empty body: with nothing received, an
            // empty array is returned.
            if (Depassee)
                return null;

            byte[] corps = new byte[octets];
            if (octets > 0)
                Buffer.BlockCopy(tampon, 0, corps, 0, octets);
            return corps;
        }
    }
}
