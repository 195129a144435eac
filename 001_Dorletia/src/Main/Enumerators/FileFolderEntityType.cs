namespace Dorletia.OnedriveModule
{
	public enum FileFolderEntityType
	{
		FN_File,
		FN_Folder,
		OD_Root,
		OD_File,
		OD_Folder,
		SP_Root,
		SP_File,
		SP_Folder,
		SP_Site,
		SP_Library,
		MT_PostSection,
		MT_UserChat,
		EX_Note,
		EX_Appointment,
		EX_Contact,
		EX_Task,
		EX_OtherItem
	}
}
