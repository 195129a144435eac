/*
 * Overwrite choices; NotSpecified is -1, so AlwaysOverwrite through NO_OVERWRITE are 0 to 3.
 */
namespace Dorletia.OnedriveModule
{
	public enum OverwritePolicy
	{
		NotSpecified = -1,
		AlwaysOverwrite,
		KeepMostRecentCopy,
		OVERWRITE,
		NO_OVERWRITE
	}
}
