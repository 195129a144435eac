/*
 * Appends EWS trace messages to a text file, one message per line, flushing after each write so
 * the file stays current if the process stops.
 */
using System;
using System.IO;
using Microsoft.Exchange.WebServices.Data;

namespace Dorletia
{
    class EWSTraceListener : ITraceListener, IDisposable
    {
        StreamWriter _traceStream = null;
        string _traceFile = "";
        public EWSTraceListener(String traceFile)
        {
            try
            {
                // If opening the file fails, the catch leaves _traceStream null and Trace then
                // returns without writing.
                _traceStream = File.AppendText(traceFile);
                _traceFile = traceFile;
                _traceStream.WriteLine("<?xml version=\"1.0\"?>");
                // Each construction appends a new header, so a reused trace file holds one header
                // per session.
                _traceStream.WriteLine("<?IxlebexBackup" + DateTime.Now.ToString("yyyy-MM-dd-HH:mm:ss") + "?>");
                _traceStream.Flush();
            }catch{}
        }

        #region IDisposable Members

        public void Dispose()
        {
            try
            {
                _traceStream.Flush();
                _traceStream.Close();
                _traceStream.Dispose();
            }
            catch { }
        }

        #endregion

        #region ITraceListener Members

        public void Trace(string traceType, string traceMessage)
        {
            if (_traceStream == null)
                return;

            // Locking on the instance keeps concurrent Trace calls from interleaving their lines;
            // traceType is not written.
            lock (this)
            {
                try
                {
                    _traceStream.WriteLine(traceMessage);
                    _traceStream.Flush();
                }
                catch { }
            }

        }

        #endregion
    }
}
