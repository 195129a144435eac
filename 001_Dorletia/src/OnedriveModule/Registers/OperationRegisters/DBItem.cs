/*
 * Pairs a source entity with the destination path and i it was recorded under; _MapDBItems builds
 * one per table row.
 */
namespace Dorletia.OnedriveModule
{
    public class DBItem
    {
        public FileFolderEntity sourceRes;
        public string destinationPath;
        public int i;
        public DBItem(FileFolderEntity sourceRes, string destinationPath, int i)
        {
            this.sourceRes = sourceRes;
            this.destinationPath = destinationPath;
            this.i = i;
        }
    }
}
