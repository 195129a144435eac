/*
 * Builds Exchange Web Services connections for one mailbox from stored credentials. The
 * constructor keeps the user name, password, service URL and target mailbox, and each
 * RefreshSession call hands the caller a newly configured ExchangeService in place of the one it
 * held.
 */
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;
using System;
using System.Net.Http;
using System.Security;

namespace Dorletia
{
    public class DorletiaSession
    {
        private string _username;
        private string _password;
        private string _serviceUrl;
        public string _currentMailbox_name;
        public int nThread;

        public DorletiaSession(string username, string password, string serviceUrl, string currentMailbox_name)
        {
            _username = username;
            _password = password;
            _serviceUrl = serviceUrl;
            _currentMailbox_name = currentMailbox_name;
        }

        /// <summary>
        /// Assigns through ref, so the caller's old service object is dropped rather than
        /// reconfigured; nThread only labels the trace file, user agent and log line.
        /// </summary>
        public void RefreshSession(ref ExchangeService service, int nThread)
        {
            service = new ExchangeService(ExchangeVersion.Exchange2010_SP2, TimeZoneInfo.Utc);
            service.Url = new Uri(_serviceUrl);
            service.Credentials = new WebCredentials(_username, _password);
            // When global tracing is on, each thread gets its own trace file, e.g. thread 3 writes
            // to tracingLogPath followed by "-BkpTracing3.xml".
            if (varglobal.useTracing)
            {
                service.TraceListener = new EWSTraceListener(varglobal.tracingLogPath + "-BkpTracing" + nThread.ToString() + ".xml");
                service.TraceFlags = TraceFlags.EwsRequest | TraceFlags.EwsResponse;
                service.TraceEnablePrettyPrinting = true;
                service.TraceEnabled = true;
            }
            // X-AnchorMailbox tells Exchange which mailbox the requests target; add-or-overwrite
            // keeps a single header value.
            if (!service.HttpHeaders.ContainsKey("X-AnchorMailbox"))
            {
                service.HttpHeaders.Add("X-AnchorMailbox", _currentMailbox_name);
            }
            else
            {
                service.HttpHeaders["X-AnchorMailbox"] = _currentMailbox_name;
            }
            service.UserAgent = "IxlebexBackupT" + nThread.ToString(); //14/05/2021: This text showed in User-Agent
            // A new GUID on every refresh; ReturnClientRequestId asks the server to echo it back.
            service.ClientRequestId = System.Guid.NewGuid().ToString(); // 14/05/2021
            service.ReturnClientRequestId = true; // 14/05/2021
            Utility.log("Session refreshed for thread " + nThread.ToString());
        }

    }
}
