// Stand-in for IperiusVDL.Vhdx.Disk (VHDX library used by FenteVio's Backup.cs). No served package reads
// VHDX, so this is a small reader of the format: headers, region table, metadata (block size, virtual size,
// logical sector size, disk id) and the block allocation table. It reads fixed and dynamic disks; it refuses
// writes, differencing disks and files with a log to replay (Backup.PatchCopy then falls back to a full copy).
namespace IperiusVDL.Vhdx
{
    using System;
    using System.IO;
    using System.Text;

    public class Disk : IDisposable
    {
        private static readonly Guid BatRegion = new Guid("2DC27766-F623-4200-9D64-115E9BFD4A08");
        private static readonly Guid MetadataRegion = new Guid("8B7CA206-4790-4B9A-B8FE-575F050F886E");
        private static readonly Guid FileParametersItem = new Guid("CAA16737-FA36-4D43-B3B6-33F0AA44E76B");
        private static readonly Guid VirtualDiskSizeItem = new Guid("2FA54224-CD1B-4876-B211-5DBED83BF4B8");
        private static readonly Guid VirtualDiskIdItem = new Guid("BECA12AB-B2E6-4523-93EF-C309E000C746");
        private static readonly Guid LogicalSectorSizeItem = new Guid("8141BF1D-A96F-4709-BA47-F233A8FAAB5F");

        private const ulong PayloadFullyPresent = 6;
        private const long MiB = 1024 * 1024;

        private readonly FileStream _file;
        private ulong[] _bat;
        private long _chunkRatio;

        internal uint BlockSize { get; private set; }
        internal long VirtualSize { get; private set; }
        internal Guid VirtualDiskId { get; private set; }
        internal bool HasParent { get; private set; }
        internal bool LeaveBlocksAllocated { get; private set; }

        public Disk(string path, FileAccess access)
        {
            if ((access & FileAccess.Write) != 0)
            {
                throw new NotSupportedException("Writing VHDX files is not supported: " + path);
            }

            _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                Load(path);
            }
            catch
            {
                _file.Dispose();
                throw;
            }
            Content = new ContentStream(this);
        }

        /// <summary>The virtual disk content: virtual byte offsets, blocks not present read as zeros.</summary>
        public Stream Content { get; private set; }

        public void Dispose()
        {
            _file.Dispose();
        }

        private void Load(string path)
        {
            if (Encoding.ASCII.GetString(ReadAt(0, 8)) != "vhdxfile")
            {
                throw new InvalidDataException("Not a VHDX file: " + path);
            }

            // The current header is the valid one with the higher sequence number.
            byte[] header = null;
            foreach (long offset in new long[] { 64 * 1024, 128 * 1024 })
            {
                var h = ReadAt(offset, 4096);
                if (Encoding.ASCII.GetString(h, 0, 4) == "head"
                    && (header == null || BitConverter.ToUInt64(h, 8) > BitConverter.ToUInt64(header, 8)))
                {
                    header = h;
                }
            }
            if (header == null)
            {
                throw new InvalidDataException("No valid VHDX header: " + path);
            }
            if (new Guid(new ReadOnlySpan<byte>(header, 48, 16)) != Guid.Empty)
            {
                throw new NotSupportedException("The VHDX log must be replayed first: " + path);
            }

            var regions = ReadAt(192 * 1024, 64 * 1024);
            if (Encoding.ASCII.GetString(regions, 0, 4) != "regi")
            {
                throw new InvalidDataException("No VHDX region table: " + path);
            }
            long batOffset = 0, metadataOffset = 0;
            uint batLength = 0;
            int count = BitConverter.ToInt32(regions, 8);
            for (int i = 0; i < count; i++)
            {
                int e = 16 + i * 32;
                var id = new Guid(new ReadOnlySpan<byte>(regions, e, 16));
                if (id == BatRegion)
                {
                    batOffset = BitConverter.ToInt64(regions, e + 16);
                    batLength = BitConverter.ToUInt32(regions, e + 24);
                }
                else if (id == MetadataRegion)
                {
                    metadataOffset = BitConverter.ToInt64(regions, e + 16);
                }
            }

            var metadata = ReadAt(metadataOffset, 64 * 1024);
            if (Encoding.ASCII.GetString(metadata, 0, 8) != "metadata")
            {
                throw new InvalidDataException("No VHDX metadata table: " + path);
            }
            uint logicalSectorSize = 512;
            int items = BitConverter.ToUInt16(metadata, 10);
            for (int i = 0; i < items; i++)
            {
                int e = 32 + i * 32;
                var id = new Guid(new ReadOnlySpan<byte>(metadata, e, 16));
                var item = ReadAt(metadataOffset + BitConverter.ToUInt32(metadata, e + 16), 16);
                if (id == FileParametersItem)
                {
                    BlockSize = BitConverter.ToUInt32(item, 0);
                    LeaveBlocksAllocated = (BitConverter.ToUInt32(item, 4) & 1) != 0;
                    HasParent = (BitConverter.ToUInt32(item, 4) & 2) != 0;
                }
                else if (id == VirtualDiskSizeItem)
                {
                    VirtualSize = BitConverter.ToInt64(item, 0);
                }
                else if (id == VirtualDiskIdItem)
                {
                    VirtualDiskId = new Guid(new ReadOnlySpan<byte>(item, 0, 16));
                }
                else if (id == LogicalSectorSizeItem)
                {
                    logicalSectorSize = BitConverter.ToUInt32(item, 0);
                }
            }
            if (HasParent)
            {
                throw new NotSupportedException("Differencing VHDX files are not supported: " + path);
            }

            _chunkRatio = (1L << 23) * logicalSectorSize / BlockSize;
            var bat = ReadAt(batOffset, (int)batLength);
            _bat = new ulong[batLength / 8];
            Buffer.BlockCopy(bat, 0, _bat, 0, _bat.Length * 8);
        }

        private byte[] ReadAt(long offset, int length)
        {
            var buffer = new byte[length];
            _file.Position = offset;
            _file.ReadExactly(buffer, 0, length);
            return buffer;
        }

        /// <summary>Reads virtual bytes at a position, up to the end of the block that holds it.</summary>
        private int ReadBlockPart(long position, byte[] buffer, int offset, int count)
        {
            long block = position / BlockSize;
            long within = position % BlockSize;
            count = (int)Math.Min(count, BlockSize - within);

            ulong entry = _bat[block + block / _chunkRatio];
            if ((entry & 7) == PayloadFullyPresent)
            {
                _file.Position = (long)(entry >> 20) * MiB + within;
                _file.ReadExactly(buffer, offset, count);
            }
            else
            {
                Array.Clear(buffer, offset, count);
            }
            return count;
        }

        private class ContentStream : Stream
        {
            private readonly Disk _disk;
            private long _position;

            public ContentStream(Disk disk)
            {
                _disk = disk;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return true; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { return _disk.VirtualSize; } }
            public override long Position { get { return _position; } set { _position = value; } }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int done = 0;
                count = (int)Math.Max(0, Math.Min(count, Length - _position));
                while (done < count)
                {
                    int n = _disk.ReadBlockPart(_position, buffer, offset + done, count - done);
                    _position += n;
                    done += n;
                }
                return done;
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                _position = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? _position + offset : Length + offset;
                return _position;
            }

            public override void Flush() { }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }
}
