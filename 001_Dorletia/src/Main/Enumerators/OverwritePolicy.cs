namespace Dorletia.OnedriveModule
{
	public enum OverwritePolicy
	{
		AlwaysOverwrite,
		KeepMostRecentCopy
	}
}
