// Stand-in for IperiusVDL.Vhd.Disk (VHD library used by FenteVio's Backup.cs): opens a VHD file
// (fixed, dynamic or differencing) through LTRData.DiscUtils.Vhd and exposes its virtual content.
namespace IperiusVDL.Vhd
{
    using System;
    using System.IO;

    public class Disk : IDisposable
    {
        private readonly DiscUtils.Vhd.Disk _disk;

        public Disk(string path, FileAccess access)
        {
            _disk = new DiscUtils.Vhd.Disk(path, access);
        }

        /// <summary>The virtual disk content: virtual byte offsets, unallocated blocks read as zeros.</summary>
        public Stream Content
        {
            get { return _disk.Content; }
        }

        public void Dispose()
        {
            _disk.Dispose();
        }
    }
}
