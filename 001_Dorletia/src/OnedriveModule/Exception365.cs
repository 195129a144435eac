using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Kiota.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// Formats an exception and its whole InnerException chain, either as an indented block or as
    /// tab-separated fields.
    /// </summary>
    public class Exception365
    {
        private Exception ex;
        private int level;

        public Exception365(Exception ex, int level = 0)
        {
            this.ex = ex;
            this.level = level;
        }

        public string logMessage()
        {
            // Indent depth grows with nesting: the top exception gets one tab and each inner level
            // adds one more.
            string t = new string('\t', level + 1);
            string message = String.Format("\nMESSAGE ERROR {0}--------------\n", level == 0 ? "" : string.Format("(INNER EXCEPTION {0})", level));
            
            message += string.Format("{0}{1}\n", t, ex.Message);
            if ( ex is ODataError && (ex as ODataError).Error.Message != null)
            {
                message += string.Format("{0}MESSAGE (ODATAERROR) : {1}\n", t, (ex as ODataError).Error.Message);
            }
            message += string.Format("{0}ERROR CODE : {1}\n", t, ex.HResult);
            // For a negative HResult, "X" prints the two's-complement bits, so -2146233088 becomes
            // 0x80131500.
            message += string.Format("{0}HexErrorCode : 0x{1}\n", t, ex.HResult.ToString("X"));
            message += string.Format("{0}STACKTRACE--------------------\n{0}\t{1}\n", t, ex.StackTrace);
            if (!varglobal.DEBUG_MODE)
            {
                message = message.Replace("MicrosoftGraph", "MG").Replace("Microsoft Graph", "MG");
            }

            if (ex.InnerException != null)
            {
                // Recursion stops at the first null InnerException. Each level applies its own
                // "MG" shortening.
                message += new Exception365(ex.InnerException, level + 1).logMessage();
            }
            return message;
        }

        public string singleLineMessage()
        {
            List<string> message = new List<string>() { "MESSAGE ERROR " + (level == 0 ? "" : string.Format("(INNER EXCEPTION {0})", level)) + " = " + ex.Message }; 
            
            if (ex is ODataError && (ex as ODataError).Error.Message != null)
            {
                message.Add("MESSAGE (ODATAERROR) = " + (ex as ODataError).Error.Message);
               
            }
            message.Add(string.Format("ERROR CODE = {0} (0x{1})", ex.HResult, ex.HResult.ToString("X")));
            message.Add("HexErrorCode = 0x" + ex.HResult.ToString("X"));

            string messages = string.Join("\t", message);

            if (ex.InnerException != null)
            {
                // A tab separates the inner exception's fields too, so the chain stays in one
                // tab-separated record.
                messages += "\t" + new Exception365(ex.InnerException, level + 1).singleLineMessage();
            }
            return messages;
        }
    }

}
