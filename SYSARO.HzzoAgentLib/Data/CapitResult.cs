/*
 * Immutable value holding a response code and message, an optional request time, an institution
 * code and a Capits count. The constructor copies each argument unchanged, and a default instance
 * has null strings, zero numbers and a null RequestedOn.
 */
namespace SYSARO.HzzoAgentLib.Data;

public readonly struct CapitResult
{
    public readonly int ResponseCode;
    public readonly string ResponseMessage;
    public readonly DateTime? RequestedOn;
    public readonly string HealthcareInstitutionCode;
    public readonly int Capits;

    public CapitResult(int responseCode, string responseMessage, DateTime? requestedOn,
        string healthcareInstitutionCode, int capits)
    {
        ResponseCode = responseCode;
        ResponseMessage = responseMessage;
        RequestedOn = requestedOn;
        HealthcareInstitutionCode = healthcareInstitutionCode;
        Capits = capits;
    }
}
