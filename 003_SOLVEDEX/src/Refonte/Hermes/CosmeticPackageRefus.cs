/*
 * Exception that carries a CosmeticPackageCode and a detail string, exposing both as read-only
 * properties.
 */
using System;

namespace Refonte.Hermes
{
    public sealed class CosmeticPackageRefus : Exception
    {
        public CosmeticPackageCode Code { get; }
        public string Detail { get; }

        public CosmeticPackageRefus(CosmeticPackageCode code, string detail)
            : base($"{code}: {detail}")
        {
            Code = code;
            Detail = detail;
        }
    }
}
