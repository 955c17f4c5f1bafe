/*
 * Cost allocation to basic or supplemental insurance, stored as character codes.
 */
namespace SYSARO.HzzoAgentLib.Data;

public enum CostAllocation : ushort { BasicInsurance = 'B', SupplementalInsurance = 'S' }
