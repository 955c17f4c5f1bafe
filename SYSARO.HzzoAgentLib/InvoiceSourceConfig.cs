/*
 * Immutable switches that choose which of the Pzz, Zzr and Skz invoice sources InvoiceSources
 * exposes, plus the key handed to HeraSettings when the settings are first loaded.
 */
namespace SYSARO.HzzoAgentLib;

public readonly struct InvoiceSourceConfig
{
    public readonly bool HasPzz;
    public readonly bool HasZzr;
    public readonly bool HasSkz;
    public readonly string HeraVerKey;

    public InvoiceSourceConfig(bool hasPzz, bool hasZzr, bool hasSkz, string heraVerKey)
    {
        HasPzz = hasPzz;
        HasZzr = hasZzr;
        HasSkz = hasSkz;
        HeraVerKey = heraVerKey;
    }
}
