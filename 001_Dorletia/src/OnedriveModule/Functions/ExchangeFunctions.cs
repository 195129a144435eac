using Dorletia.OnedriveModule.Managers.JobManagers;
using Dorletia.OnedriveModule.Registers;
using Microsoft.Graph.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// The Exchange jobs (LIST, BACKUP, RESTOREEXCHANGE): one job manager a mailbox, EWS or Graph, 365 or on-premises.
    /// </summary>
    internal class ExchangeFunctions : Functions
    {
        public ResultValue List()
        {
            (graphToken, graph) = _GetGraph(true);
            if (graph == null || graphToken == null) return ResultValue.Error;

            List<User> users = _GetUsers(PlatformType.Exchange365, null);
            if (users == null) return ResultValue.Error;
            (List<Group> groups, _) = graph.GetGroups(PlatformType.Exchange365);

            StatusIniFile.LIST_Mailboxes = users.Where(u => u.Mail != null).Select(u => u.Mail).ToList();
            StatusIniFile.LIST_GraphMailboxes = new List<string>(StatusIniFile.LIST_Mailboxes);
            StatusIniFile.LIST_GroupMailboxes = groups.Where(g => g.Mail != null).Select(g => g.Mail).ToList();
            StatusIniFile.WriteFile();
            return ResultValue.OK;
        }

        public ResultValue Backup()
        {
            isBackup = true;

            List<ResultValue> results = new List<ResultValue> { _InitBackup() };
            if (results[0] != ResultValue.OK)
                return EndBackupOrRestore(results);
            results.Clear();

            List<Exchange365Pair> pairs = _GetPairs();
            StatusIniFile.LIST_Mailboxes = pairs.Select(p => p.email).ToList();
            StatusIniFile.WriteFile();

            results.AddRange(_RunPerThread(pairs, (pair, nThread) => _CreateBackupManager(pair).StartJob(nThread)));
            return EndBackupOrRestore(results);
        }

        public ResultValue RestoreExchange_new()
        {
            List<ResultValue> results = new List<ResultValue>();
            if (!varglobal.loginManager.CheckNetworkAndImpersonateCredentials(CommandLine.Parameters.OrgPath))
            {
                results.Add(ResultValue.Error);
                return EndBackupOrRestore(results);
            }

            if (CommandLine.Parameters.IsExchange365)
            {
                (graphToken, graph) = _GetGraph(true);
                if (graph == null || graphToken == null) return ResultValue.Error;
            }

            settings = new JobIbiFileReader().Get_Restore_Settings_CommandLine_new();
            varglobal.exchange365DBManager = Exchange365DBManager.GetInstance(PathManager.Combine(CommandLine.Parameters.OrgPath, settings.BACKUP_idBackup + ".db"));
            if (varglobal.exchange365DBManager == null)
            {
                results.Add(ResultValue.Error);
                return EndBackupOrRestore(results);
            }

            results.AddRange(_RunPerThread(_GetPairs(), (pair, nThread) => _CreateRestoreManager(pair).StartJob(nThread)));
            return EndBackupOrRestore(results);
        }

        /// <summary>The mailboxes of /accounts:, with the user to impersonate for each (365) or themselves (on-premises).</summary>
        private List<Exchange365Pair> _GetPairs()
        {
            return _GetAccountsFromCommandlineForExchange(CommandLine.Parameters.Accounts)
                .Select(email => CommandLine.Parameters.IsExchange365
                    ? varglobal.m365HelperDB.GetPair(email, graph)
                    : new Exchange365Pair(null, email, email, ExchangeAccountType.User))
                .Where(pair => pair != null && pair.accountType != ExchangeAccountType.Unknown)
                .ToList();
        }

        /// <summary>Runs the mailboxes on CommandLine.Parameters.NumThreads threads, each one after the other on its thread.</summary>
        private List<ResultValue> _RunPerThread(List<Exchange365Pair> pairs, System.Func<Exchange365Pair, int, ResultValue> job)
        {
            if (!pairs.Any()) return new List<ResultValue>();
            var parts = Utility.Partition(pairs, System.Math.Min(CommandLine.Parameters.NumThreads, pairs.Count));
            var tasks = parts.Select((part, nThread) => Task.Run(() => part.Select(pair => job(pair, nThread)).ToList())).ToArray();
            return tasks.SelectMany(t => t.Result).ToList();
        }

        private string _OnPremisesUrl()
        {
            return !CommandLine.Parameters.ServiceUrl.IsNullOrEmpty() ? CommandLine.Parameters.ServiceUrl
                : Utility.GetServiceUrl(false, CommandLine.Parameters.ServerName, CommandLine.Parameters.Domain);
        }

        private Exchange365BackupManager _CreateBackupManager(Exchange365Pair pair)
        {
            if (!CommandLine.Parameters.IsExchange365)
                return new ExchangeOnPremisesBackupManager_EWS(pair, settings, CommandLine.Parameters.User, CommandLine.Parameters.Password, CommandLine.Parameters.Domain, _OnPremisesUrl());
            if (varglobal.USE_EWS)
                return new Exchange365BackupManager_EWS(pair, settings);
            return new Exchange365BackupManager_Graph(pair, settings);
        }

        private Exchange365RestoreManager _CreateRestoreManager(Exchange365Pair pair)
        {
            string destinationFolder = CommandLine.Parameters.DestinationPath;
            if (!CommandLine.Parameters.IsExchange365)
                return new ExchangeOnPremisesRestoreManager_EWS(pair.email, pair.email, pair.accountType, destinationFolder, settings, CommandLine.Parameters.User, CommandLine.Parameters.Password, CommandLine.Parameters.Domain, _OnPremisesUrl());
            if (varglobal.USE_EWS)
                return new Exchange365RestoreManager_EWS(pair.email, pair.email, pair.emailToImpersonate, pair.accountType, destinationFolder, settings);
            return new Exchange365RestoreManager_Graph(pair.userID, pair.email, pair.email, pair.accountType, destinationFolder, settings);
        }
    }
}
