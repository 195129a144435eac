namespace FenteVio
{
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Copies a file in chunks, stopping when the token is cancelled; the bytes copied count in the job's totals
    /// and the status ini shows the file and its progress.
    /// </summary>
    public class CustomFileCopier
    {
        private const int BufferSize = 1024 * 1024;

        private readonly string source;
        private readonly string destination;

        public CustomFileCopier(string source, string destination)
        {
            this.source = source;
            this.destination = destination;
        }

        /// <summary>Copies the file; fails if the destination exists.</summary>
        public void Copy(CancellationToken token)
        {
            CopyTo(FileMode.CreateNew, token);
        }

        /// <summary>Copies the file over the destination.</summary>
        public void CopyOverwrite(CancellationToken token)
        {
            CopyTo(FileMode.Create, token);
        }

        /// <summary>Copies the file over the destination, without cancellation.</summary>
        public void CopyOverwrite()
        {
            CopyTo(FileMode.Create, CancellationToken.None);
        }

        private void CopyTo(FileMode mode, CancellationToken token)
        {
            varglobal.ini.IniWriteValue("BACKUP", "CurrentFile", destination);

            using FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using FileStream output = new(destination, mode, FileAccess.Write, FileShare.None);

            byte[] buffer = new byte[BufferSize];
            long length = input.Length;
            long copied = 0;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                output.Write(buffer, 0, read);

                copied += read;
                varglobal.ProcessedSize += read;
                varglobal.CurrentVmProcessedSize += read;
                varglobal.ini.IniWriteValue("BACKUP", "Progress", (copied * 100 / length).ToString());
            }
        }
    }
}
