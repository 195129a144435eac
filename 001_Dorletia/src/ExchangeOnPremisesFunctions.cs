/*
 * Lists the mailboxes of an on-premises or hosted Exchange server and records them, with database
 * and server details, in the status INI file. List first opens a remote PowerShell runspace
 * through ConnectToPS. When that connects and GetMailboxes succeeds, the PowerShell list is kept,
 * and GetMailboxDatabase and GetExchangeServer add database and server data. Otherwise List falls
 * back to EWS, combining searchable mailboxes with the Aspose mailbox list, and
 * RetrieveEmailAddress reduces each Aspose entry to one address. Any exception reaching List's
 * outer catch ends it with ResultValue.Error, and the message is kept in varglobal.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net;
using System.Net.Mail;
using Dorletia.OnedriveModule;

namespace Dorletia
{
    /// <summary>
    /// Gestisce le operazioni di backup/restore della posta elettronica su exchange server on premises
    /// </summary>
    public class ExchangeOnPremisesFunctions : OnedriveModule.Functions
    {
        /// <summary>
        /// Esegue la lista delle mailbox presenti sul server Exchange indicato
        /// </summary>
        /// <param name="username">Nome utente dell'account di accesso alla mailbox</param>
        /// <param name="password">Password dell'account di accesso alla mailbox</param>
        /// <param name="servername">Nome del server Exchange</param>
        /// <param name="domain">Dominio contenente il server Exchange</param>
        /// <param name="isExchange365">Specifica se si tratta di un server E365 o Add-On</param>
        /// <returns>Valore di ritorno che indica se list è andato a buon fine</returns>
        public ResultValue List(string username, string password, string servername, string domain, bool isExchange365 = false)
        {
            // Declared outside the try so the catch can dispose it if a later step fails.
            Runspace remoteRunspace = null;
            try
            {
                Aspose.Email.License license = new Aspose.Email.License();
                license.SetLicense("Ixlebex.Exchange365.lic");
                SingleTaskManager.WriteLog(clientName, LogType.INFO, "Listing of the mailboxes called");
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((sender, certificate, chain, sslPolicyErrors) => { return true; });
                Aspose.Email.Clients.Exchange.WebService.IEWSClient client;
                // The Aspose client here and, in the fallback, the managed ExchangeService both
                // use this URL.
                string _url = Utility.GetServiceUrl(isExchange365, servername, domain, "");
                client = Aspose.Email.Clients.Exchange.WebService.EWSClient.GetEWSClient(_url, username, password);
                string sourceDomain = username.Split('@').Last();
                SingleTaskManager.WriteLog(clientName, LogType.STEP, "Connecting to Powershell");
                // Hosted servers start with Basic authentication and on-premises ones with
                // Kerberos. ConnectToPS may still switch to Basic or HTTPS on its own, and it
                // returns null when every attempt fails.
                remoteRunspace = ConnectToPS(username, password, servername, domain, isExchange365, CommandLine.Parameters.Region, false, isExchange365 ? AuthenticationMechanism.Basic : AuthenticationMechanism.Kerberos);
                bool powershellOk;
                // Starts empty so the count comparison in the EWS branch works even when
                // PowerShell never connected.
                List<string> PsMailboxes = new List<string>();
                if (remoteRunspace == null)
                {
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, "Connection to Powershell failed");
                    powershellOk = false;
                }
                else
                {
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, "Connection to Powershell completed with success");
                    ExchangeOnPremisesFunctions expsFunctions = new ExchangeOnPremisesFunctions();
                    // On success GetMailboxes has already written LIST Mailboxes and PsMailboxes.
                    // On failure it returns false with an empty list, which sends control into the
                    // EWS branch below.
                    powershellOk = expsFunctions.GetMailboxes(remoteRunspace, out PsMailboxes);
                    SingleTaskManager.WriteLog(clientName, LogType.STEP, "Gathering information about the Exchange server databases");
                    // Unlike GetMailboxes, these two calls throw when their unfiltered retry also
                    // fails, and the outer catch then ends List with ResultValue.Error.
                    expsFunctions.GetMailboxDatabase(remoteRunspace, servername, new Collection<ErrorRecord>(), true);
                    SingleTaskManager.WriteLog(clientName, LogType.STEP, "Gathering information about the Exchange server");
                    expsFunctions.GetExchangeServer(remoteRunspace, servername, new Collection<ErrorRecord>(), true);
                    // The SERVER section is filled whenever a runspace opened, even if
                    // GetMailboxes then failed.
                    StatusIniFile.WriteStatus("SERVER", "IsOutlook365", "No");
                    StatusIniFile.WriteStatus("SERVER", "Name", servername);
                    StatusIniFile.WriteStatus("SERVER", "Domain", domain);
                }
                // Runs only when PowerShell gave no list, either because the runspace did not open
                // or because Get-Mailbox failed.
                if (!powershellOk)
                {
                    // This managed EWS client handles the searchable-mailbox and name-resolution
                    // calls, with the same URL and credentials as the Aspose client.
                    Microsoft.Exchange.WebServices.Data.ExchangeService _service = new Microsoft.Exchange.WebServices.Data.ExchangeService((Microsoft.Exchange.WebServices.Data.ExchangeVersion)8, TimeZoneInfo.Utc);
                    _service.Url = new Uri(_url);
                    _service.Credentials = new Microsoft.Exchange.WebServices.Data.WebCredentials(username, password);
                    // Becomes true as soon as GetSearchableMailboxes returns, even with zero
                    // mailboxes. It later decides both whether each Aspose entry is verified by
                    // impersonation and which list becomes LIST Mailboxes.
                    bool getsOk = false;
                    List<string> serachableMailboxesResolved = new List<string>();
                    List<string> searchableMailboxes = new List<string>();
                    try
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.STEP, "Getting Searchable Mailboxes...");
                        // With no search filter and group expansion turned on, all searchable
                        // mailboxes visible to the account are requested.
                        Microsoft.Exchange.WebServices.Data.GetSearchableMailboxesResponse getSearchableMailboxesResponse = _service.GetSearchableMailboxes(null, true);
                        getsOk = true;
                        SingleTaskManager.WriteLog(clientName, LogType.INFO, "Getting Searchable Mailboxes completed with success.");
                        StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.Now.yyyyMMddHHmmss());
                        // An empty response still leaves getsOk true, so the empty searchable list
                        // is what LIST Mailboxes later receives.
                        if (getSearchableMailboxesResponse.SearchableMailboxes.Count() > 0)
                        {
                            var searchableMailboxCollection = getSearchableMailboxesResponse.SearchableMailboxes.ToList();

                            // Grouping by Guid and keeping the first entry of each group drops
                            // duplicates, so two entries sharing a Guid yield one address.
                            searchableMailboxCollection = getSearchableMailboxesResponse.SearchableMailboxes.GroupBy(mbox => mbox.Guid).Select(g => g.First()).ToList();

                            foreach (Microsoft.Exchange.WebServices.Data.SearchableMailbox mbox in searchableMailboxCollection)
                            {
                                // LastWrite is refreshed on each mailbox so the status file's
                                // timestamp advances while the loop runs.
                                StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.Now.yyyyMMddHHmmss());

                                if (mbox.SmtpAddress != null)
                                {
                                    // Each mailbox with an address enters the total list, whether
                                    // or not the resolution below succeeds.
                                    searchableMailboxes.Add(mbox.SmtpAddress);
                                    try
                                    {
                                        SingleTaskManager.WriteLog(clientName, LogType.STEP, "Resolving mailbox address: " + mbox.SmtpAddress);
                                        // Only the first resolution result is checked. The address
                                        // counts as resolved only if that result is of type
                                        // Mailbox, so other types stay out of the resolved list.
                                        Microsoft.Exchange.WebServices.Data.NameResolutionCollection nameResolutionCollection = _service.ResolveName(mbox.SmtpAddress, Microsoft.Exchange.WebServices.Data.ResolveNameSearchLocation.DirectoryThenContacts, true);
                                        if (nameResolutionCollection.Count > 0)
                                        {
                                            if (nameResolutionCollection[0].Mailbox.MailboxType == Microsoft.Exchange.WebServices.Data.MailboxType.Mailbox)
                                            {
                                                serachableMailboxesResolved.Add(mbox.SmtpAddress);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A resolution error drops only this address from the
                                        // resolved list, and the loop goes on with the next
                                        // mailbox.
                                        SingleTaskManager.WriteLog(clientName, LogType.ERROR, "Mailbox " + mbox.SmtpAddress + " not resolved. ErrorMessage: " + ex.Message);
                                    }
                                }
                                else
                                {
                                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, "SmtpAddress not found for mailbox " + mbox.DisplayName);
                                }

                            }
                        }
                        else
                        {
                            SingleTaskManager.WriteLog(clientName, LogType.ERROR, "No mailboxes found.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // getsOk keeps the value it had when the exception hit: false if
                        // GetSearchableMailboxes itself threw, true if a later step failed.
                        SingleTaskManager.WriteLog(clientName, LogType.ERROR, "Error in getting searchable mailboxes.");
                        SingleTaskManager.WriteLog(clientName, ex);
                    }
                    SingleTaskManager.WriteLog(clientName, LogType.STEP, "Listing mailboxes using Exchange Service...");
                    // The Aspose list is fetched whatever happened above. Its addresses are
                    // written as EwsMailboxes and become LIST Mailboxes only when searchable
                    // mailboxes were unavailable.
                    var mapiContactCollection = client.ListMailboxes();
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, "Listing process done.");
                    var validEmailCount = 0;
                    var resultEmail = String.Empty;
                    var mailboxesName = new List<string>();
                    if (mapiContactCollection.Count() > 0)
                    {
                        foreach (var i in mapiContactCollection)
                        {
                            StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.Now.yyyyMMddHHmmss());
                            // Each contact is reduced to one address containing sourceDomain;
                            // contacts without one are logged and skipped.
                            var email = RetrieveEmailAddress(i, sourceDomain);
                            if (string.IsNullOrEmpty(email))
                            {
                                SingleTaskManager.WriteLog(clientName, LogType.ERROR, "Mailbox " + i + " not resolved (address is an empty string).");
                                continue;
                            }
                            try
                            {
                                // Without the searchable-mailbox list, each address is checked by
                                // impersonating it and reading its mailbox info. If that throws,
                                // the catch leaves the address out of the results.
                                if (!getsOk)
                                {
                                    client.ImpersonateUser((Aspose.Email.Clients.Exchange.WebService.ItemChoice)0, email);
                                    client.GetMailboxInfo();
                                }
                                // validEmailCount numbers only accepted addresses, so the logged
                                // indexes stay contiguous when entries are skipped.
                                SingleTaskManager.WriteLog(clientName, LogType.INFO, "MAIL[" + validEmailCount.ToString() + "]=" + email);
                                resultEmail += email + ",";
                                mailboxesName.Add(email);
                                validEmailCount = validEmailCount + 1;
                            }
                            catch
                            {
                                SingleTaskManager.WriteLog(clientName, LogType.ERROR, "Mailbox " + i.PersonalInfo.Account + " has not a SMTP account associated.");
                            }
                        }
                    }
                    else
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.WARNING, "No mailboxes found.");
                    }
                    StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.Now.yyyyMMddHHmmss());
                    // Sorting makes the written comma-separated values independent of the order
                    // the server returned them in.
                    searchableMailboxes.Sort();
                    serachableMailboxesResolved.Sort();
                    mailboxesName.Sort();
                    // These three keys are written even when a list is empty, which gives an empty
                    // value.
                    StatusIniFile.WriteStatus("LIST", "EwsMailboxes", string.Join(",", mailboxesName));
                    StatusIniFile.WriteStatus("LIST", "ResolvedSearchableMailboxes", string.Join(",", serachableMailboxesResolved));
                    StatusIniFile.WriteStatus("LIST", "TotalSearchableMailboxes", string.Join(",", searchableMailboxes));
                    // With searchable mailboxes, the resolved subset is preferred, and the full
                    // searchable list is used only when none resolved; for example, 5 searchable
                    // and 0 resolved writes all 5.
                    if (getsOk)
                    {
                        if (serachableMailboxesResolved.Count > 0)
                        {
                            StatusIniFile.WriteStatus("LIST", "Mailboxes", string.Join(",", serachableMailboxesResolved));
                        }
                        else
                        {
                            StatusIniFile.WriteStatus("LIST", "Mailboxes", string.Join(",", searchableMailboxes));
                        }
                    }
                    else
                    {
                        // PsMailboxes is empty here, because GetMailboxes either did not run or
                        // returned an empty list on failure. The Aspose list is therefore written
                        // whenever it holds at least one address, and with equal counts the
                        // PowerShell list is written.
                        if (PsMailboxes.Count < mailboxesName.Count)
                        {
                            StatusIniFile.WriteStatus("LIST", "Mailboxes", string.Join(",", mailboxesName));
                        }
                        else
                        {
                            StatusIniFile.WriteStatus("LIST", "Mailboxes", string.Join(",", PsMailboxes));
                        }
                    }
                }
                // Runs on both paths. GetVersionInfo is split on dots, and its first four parts go
                // to the four build and version keys in order; with fewer than four parts this
                // throws and List returns ResultValue.Error.
                var serverversion = client.ServerVersion;
                var serverversionInfo = client.GetVersionInfo().Split('.');
                StatusIniFile.WriteStatus("SERVER", "MajorBuildNumber", serverversionInfo[0]);
                StatusIniFile.WriteStatus("SERVER", "MinorBuildNumber", serverversionInfo[1]);
                StatusIniFile.WriteStatus("SERVER", "MajorVersion", serverversionInfo[2]);
                StatusIniFile.WriteStatus("SERVER", "MinorVersion", serverversionInfo[3]);
                StatusIniFile.WriteStatus("SERVER", "Version", serverversion.ToString());
            }
            catch (Exception ex)
            {
                // The exception's stack trace goes to ErrorID and its message to Error, for the
                // caller to read after the Error result.
                remoteRunspace?.Dispose();
                varglobal.ErrorID = ex.StackTrace;
                varglobal.Error = ex.Message;
                return ResultValue.Error;
            }
            return ResultValue.OK;
        }

        /// <summary>
        /// Esegue il logon e crea una runspace per il server Exchange remoto
        /// </summary>
        /// <param name="user">Nome utente</param>
        /// <param name="pass">Password</param>
        /// <param name="nomeserver">Nome del server</param>
        /// <param name="nomedominio">Dominio del server</param>
        /// <param name="IsOutlook365">Specifica se si tratta di un account di Office365</param>
        /// <param name="regione">Regione di connessione</param>
        /// <returns>Istanza connessa alla remote runspace</returns>
        internal Runspace ConnectToPS(string user, string pass, string nomeserver, string nomedominio, bool IsOutlook365, string regione, bool useHTTPs, AuthenticationMechanism authenticationMechanism)
        {
            string uris;
            if (IsOutlook365)
            {
                uris = Utility.GetPowershellUrl(IsOutlook365, nomeserver, nomedominio, regione);
            }
            else
            {
                uris = (useHTTPs ? "https" : "http") + "://" + nomeserver + "." + nomedominio + "/powershell";
            }

            try
            {
                SecureString credential = new SecureString();
                // The password is copied character by character because PSCredential takes a
                // SecureString.
                foreach (char c in pass)
                {
                    credential.AppendChar(c);
                }
                string username = user.Contains("@") ? user : nomedominio + "\\" + user;
                PSCredential cred = new PSCredential(username, credential);
                // This shell URI selects the Exchange management endpoint instead of the default
                // PowerShell configuration.
                string shellUri = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";

                // Up to five server redirections are followed while connecting.
                WSManConnectionInfo connectionInfo = new WSManConnectionInfo(new Uri(uris), shellUri, cred)
                {
                    AuthenticationMechanism = authenticationMechanism,
                    MaximumConnectionRedirectionCount = 5
                };
                connectionInfo.SkipCACheck = true;
                connectionInfo.SkipCNCheck = true;
                connectionInfo.SkipRevocationCheck = true;
                Runspace remoteRunspace = RunspaceFactory.CreateRunspace(connectionInfo);
                // Open connects synchronously, so any connection or authentication error surfaces
                // here and reaches the retry logic in the catch.
                remoteRunspace.Open();
                return remoteRunspace;
            }
            catch (Exception e)
            {

                // Each failed attempt writes CONNECTION Powershell False to the status file.
                StatusIniFile.WriteStatus("CONNECTION", "Powershell", "False");
                string exceptionMessage = e.singleLineMessage();
                // A Kerberos error under Kerberos retries with Basic; otherwise a Windows or WinRM
                // error over HTTP retries over HTTPS. Each retry changes a setting that its own
                // test then rules out, so there are at most three attempts, for example
                // Kerberos/HTTP, Basic/HTTP, Basic/HTTPS.
                if (exceptionMessage.Contains("Kerberos") && authenticationMechanism == AuthenticationMechanism.Kerberos)
                {
                    return ConnectToPS(user, pass, nomeserver, nomedominio, IsOutlook365, regione, useHTTPs, AuthenticationMechanism.Basic);
                }
                else
                {
                    if (!useHTTPs && (exceptionMessage.Contains("Windows") || exceptionMessage.Contains("WinRM")))
                    {
                        return ConnectToPS(user, pass, nomeserver, nomedominio, IsOutlook365, regione, true, authenticationMechanism);
                    }
                    else
                    {
                        // Only a failure that triggers no further retry is logged.
                        SingleTaskManager.WriteLog(clientName, e);
                    }
                }
            }
            // null tells List that PowerShell is unavailable.
            return null;
        }

        /// <summary>
        /// Esegue il cmdlet comando Get-Mailbox di Exchange Powershell
        /// </summary>
        /// <param name="remoteRunspace">Istanza della Runspace remota connessa</param>
        /// <param name="mailboxesSmtpAddressList">Lista outputobject delle mailboxes</param>
        internal bool GetMailboxes(Runspace remoteRunspace, out List<string> mailboxesSmtpAddressList)
        {
            try
            {
                SingleTaskManager.WriteLog(clientName, LogType.INFO, "Listing Mailboxes");
                mailboxesSmtpAddressList = new List<string>();
                // Get-Mailbox runs with no parameters, and each result supplies its
                // PrimarySmtpAddress.
                Command command = new Command("Get-Mailbox");
                Pipeline pipeline = remoteRunspace.CreatePipeline();
                pipeline.Commands.Add(command);

                Collection<PSObject> json = pipeline.Invoke();

                // Non-terminating errors are collected on the pipeline instead of thrown by
                // Invoke, so the error count is checked explicitly.
                int errorCount = pipeline.Error.Count;
                if (errorCount == 0)
                {
                    foreach (PSObject msg in json)
                    {
                        mailboxesSmtpAddressList.Add((string)msg.Properties["PrimarySmtpAddress"].Value);
                    }
                    mailboxesSmtpAddressList.Sort();
                    // The same sorted list is stored twice: pipe-separated as PsMailboxes and
                    // comma-separated as Mailboxes, which List keeps on the PowerShell path.
                    StatusIniFile.WriteStatus("LIST", "PsMailboxes", string.Join("|", mailboxesSmtpAddressList));
                    StatusIniFile.WriteStatus("LIST", "Mailboxes", string.Join(",", mailboxesSmtpAddressList));
                    return true;
                }
                else
                {
                    Collection<ErrorRecord> errors = new Collection<ErrorRecord>();
                    // Whether there is one error record or several, only the first record's
                    // exception is thrown, so the catch below handles pipeline errors and
                    // exceptions alike.
                    if (errorCount == 1)
                    {
                        errors.Add(pipeline.Error.Read() as ErrorRecord);
                        throw errors.First().Exception;
                    }
                    else
                    {
                        // ReadToEnd drains all pending records, and OfType keeps only those that
                        // are ErrorRecord.
                        errors = new Collection<ErrorRecord>(pipeline.Error.ReadToEnd().OfType<ErrorRecord>().ToList());
                        throw errors.First().Exception;
                    }
                }
            }
            catch (Exception e)
            {
                // The out list is reset so a false result always comes with an empty, non-null
                // list.
                mailboxesSmtpAddressList = new List<string>();
                SingleTaskManager.WriteLog(clientName, LogType.ERROR, "Error in retrieving mailboxes using PS command.");
                SingleTaskManager.WriteLog(clientName, LogType.ERROR, "Error Message: " + e.Message);
                SingleTaskManager.WriteLog(clientName, LogType.ERROR, "Error StackTrace: " + e.StackTrace);
                SingleTaskManager.WriteLog(clientName, LogType.ERROR, "Error Code: " + e.HResult.ToString());

                return false;
            }
        }

        /// <summary>
        /// Runs Get-MailboxDatabase limited to the named server first. If that reports errors, it
        /// repeats once without the server filter, and only a failure of that second query throws.
        /// Callers pass specifyServerName true to get this fallback.
        /// </summary>
        internal void GetMailboxDatabase(Runspace remoteRunspace, string nomeserver, Collection<ErrorRecord> errors, bool specifyServerName = true)
        {
            SingleTaskManager.WriteLog(clientName, LogType.STEP, "Listing Mailboxes databases");

            Command command = new Command("Get-MailboxDatabase");
            if (specifyServerName)
            {
                command.Parameters.Add("server", nomeserver);
            }

            Pipeline pipeline = remoteRunspace.CreatePipeline();
            pipeline.Commands.Add(command);

            Collection<PSObject> json = pipeline.Invoke();

            int errorCount = pipeline.Error.Count;
            if (errorCount == 0)
            {
                errors = new Collection<ErrorRecord>();
                List<ExchangeDatabase> exchangeMailboxDatabases = new List<ExchangeDatabase>();
                foreach (PSObject msg in json)
                {
                    // Each result goes through ExchangeDatabase's explicit conversion, which
                    // throws if a property has an unexpected type.
                    exchangeMailboxDatabases.Add((ExchangeDatabase)msg);
                }
                // Log folders are joined with commas and EDB paths with pipes; DatabaseNumber is
                // the count, for example 2 for two databases.
                StatusIniFile.WriteStatus("LIST", "DatabaseLogFolderPath", string.Join(",", exchangeMailboxDatabases.Select(m => m.logfolderpath)));
                StatusIniFile.WriteStatus("LIST", "EdbFilePath", string.Join("|", exchangeMailboxDatabases.Select(m => m.edbfilepath)));
                StatusIniFile.WriteStatus("LIST", "DatabaseNumber", exchangeMailboxDatabases.Count.ToString());
            }
            else
            {
                if (errorCount == 1)
                {
                    errors.Add(pipeline.Error.Read() as ErrorRecord);
                }
                else
                {
                    errors = new Collection<ErrorRecord>(pipeline.Error.ReadToEnd().OfType<ErrorRecord>().ToList());
                }
                if (specifyServerName)
                {
                    GetMailboxDatabase(remoteRunspace, nomeserver, errors, false);
                }
                else
                {
                    throw errors.First().Exception;
                }
            }
        }

        /// <summary>
        /// Follows the same two-step pattern as GetMailboxDatabase, filtering by Identity first and
        /// retrying once unfiltered, with the retry's failure thrown.
        /// </summary>
        internal void GetExchangeServer(Runspace remoteRunspace, string servername, Collection<ErrorRecord> errors, bool specifyServerName = true)
        {
            Command command = new Command("Get-ExchangeServer");
            if (specifyServerName)
            {
                command.Parameters.Add("Identity", servername);
            }

            Pipeline pipeline = remoteRunspace.CreatePipeline();
            pipeline.Commands.Add(command);

            Collection<PSObject> json = pipeline.Invoke();

            int errorCount = pipeline.Error.Count;
            if (errorCount == 0)
            {
                List<ExchangeServer> exchangeMailboxDatabases = new List<ExchangeServer>();
                foreach (PSObject msg in json)
                {
                    exchangeMailboxDatabases.Add((ExchangeServer)msg);
                }
                // Only the first returned server is recorded, even when the unfiltered retry
                // returns several.
                StatusIniFile.WriteStatus("SERVER", "ExchangeServerName", exchangeMailboxDatabases.FirstOrDefault().name);
                StatusIniFile.WriteStatus("SERVER", "ExchangeSiteName", exchangeMailboxDatabases.FirstOrDefault().site);
                StatusIniFile.WriteStatus("SERVER", "ExchangeServerRole", exchangeMailboxDatabases.FirstOrDefault().serverrole);
                StatusIniFile.WriteStatus("SERVER", "ExchangeEdition", exchangeMailboxDatabases.FirstOrDefault().edition);
                StatusIniFile.WriteStatus("SERVER", "ExchangeVersion", exchangeMailboxDatabases.FirstOrDefault().admindisplayversion);
            }
            else
            {
                if (errorCount == 1)
                {
                    errors.Add(pipeline.Error.Read() as ErrorRecord);
                }
                else
                {
                    errors = new Collection<ErrorRecord>(pipeline.Error.ReadToEnd().OfType<ErrorRecord>().ToList());
                }
                if (specifyServerName)
                {
                    GetExchangeServer(remoteRunspace, servername, errors, false);
                }
                else
                {
                    throw errors.First().Exception;
                }
            }
        }

        /// <summary>
        /// Estrae una email SMTP appartenente al dominio specificato del MapiContact of Exchange Server
        /// </summary>
        /// <param name="mapiContact">Contiene i dati dell'indirizzo email</param>
        /// <param name="domain">Dominio dell'indirizzo email</param>
        /// <returns>Se è presente restituisce l'indirizzo email, altrimenti una stringa vuota</returns>
        internal static string RetrieveEmailAddress(Aspose.Email.Mapi.MapiContact mapiContact, string domain)
        {
            // Stays the empty string when no address contains the domain.
            string email = "";
            // The three slots hold Email1 to Email3, with an empty string for an absent entry or
            // address, so the loop never sees null.
            List<string> emails = new List<string>() { "", "", "" };
            if (mapiContact.ElectronicAddresses.Email1 != null)
            {
                emails[0] = mapiContact.ElectronicAddresses.Email1.EmailAddress != null ? mapiContact.ElectronicAddresses.Email1.EmailAddress : "";
            }
            if (mapiContact.ElectronicAddresses.Email2 != null)
            {
                emails[1] = mapiContact.ElectronicAddresses.Email2.EmailAddress != null ? mapiContact.ElectronicAddresses.Email2.EmailAddress : "";
            }
            if (mapiContact.ElectronicAddresses.Email3 != null)
            {
                emails[2] = mapiContact.ElectronicAddresses.Email3.EmailAddress != null ? mapiContact.ElectronicAddresses.Email3.EmailAddress : "";
            }
            var emailCursor = 0;

            foreach (var sourceEmail in emails)
            {
                if (sourceEmail.Contains(domain))
                {
                    // The SIP: prefix is removed so the result is a bare address.
                    if (sourceEmail.StartsWith("SIP:"))
                    {
                        email = sourceEmail.Replace("SIP:", "");
                    }
                    else
                    {
                        email = sourceEmail;
                    }
                }
                emailCursor++;

            }
            return email;
        }
    }

}
