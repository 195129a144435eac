/*
 * Declares the operations that each storage platform manager implements. They cover creating,
 * deleting and checking files and folders by path, listing files, children and empty folders,
 * reading size and bytes, and comparing hashes.
 */
using System;
using System.Collections.Generic;

namespace Dorletia.OnedriveModule.Managers.PlatformManagers
{
    public abstract class PlatformManager
    {
        
        public abstract bool CreateFile(string path, Byte[] bytes);
        
        public abstract bool CreateFolder(string path);
        
        public abstract bool Delete(FileFolderEntity resource);
        
        public abstract bool ExistsFile(string path);
        
        public abstract bool ExistsFolder(string path);
        
        /// <summary>
        /// The return type is object, so a caller must cast the result to the implementing
        /// platform's own resource type to use it.
        /// </summary>
        public abstract object GetResource(string path);

        public abstract List<FileFolderEntity> GetEmptyFolders(string path);
        
        
        public abstract List<FileFolderEntity> GetFiles(string path, bool excludeSubFolders);
        
        public abstract List<FileFolderEntity> GetFilesAndEmptyFolders(string path);
        
        /// <summary>
        /// The two flags choose whether files, folders or both are included among the children
        /// returned.
        /// </summary>
        public abstract List<FileFolderEntity> GetChildren(FileFolderEntity resource, bool includeFile, bool includeFolders);
        
        public abstract Int64 GetSize(string path);
        
        public abstract Byte[] GetBytes(string filePath);
        
        /// <summary>
        /// Takes the source content as raw bytes but the destination only as a path.
        /// </summary>
        public abstract bool CompareHash(Byte[] sourceBytes, string destinationPath);
    }
}
