/*
 * Maps between the entity kinds of the backup model. It gives the kinds a container may hold, the
 * container kind found at a given path depth on each platform, how a remote kind is stored
 * locally, and whether a kind is a file. Depth is counted in folder names, so the string overload
 * only counts those names and passes the count to the integer overload.
 */
using System;
using System.Collections.Generic;

namespace Dorletia.OnedriveModule.Managers
{
    internal class FileFolderEntityTypeManager
    {
        /// <summary>
        /// Returns a new list on each call, so callers may change it. Exchange kinds and any
        /// unlisted value reach default and yield an empty list.
        /// </summary>
        public static List<FileFolderEntityType> GetChildrenTypes(FileFolderEntityType type)
        {
            switch (type)
            {
                case FileFolderEntityType.FN_Folder: return new List<FileFolderEntityType>() { FileFolderEntityType.FN_Folder, FileFolderEntityType.FN_File };

                case FileFolderEntityType.OD_Root:
                case FileFolderEntityType.OD_Folder:
                    return new List<FileFolderEntityType>() { FileFolderEntityType.OD_Folder, FileFolderEntityType.OD_File };

                // SharePoint is a fixed chain. The root holds sites, a site holds libraries, and
                // libraries and folders hold folders and files.
                case FileFolderEntityType.SP_Root: return new List<FileFolderEntityType>() { FileFolderEntityType.SP_Site };
                case FileFolderEntityType.SP_Site: return new List<FileFolderEntityType>() { FileFolderEntityType.SP_Library };
                case FileFolderEntityType.SP_Folder:
                case FileFolderEntityType.SP_Library:
                    return new List<FileFolderEntityType>() { FileFolderEntityType.SP_Folder, FileFolderEntityType.SP_File };

                case FileFolderEntityType.EX_Mailbox:
                case FileFolderEntityType.EX_Note:
                case FileFolderEntityType.EX_Appointment:
                case FileFolderEntityType.EX_Contact:
                case FileFolderEntityType.EX_Task:
                default: return new List<FileFolderEntityType>();
            }
        }

        public static FileFolderEntityType GetParentType(string parentPath, PlatformType platformType)
        {
            return GetParentType(parentPath.GetFoldersNames().Count, platformType);
        }

        /// <summary>
        /// nParent is the number of folder names above the item. For SharePoint, 0 gives SP_Root, 1
        /// gives SP_Site, 2 gives SP_Library and 3 or more gives SP_Folder. For OneDrive only 0 is
        /// the root. Exchange365 and any other platform reach default and throw.
        /// </summary>
        public static FileFolderEntityType GetParentType(int nParent, PlatformType platformType)
        {
            switch (platformType)
            {
                case PlatformType.Onedrive:
                    if (nParent == 0)
                    {
                        return FileFolderEntityType.OD_Root;
                    } else return FileFolderEntityType.OD_Folder;

                case PlatformType.SharePoint:
                    if (nParent == 0) return FileFolderEntityType.SP_Root;
                    if (nParent == 1) return FileFolderEntityType.SP_Site;
                    if (nParent == 2) return FileFolderEntityType.SP_Library;
                    return FileFolderEntityType.SP_Folder;

                // Local and network folders have no root or site levels, so the depth is ignored.
                case PlatformType.FileFolder: case PlatformType.Network: return FileFolderEntityType.FN_Folder;
                default: throw new Exception();
            }
        }

        /// <summary>
        /// Only OneDrive and SharePoint files become FN_File. Every other value, sites and
        /// libraries included, becomes FN_Folder.
        /// </summary>
        public static FileFolderEntityType FromRemoteFFETypeToLocalFFEType(FileFolderEntityType remoteType)
        {
            return (remoteType == FileFolderEntityType.OD_File || remoteType == FileFolderEntityType.SP_File) ? FileFolderEntityType.FN_File : FileFolderEntityType.FN_Folder;
        }

        public static bool IsAFile(FileFolderEntityType type)
        {
            switch (type)
            {
                case FileFolderEntityType.FN_File:
                case FileFolderEntityType.OD_File:
                case FileFolderEntityType.SP_File: return true;
                default: return false;
            }
        }
    }
}
