using System;

namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// A line of the log: its type, where it comes from, the message and the client (thread or job) that wrote it.
    /// </summary>
    public class LogObj
    {
        public LogType logType;
        public string origin;
        public string message;
        public string clientName;
        public DateTime? beforeStart;
        public DateTime date = DateTime.Now;

        public LogObj(LogType type, string origin, string message, string clientName = null, DateTime? beforeStart = null)
        {
            this.logType = type;
            this.origin = origin;
            this.message = message;
            this.clientName = clientName;
            this.beforeStart = beforeStart;
        }

        public string GetLogMessage(bool printToConsole, bool showClientName)
        {
            string client = showClientName && !clientName.IsNullOrEmpty() ? $"[{clientName}]\t" : "";
            string text = printToConsole ? message : message?.Replace("\n", "\t");
            return $"{date.ToString("dd-MM-yyyy H:mm:ss")}\t{logType}\t{client}{origin}\t{text}";
        }

        public string GetShortMessage()
        {
            return $"{clientName}: {(beforeStart.HasValue ? beforeStart.Value.ToString("HH:mm:ss") + " " : "")}{message}";
        }
    }
}
