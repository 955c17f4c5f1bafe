/*
 * Immutable value pairing a HzzoUnitId with a from/to control date range; the constructor stores
 * the dates as given, without checking their order.
 */
namespace SYSARO.HzzoAgentLib.Data;

public readonly struct CapitRequest
{
    public readonly HzzoUnitId HzzoUnitId;
    public readonly DateTime ControlDateFrom;
    public readonly DateTime ControlDateTo;

    public CapitRequest(HzzoUnitId hzzoUnitId, DateTime controlDateFrom, DateTime controlDateTo)
    {
        this.HzzoUnitId = hzzoUnitId;
        this.ControlDateFrom = controlDateFrom;
        this.ControlDateTo = controlDateTo;
    }
}
