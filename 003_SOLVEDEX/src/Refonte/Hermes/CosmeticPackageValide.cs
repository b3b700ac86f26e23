/*
 * Plain data holder for one cosmetic piece's package values. Every field is public and mutable,
 * and each starts as an empty string, zero, a new object or an empty collection rather than null.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;

namespace Refonte.Hermes
{
    public sealed class CosmeticPackageValide
    {
        public string PieceId = string.Empty;
        public string Slot = string.Empty;
        public string PieceType = string.Empty;
        public string Forme = string.Empty;
        public float RayonDeclare, RayonDeclareGauche, RayonDeclareDroite;
        public float BootWidth, Gap, OffsetDx, TopOpenRatio, LensAlpha;
        public string Verre = string.Empty;
        public string SceauDuDossier = string.Empty;
        public string CheminDuGlbDeMontage = string.Empty;
        public string CheminDuPortrait = string.Empty;
        public string Sha256DuGlbDeMontage = string.Empty;
        public string Sha256DuGlbSource = string.Empty;
        public CosmeticPieceFit.SourceDeFit Fit = new();
        /// <summary>
        /// Holds three values, all zero until set, so indexes above 2 throw.
        /// </summary>
        public float[] Dims = new float[3];
        public string LensColor = string.Empty;
        /// <summary>
        /// Each opening is a string-to-float map, and the list starts empty.
        /// </summary>
        public List<Dictionary<string, float>> LensOpenings = new();
    }
}
