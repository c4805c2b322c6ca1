/*
 * Holds one gateway address string for each API region, keyed by region.
 */
using PTM2.Models;

namespace PTM2.Backends.Bellato;

public class BellatoApiConfig
{
    public Dictionary<ApiRegion, string> Gateways { get; set; } = new();
}
