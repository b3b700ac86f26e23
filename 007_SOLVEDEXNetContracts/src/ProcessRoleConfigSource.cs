using System;

namespace SOLVEDEX.Net.Contracts
{
    [Flags]
    public enum ProcessRoleConfigSource
    {
        None = 0,
        DefaultLocal = 1,
        Canonical = 2,
        LegacyAlias = 4,
    }
}
