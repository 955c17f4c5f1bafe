/*
 * Lists the three schemas the library distinguishes: Pzz, Zzr and Skz.
 */
namespace SYSARO.HzzoAgentLib;

public enum Schema { Pzz, Zzr, Skz }
