/*
 * Chooses whether files matching the size test are excluded or exclusively included.
 */
namespace Dorletia.OnedriveModule
{
	public enum FileSizeFilterAction
	{
		ExcludeFilesWhoseSizeIs,
		OnlyIncludeFilesWhoseSizeIs
	}
}
