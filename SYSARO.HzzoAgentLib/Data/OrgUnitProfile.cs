/*
 * Holds per-unit settings: the HZZO unit identity, medical activity code, unit code and separator
 * for spec numbers, payment account and office code. The constructor stores each value as given,
 * without checks.
 */
namespace SYSARO.HzzoAgentLib.Data;

public readonly struct OrgUnitProfile
{
	public readonly HzzoUnitId HzzoUnitId;
	public readonly string   MedicalActivityCode;
	public readonly string   SpecUnitCode;
	public readonly string   PaymentAccountId;
	public readonly char     SpecNumberPartSeparator;
	public readonly ushort   HzzoOfficeCode;



	public OrgUnitProfile ( HzzoUnitId hzzoUnitId,			
							string   medicalActivityCode,
							string   specUnitCode,
							string   paymentAccountId,
							char     specNumberPartSeparator,
							ushort   hzzoOfficeCode )
	{
		HzzoUnitId					= hzzoUnitId;
		MedicalActivityCode			= medicalActivityCode;
		SpecUnitCode				= specUnitCode;
		PaymentAccountId			= paymentAccountId;
		SpecNumberPartSeparator     = specNumberPartSeparator;
		HzzoOfficeCode              = hzzoOfficeCode;
	}
}
