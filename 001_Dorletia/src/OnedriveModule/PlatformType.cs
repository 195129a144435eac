/*
 * Platform codes with explicit numbers; ExchangeCloud and ExchangeOnline are aliases sharing 52
 * and 53.
 */
namespace Dorletia.OnedriveModule
{
	public enum PlatformType
	{
		FileFolder = 8,
		Network = 81,
		Onedrive = 13,
		SharePoint = 130,
		MicrosoftTeams = 131,
		Exchange365 = 52,
		ExchangeCloud = Exchange365,
		ExchangeOnPremisesEWS = 53,
		ExchangeOnline = ExchangeOnPremisesEWS
	}
}
