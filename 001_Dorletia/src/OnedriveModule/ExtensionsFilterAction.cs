/*
 * Chooses whether the listed extensions are excluded or are the only ones kept.
 */
namespace Dorletia.OnedriveModule
{
	public enum ExtensionsFilterAction
	{
		ExcludeSpecifiedExtensions,
		IncludeOnlySpecifiedExtensions
	}
}
