using System;

namespace SOLVEDEX.Assemblage.Fab2
{
    /// <summary>Les bits d'un flottant, tels que les témoins les transportent.</summary>
    public static class FabBits
    {
        /// <summary>L'image binaire d'un f32 : exactement 8 chiffres hexadécimaux minuscules.</summary>
        public static string F32(float valeur)
        {
            return ((uint)BitConverter.SingleToInt32Bits(valeur)).ToString("x8");
        }
    }
}
