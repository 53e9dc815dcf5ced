using System;

namespace Jalnovik.Extensions.Http
{
    /// <summary>
    /// Bit flags, so features can be combined; None means no resilience pipeline is requested.
    /// </summary>
    [Flags]
    public enum HttpResilienceFeatures
    {
        None             = 0x000,
        StandardResilience = 0x001,
        StandardHedging  = 0x002,
        // always include any new flags in this:
        Recommended = StandardResilience
    }
}
