/*
 * Collects the Microsoft credentials and Exchange connection settings from the parsed command line
 * into one object. The private constructor leaves CreateFromCommandline as the only way to build
 * it.
 */
namespace Dorletia.OnedriveModule.Managers
{
    public class MicrosoftAuthentication
    {
        //Exchange and Onedrive/SP
        public string user;
        public string password;

        //Exchange
        public bool isExchange365;
        public bool useModernAuth;
        public string appID;
        public string tenantID;
        public string region;
        public string domain;
        public string serverName;
        public string certificatePath;
        public string certificatePassword;

        /// <summary>
        /// Each string parameter that is null or empty is stored as an empty string, so these
        /// fields never hold null. Region is always set to "Default", and the two flags are copied
        /// as given.
        /// </summary>
        public static MicrosoftAuthentication CreateFromCommandline()
        {
            var a = new MicrosoftAuthentication(); 

            a.user = CommandLine.Parameters.User.IsNullOrEmpty() ? "" : CommandLine.Parameters.User;
            a.isExchange365 = CommandLine.Parameters.IsExchange365;
            a.useModernAuth = CommandLine.Parameters.UseModernAuth;

            a.appID = CommandLine.Parameters.AppId.IsNullOrEmpty() ? "" : CommandLine.Parameters.AppId;
            a.tenantID = CommandLine.Parameters.TenantID.IsNullOrEmpty() ? "" : CommandLine.Parameters.TenantID;
            a.region = "Default";
            a.domain = CommandLine.Parameters.Domain.IsNullOrEmpty() ? "" : CommandLine.Parameters.Domain;
            a.serverName = CommandLine.Parameters.ServerName.IsNullOrEmpty() ? "" : CommandLine.Parameters.ServerName;
            a.certificatePath = CommandLine.Parameters.CertPath.IsNullOrEmpty() ? "" : CommandLine.Parameters.CertPath;
            a.certificatePassword = CommandLine.Parameters.CertPassword.IsNullOrEmpty() ? "" : CommandLine.Parameters.CertPassword;

            return a;
        }

        private MicrosoftAuthentication()
        {
        }
    }
}
