/*
 * Fifteen operation names; SharePointManager passes one to CatchError when a call fails.
 */
namespace Dorletia.OnedriveModule
{
	public enum MethodName
	{
		Authentication,
		CreateFile,
		CreateFolder,
		DownloadFile,
		SearchFile,
		SearchFolder,
		DeleteFile,
		DeleteFolder,
		GetResource,
		GetChildren,
		GetFiles,
		GetEmptyFolders,
		GetResources,
		CheckSpace,
		ListSites
	}
}
