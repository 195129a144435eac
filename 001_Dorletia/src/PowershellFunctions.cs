using Dorletia.OnedriveModule;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Security.Authentication;

namespace Dorletia
{
    public class PowershellFunctions
    {
        private static string clientName = "PowershellFunctions";

        private static ErrorRecord ToErrorRecord(object item)
        {
            PSObject wrapped = item as PSObject;
            return (wrapped != null ? wrapped.BaseObject : item) as ErrorRecord;
        }

        internal static Runspace ConnectToPS(string user, string pass, string nomeserver, string nomedominio, bool IsOutlook365, string regione)
        {
            string uri;
            List<string> errors = new List<string>();

            SecureString securePassword = new SecureString();
            foreach (char c in pass)
                securePassword.AppendChar(c);

            string userName = user.Contains("@") ? user : nomedominio + "\\" + user;
            PSCredential credential = new PSCredential(userName, securePassword);

            bool[] tryUseHttps = new bool[] { false, true };

            foreach (bool useHttps in tryUseHttps)
            {
                var authMechs = new AuthenticationMechanism[]
                { AuthenticationMechanism.Kerberos, AuthenticationMechanism.Basic,
                  AuthenticationMechanism.Negotiate,
                  AuthenticationMechanism.Default };

                foreach (AuthenticationMechanism authMech in authMechs)
                {
                    try
                    {
                        if (IsOutlook365)
                            uri = Utility.GetPowershellUrl(IsOutlook365, nomeserver, nomedominio, regione);
                        else
                            uri = (useHttps ? "https" : "http") + "://" + nomeserver + "." + nomedominio + "/powershell"; // "http://FQDN/PowerShell/"

                        string schemaURI = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";

                        WSManConnectionInfo connectionInfo = new WSManConnectionInfo(new Uri(uri), schemaURI, credential) // http://FQDN/powershell
                        {
                            AuthenticationMechanism = authMech,
                            MaximumConnectionRedirectionCount = 5,
                        };

                        connectionInfo.SkipCACheck = true;
                        connectionInfo.SkipCNCheck = true;
                        connectionInfo.SkipRevocationCheck = true;

                        Runspace remoteRunspace = RunspaceFactory.CreateRunspace(connectionInfo);
                        remoteRunspace.Open();

                        clientName.WriteLog(LogType.INFO, String.Format("OK generate Poweshell with useHttps = {0} & authMech = {1}", useHttps, authMech));

                        return remoteRunspace;
                    }
                    catch (Exception ex)
                    {
                        errors.Add(String.Format("I tried useHttps = {0} & authMech = {1} but this configuration have generated this exception : \n\t\t{2}", useHttps, authMech, ex.logMessage()));
                    }
                }
            }

            // General Error
            clientName.WriteLog(LogType.ERROR, string.Join("\n\n", errors));
            StatusIniFile.WriteStatus("CONNECTION", "Powershell", "False");

            return null;
        }

        internal static Runspace ConnectToPSDefault()
        {
            Runspace remoteRunspace = RunspaceFactory.CreateRunspace();
            remoteRunspace.Open();

            return remoteRunspace;
        }

        internal static void ConnectToExchangeEXOV2(Runspace remoteRunspace, string certificatePath, string certificatePwd, string appId, string domain)
        {
            Command exchangeofflinecommand = new Command("Connect-ExchangeOnline");
            SecureString securePassword = new SecureString();

            foreach (char c in certificatePwd)
                securePassword.AppendChar(c);

            exchangeofflinecommand.Parameters.Add("CertificateFilePath", certificatePath);
            exchangeofflinecommand.Parameters.Add("CertificatePassword", securePassword);
            exchangeofflinecommand.Parameters.Add("AppID", appId);
            exchangeofflinecommand.Parameters.Add("Organization", domain);

            Pipeline Commandpipeline = remoteRunspace.CreatePipeline();
            Commandpipeline.Commands.Add(exchangeofflinecommand);
            Collection<PSObject> inp = Commandpipeline.Invoke();
        }

        internal static void ImportExchangeOnlineManagement(Runspace runspace)
        {
            Command importmodule = new Command("Import-Module");
            importmodule.Parameters.Add("Name", "ExchangeOnlineManagement");

            Pipeline importPipeline = runspace.CreatePipeline();
            importPipeline.Commands.Add(importmodule);
            Collection<PSObject> inp = importPipeline.Invoke();
        }

        internal static void EnableOrganizationCustomization(Runspace remoteRunspace)
        {
            Command ps_command = new Command("Enable-OrganizationCustomization");
            ps_command.Parameters.Add("Confirm", false);

            Pipeline pipeline = remoteRunspace.CreatePipeline();
            pipeline.Commands.Add(ps_command);
            Collection<PSObject> inp = pipeline.Invoke();
        }

        internal static bool GetOrganizationConfig(Runspace remoteRunspace)
        {
            Command command = new Command("Get-OrganizationConfig");

            Pipeline pipeline = remoteRunspace.CreatePipeline();
            pipeline.Commands.Add(command);

            bool value = false;
            Collection<PSObject> inp = pipeline.Invoke();
            PSObject rrr = inp.FirstOrDefault();
            value = (bool)rrr.Properties["isdehydrated"].Value;
            if (value)
                return true;
            return false;
        }

        internal static bool GetManagementRoleAssignment(Runspace remoteRunspace, string username, string role, string assignment_name)
        {
            Command command = new Command("Get-ManagementRoleAssignment");
            command.Parameters.Add("Role", role);

            Pipeline pipeline = remoteRunspace.CreatePipeline();
            pipeline.Commands.Add(command);

            Collection<PSObject> inputs = pipeline.Invoke();

            foreach (PSObject input in inputs)
            {
                var u = (string)input.Properties["EffectiveUserName"].Value;
                var a = (string)input.Properties["Identity"].Value;
                if (u.ToUpper() == username.ToUpper())
                {
                    StatusIniFile.WriteStatus("PERMISSIONS", role.Replace(" ", ""), "True");
                    clientName.WriteLog(LogType.INFO, "Role " + role.Replace(" ", "") + " already set as for user " + username);
                    return true;
                }
                if (a.ToUpper() == assignment_name.ToUpper())
                {
                    StatusIniFile.WriteStatus("PERMISSIONS", role.Replace(" ", ""), "True");
                    clientName.WriteLog(LogType.INFO, "Role " + role.Replace(" ", "") + " already set as " + assignment_name);
                    return true;
                }
            }

            return false;
        }

        internal static bool SetManagementRoleAssignment(Runspace remoteRunspace, string username, string role, string assignment_name)
        {
            Command command = new Command("New-ManagementRoleAssignment");
            command.Parameters.Add("Role", role);
            command.Parameters.Add("User", username);
            command.Parameters.Add("Name", assignment_name.ToUpper());

            Pipeline pipeline = remoteRunspace.CreatePipeline();
            pipeline.Commands.Add(command);

            Collection<PSObject> inputs = pipeline.Invoke();

            int errorCount = (int)pipeline.Error.Count;
            if (errorCount == 0)
            {
                StatusIniFile.WriteStatus("PERMISSIONS", role.Replace(" ", ""), "True");
                clientName.WriteLog(LogType.INFO, "Role " + role.Replace(" ", "") + " set as " + assignment_name.ToUpper());
                return true;
            }
            else
            {

                Collection<ErrorRecord> errorRecords = new Collection<ErrorRecord>();
                if (errorCount == 1)
                {
                    StatusIniFile.WriteStatus("PERMISSIONS", role.Replace(" ", ""), "False");
                    errorRecords.Add(ToErrorRecord(pipeline.Error.Read()));
                    throw errorRecords.First().Exception;
                }

                StatusIniFile.WriteStatus("PERMISSIONS", role.Replace(" ", ""), "False");
                errorRecords = new Collection<ErrorRecord>(pipeline.Error.ReadToEnd().Select(ToErrorRecord).Where(e => e != null).ToList());
                throw errorRecords.First().Exception;
            }
        }

        internal static bool GetRoleGroupMember(Runspace remoteRunspace, string username, string rolegroup)
        {
            Command command = new Command("Get-RoleGroupMember");
            command.Parameters.Add("identity", rolegroup);

            Pipeline pipeline = remoteRunspace.CreatePipeline();
            pipeline.Commands.Add(command);

            Collection<PSObject> inputs = pipeline.Invoke();

            foreach (PSObject input in inputs)
            {
                var ee = (string)input.Properties["PrimarySMTPaddress"].Value;
                var nn = (string)input.Properties["name"].Value;
                var dd = (string)input.Properties["displayname"].Value;
                var aa = (string)input.Properties["alias"].Value;
                if (ee.ToUpper() == username.ToUpper())
                {
                    StatusIniFile.WriteStatus("PERMISSIONS", rolegroup.Replace(" ", ""), "True");
                    clientName.WriteLog(LogType.INFO, "User " + username + " is already member of " + rolegroup);
                    return true;
                }
                if (nn.ToUpper() == username.ToUpper() || dd.ToUpper() == username.ToUpper() || aa.ToUpper() == username.ToUpper())
                {
                    StatusIniFile.WriteStatus("PERMISSIONS", rolegroup.Replace(" ", ""), "True");
                    clientName.WriteLog(LogType.INFO, "User " + username + " is already member of " + rolegroup);
                    return true;
                }
            }

            StatusIniFile.WriteStatus("PERMISSIONS", rolegroup.Replace(" ", ""), "False");
            return false;
        }

        internal static bool AddRoleGroupMember(Runspace remoteRunspace, string username, string rolegroup)
        {
            Command command = new Command("Add-RoleGroupMember");
            command.Parameters.Add("identity", rolegroup);
            command.Parameters.Add("member", username);
            command.Parameters.Add("confirm", false);

            Pipeline pipeline = remoteRunspace.CreatePipeline();
            pipeline.Commands.Add(command);

            Collection<PSObject> inputs = pipeline.Invoke();
            int errorCount = (int)pipeline.Error.Count;
            if (errorCount == 0)
            {
                StatusIniFile.WriteStatus("PERMISSIONS", rolegroup.Replace(" ", ""), "True");
                clientName.WriteLog(LogType.INFO, "User " + username + " is now member of " + rolegroup);
                return true;
            }
            else
            {
                Collection<ErrorRecord> errorRecords = new Collection<ErrorRecord>();
                if (errorCount == 1)
                {
                    StatusIniFile.WriteStatus("PERMISSIONS", rolegroup.Replace(" ", ""), "False");
                    errorRecords.Add(ToErrorRecord(pipeline.Error.Read()));

                    if (errorRecords.Count > 0)
                    {
                        if (errorRecords[0].CategoryInfo != null)
                        {
                            if (errorRecords[0].CategoryInfo.Reason == "MemberAlreadyExistsException")
                                return true;
                        }
                    }

                    throw errorRecords.First().Exception;
                }

                StatusIniFile.WriteStatus("PERMISSIONS", rolegroup.Replace(" ", ""), "False");
                errorRecords = new Collection<ErrorRecord>(pipeline.Error.ReadToEnd().Select(ToErrorRecord).Where(e => e != null).ToList());

                if (errorRecords.Count > 0)
                {
                    foreach (ErrorRecord error in errorRecords)
                    {
                        if (error.CategoryInfo != null)
                        {
                            if (error.CategoryInfo.Reason == "MemberAlreadyExistsException")
                                return true;
                        }
                    }
                }

                throw errorRecords.First().Exception;
            }
        }
    }
}
