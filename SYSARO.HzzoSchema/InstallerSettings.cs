/*
 * Holds the known payers read from the JSON installer settings, which the Admin schema install
 * receives.
 */
using SYSARO.HzzoAgentLib.Data;
using System.Text.Json.Serialization;

namespace SYSARO.HzzoSchema;

internal sealed class InstallerSettings
{
    [JsonRequired] public BuyerProfile[] KnownPayers { get; }

    [JsonConstructor]
    public InstallerSettings(BuyerProfile[] knownPayers)
    {
        KnownPayers = knownPayers;
    }
}
