/*
 * Stores Microsoft 365 lookup data in an SQLite database built on DBManager: users with their
 * Exchange account type and impersonation address, sites, teams, channels, calendar item dates,
 * Exchange item types and excluded items. Instances come only from GetInstance, whose construction
 * first creates the seven tables and then imports the legacy ini file if every table is still
 * empty. Add methods build INSERT OR REPLACE statements whose text values all pass through _Q.
 * Reads hand ExecuteQuery a fallback value and a mapper that turns the reader into the result. The
 * migration collects value tuples and sends them in batches through _InsertMultipleRecords.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Data.SQLite;
using Microsoft.Graph.Models;
using Dorletia.OnedriveModule.Model;

namespace Dorletia.OnedriveModule.Registers
{
    public class M365HelperDB : DBManager
    {
        /// <summary>
        /// Table names used by CreateTables, the Add and Get methods and _IsAlreadyPopulated;
        /// renaming one here renames it in every statement but not in an existing database file.
        /// </summary>
        const string USERS_TABLE                    = "users";
        const string SITES_TABLE                    = "sites";
        const string TEAMS_TABLE                    = "teams";
        const string CHANNELS_TABLE                 = "channels";
        const string CALENDAR_ITEMS_TABLE           = "calendarItems";
        const string EXCHANGE_ITEMS_REAL_TYPES_TABLE= "exchangeItemsRealTypes";
        const string EXCLUDED_ITEMS_TABLE           = "excludedItems";

        /// <summary>
        /// Every table is keyed on its id column, so an INSERT OR REPLACE with an existing id
        /// overwrites the whole row instead of adding a second one.
        /// </summary>
        const string sites_primaryKey               = "id";
        const string teams_primaryKey               = "id";
        const string channels_primaryKey            = "id";
        const string calendarItems_primaryKey       = "id";
        const string exchangeItemsRealTypes_primaryKey = "id";
        const string excludedItems_primaryKey       = "id";

        // Canonical date format for dates stored in the DB
        const string DB_DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";

        // Section names of the legacy M365HELPER.ini file (only used by MigrateFromIniFile)
        const string INI_USER_ID_EMAIL          = "USER_ID_EMAIL";
        const string INI_USER_EMAIL_ID          = "USER_EMAIL_ID";
        const string INI_USER_ID_NAME           = "USER_ID_NAME";
        const string INI_USER_EMAIL_NAME        = "USER_EMAIL_NAME";
        const string INI_ACCOUNTTYPE            = "EXCHANGE365_EMAIL_ACCOUNTTYPE";
        const string INI_IMPERSONATION          = "EXCHANGE365_EMAIL_IMPERSONATION";
        const string INI_SITEINFOS              = "SHAREPOINT_SITEINFOS";
        const string INI_TEAMS_SITEINFOS        = "TEAMS_SITEINFOS";
        const string INI_CALENDAR_ITEM_INFO     = "CALENDAR_ITEM_INFO";
        const string INI_EXCHANGEITEM_REALTYPE  = "EXCHANGEITEM_REALTYPE";
        const string INI_EXCLUDEDITEMS          = "EXCHANGE365_EXCLUDEDITEMS";

        /// <summary>
        /// Example: 600 migrated users become three statements of 250, 250 and 100 rows.
        /// </summary>
        const int INSERT_BATCH_SIZE             = 250;   // rows per multi-VALUES INSERT statement

        /// <summary>
        /// Column name to SQLite type, passed to _CreateTable together with the primary key; every
        /// INSERT column list in this class has to name columns from here.
        /// </summary>
        readonly Dictionary<string, string> users_columns = new Dictionary<string, string>
        {
            { "id", "TEXT" },
            { "email", "TEXT" },
            { "name", "TEXT" },
            { "exchangeAccountType", "INTEGER" },
            { "emailForImpersonation", "TEXT" },
        };
        readonly string users_primaryKey = "id";

        readonly Dictionary<string, string> sites_columns = new Dictionary<string, string>
        {
            { "id", "TEXT" },
            { "name", "TEXT" },
            { "webUrl", "TEXT" },
        };

        readonly Dictionary<string, string> teams_columns = new Dictionary<string, string>
        {
            { "id", "TEXT" },
            { "name", "TEXT" },
        };

        readonly Dictionary<string, string> channels_columns = new Dictionary<string, string>
        {
            { "id", "TEXT" },
            { "name", "TEXT" },
            { "teamId", "TEXT" },
            { "siteId", "TEXT" },
            { "sectionFilePath", "TEXT" },
        };

        readonly Dictionary<string, string> calendarItems_columns = new Dictionary<string, string>
        {
            { "id", "TEXT" },
            { "dateTime", "DATETIME" },
        };

        /// <summary>
        /// Columns of the Exchange item type table; type holds a FileFolderEntityType cast to int.
        /// </summary>
        readonly Dictionary<string, string> exchangeItemsRealTypes = new Dictionary<string, string>
        {
            { "id", "TEXT" },
            { "type", "INTEGER" },
        };

        /// <summary>
        /// Columns of the excluded items table; id is matched against a uri in
        /// isExchangeItemToExclude.
        /// </summary>
        readonly Dictionary<string, string> excludedItems_columns = new Dictionary<string, string>
        {
            { "id", "TEXT" },
            { "reason", "TEXT" },
        };

        /// <summary>
        /// Private, so GetInstance is the only way to build one. Tables are created before the
        /// migration runs because the migration counts and inserts rows in them.
        /// </summary>
        M365HelperDB(string connectionString) : base(connectionString, "M365HelperDB")
        {
            CreateTables();
            MigrateFromIniFile();
        }

        /// <summary>
        /// Returns null when TryConnection yields no connection string; otherwise the construction,
        /// and with it any ini migration, runs inside Utils.CreateWaitingTimer and its result is
        /// returned.
        /// </summary>
        public static M365HelperDB GetInstance(string dbPath)
        {
            string connectionString = TryConnection(dbPath);
            if (connectionString.IsNullOrEmpty())
            {
                return null;
            }

            return Utils.CreateWaitingTimer(
                () => new M365HelperDB(connectionString),
                Utils.GetOrigin(),
                "Creating/Retrieving database",
                "M365HelperDB",
                true
            );
        }

        /// <summary>
        /// Creates each table from its column dictionary and primary key through the base class
        /// _CreateTable.
        /// </summary>
        public override void CreateTables()
        {
            _CreateTable(USERS_TABLE, users_columns, users_primaryKey);
            _CreateTable(SITES_TABLE, sites_columns, sites_primaryKey);
            _CreateTable(TEAMS_TABLE, teams_columns, teams_primaryKey);
            _CreateTable(CHANNELS_TABLE, channels_columns, channels_primaryKey);
            _CreateTable(CALENDAR_ITEMS_TABLE, calendarItems_columns, calendarItems_primaryKey);
            _CreateTable(EXCHANGE_ITEMS_REAL_TYPES_TABLE, exchangeItemsRealTypes, exchangeItemsRealTypes_primaryKey);
            _CreateTable(EXCLUDED_ITEMS_TABLE, excludedItems_columns, excludedItems_primaryKey);
        }

        public override void EmptyTable(int i)
        {
        }

        // ===================================================================================
        // Write statements (INSERT OR REPLACE, keyed by each table's primary key)
        // ===================================================================================

        public void AddUser(string id, string email, string name, ExchangeAccountType exchangeAccountType, string emailForImpersonation)
        {
            // The account type enum is written as its integer value, unquoted, while every text
            // value is quoted and escaped by _Q, so a null argument is stored as an empty string
            // rather than NULL.
            string query = $"INSERT OR REPLACE INTO {USERS_TABLE}(id, email, name, exchangeAccountType, emailForImpersonation) " +
                           $"VALUES({_Q(id)}, {_Q(email)}, {_Q(name)}, {(int)exchangeAccountType}, {_Q(emailForImpersonation)});";
            // Add methods hand the statement to ProcessQueries_async; GetPair calls Wait() before
            // reading back, so readers that need a just-written row should do the same.
            ProcessQueries_async(query);
        }

        public void AddSite(string id, string name, string webUrl)
        {
            string query = $"INSERT OR REPLACE INTO {SITES_TABLE}(id, name, webUrl) VALUES({_Q(id)}, {_Q(name)}, {_Q(webUrl)});";
            ProcessQueries_async(query);
        }

        public void AddTeam(string id, string name)
        {
            string query = $"INSERT OR REPLACE INTO {TEAMS_TABLE}(id, name) VALUES({_Q(id)}, {_Q(name)});";
            ProcessQueries_async(query);
        }

        public void AddChannel(string id, string name, string teamId, string siteId, string sectionFilePath)
        {
            string query = $"INSERT OR REPLACE INTO {CHANNELS_TABLE}(id, name, teamId, siteId, sectionFilePath) " +
                           $"VALUES({_Q(id)}, {_Q(name)}, {_Q(teamId)}, {_Q(siteId)}, {_Q(sectionFilePath)});";
            ProcessQueries_async(query);
        }

        public void AddCalendarItemInfo(string id, DateTime dateTime)
        {
            // The date is written as text in DB_DATE_FORMAT with the invariant culture, so the
            // stored value does not depend on the machine's regional settings.
            string query = $"INSERT OR REPLACE INTO {CALENDAR_ITEMS_TABLE}(id, dateTime) " +
                           $"VALUES({_Q(id)}, {_Q(dateTime.ToString(DB_DATE_FORMAT, CultureInfo.InvariantCulture))});";
            ProcessQueries_async(query);
        }

        public void AddRealExchangeItemType(string id, FileFolderEntityType type)
        {
            string query = $"INSERT OR REPLACE INTO {EXCHANGE_ITEMS_REAL_TYPES_TABLE}(id, type) " +
                           $"VALUES({_Q(id)}, {(int)type});";
            ProcessQueries_async(query);
        }

        public void AddExcludedItem(string id, string reason)
        {
            string query = $"INSERT OR REPLACE INTO {EXCLUDED_ITEMS_TABLE}(id, reason) VALUES({_Q(id)}, {_Q(reason)});";
            ProcessQueries_async(query);
        }

        /// <summary>
        /// Deletes only the sites row; channels rows that point at this site id keep it, and
        /// GetSiteChannel then returns a site with empty fields for them.
        /// </summary>
        public void RemoveSiteWithID(string siteID)
        {
            ProcessQueries_async($"DELETE FROM {SITES_TABLE} WHERE id={_Q(siteID)};");
        }

        // ===================================================================================
        // Read statements: each read returns a neutral default when the row is absent.
        // ===================================================================================

        public ExchangeAccountType GetExchangeAccountType(string email)
        {
            // A missing row gives -1 through _MapScalarLong, and any negative value becomes
            // ExchangeAccountType.Unknown. A NULL column also gives -1.
            long exchangeAccountType = ExecuteQuery($"SELECT exchangeAccountType FROM {USERS_TABLE} WHERE email={_Q(email)};",
                                                    -1L, _MapScalarLong);
            return exchangeAccountType < 0 ? ExchangeAccountType.Unknown : (ExchangeAccountType)exchangeAccountType;
        }

        public string GetEmailForImpersonation(string email)
        {
            // An unknown email, or a NULL column, gives an empty string rather than null.
            return ExecuteQuery($"SELECT emailForImpersonation FROM {USERS_TABLE} WHERE email={_Q(email)};",
                                "", _MapScalarString);
        }

        public string GetUserIDFromEmail(string email)
        {
            return ExecuteQuery($"SELECT id FROM {USERS_TABLE} WHERE email={_Q(email)};", "", _MapScalarString);
        }

        public User GetUser(string id_or_email)
        {
            // A value containing '@' is looked up in the email column, anything else in the id
            // column.
            string selector = id_or_email.Contains("@")
                              ? $"email={_Q(id_or_email)}"
                              : $"id={_Q(id_or_email)}";
            List<User> userList = ExecuteQuery($"SELECT id, email, name FROM {USERS_TABLE} WHERE {selector};",
                                           new List<User>(), _MapUsers);

            User user = userList.FirstOrDefault();
            // Rows with an empty id or email count as absent; users imported from the ini with a
            // name but no email are therefore never returned when looked up by id.
            if (user == null || user.Id.IsNullOrEmpty() || user.Mail.IsNullOrEmpty())
            {
                return null;
            }

            return user;
        }

        public Exchange365Pair GetPair(string email, GraphManager graph)
        {
            // The lookup compares email with SQL '=', which in SQLite is case-sensitive for TEXT
            // by default, unlike the case-insensitive dictionaries used in the migration.
            List<Exchange365Pair> dbPairs = ExecuteQuery(
                $"SELECT id, email, emailForImpersonation, exchangeAccountType FROM {USERS_TABLE} WHERE email={_Q(email)};",
                new List<Exchange365Pair>(), _MapPairs);

            Exchange365Pair pair = dbPairs.FirstOrDefault();

            // A stored row is reused only when its account type is known; a missing row or an
            // Unknown type falls through to Graph.
            if (pair != null && pair.accountType != ExchangeAccountType.Unknown)
            {
                return pair;
            }

            // Without a GraphManager there is nothing more to try, so the result is null instead
            // of a pair with an unknown type.
            if (graph == null)
            {
                return null;
            }

            User user = graph.GetUserByIDorEmail(email, PlatformType.Exchange365);
            if (user == null)
            {
                return null;
            }
            Wait(); // the user has just been recorded asynchronously: read it back after the write

            // The id comes from Graph while the impersonation address and account type are read
            // again from the table; if the row is still missing they come back as an empty string
            // and Unknown.
            return new Exchange365Pair(user.Id, email, GetEmailForImpersonation(email), GetExchangeAccountType(email));
        }

        public List<Exchange365Pair> GetAllPairs()
        {
            // Rows whose type was stored as -1 are left out. Under SQL comparison rules a NULL
            // type also fails the != test and is left out.
            return ExecuteQuery(
                $"SELECT id, email, emailForImpersonation, exchangeAccountType FROM {USERS_TABLE} WHERE exchangeAccountType != {-1};",
                new List<Exchange365Pair>(), _MapPairs);
        }

        public Site GetSite(string siteID)
        {
            // Returns null when no row matches; site names are cleaned by _MapSites, so the
            // returned Name can differ from what is stored.
            List<Site> sites = ExecuteQuery($"SELECT id, name, webUrl FROM {SITES_TABLE} WHERE id={_Q(siteID)};",
                                            new List<Site>(), _MapSites);
            return sites.FirstOrDefault();
        }

        public Site GetSiteByName(string displayName)
        {
            // The comparison is against the raw stored name, not the cleaned name that _MapSites
            // puts in the returned Site.
            List<Site> sites = ExecuteQuery($"SELECT id, name, webUrl FROM {SITES_TABLE} WHERE name={_Q(displayName)};",
                                            new List<Site>(), _MapSites);
            return sites.FirstOrDefault();
        }

        public SharePointTriplet GetSiteChannel(string teamID, string channelID, SharePointManager sp)
        {
            // LEFT JOIN keeps the channel row even if its site is absent, so the result then has a
            // Site whose id, name and url are empty; only a missing team and channel pair gives
            // null.
            string query = $"SELECT s.id, s.name, s.webUrl, c.sectionFilePath FROM {CHANNELS_TABLE} c " +
                           $"LEFT JOIN {SITES_TABLE} s ON s.id = c.siteId " +
                           $"WHERE c.teamId={_Q(teamID)} AND c.id={_Q(channelID)};";
            return ExecuteQuery(query, null, _MapSiteChannel(sp));
        }

        public DateTime GetCalendarItemInfo(string idExc)
        {
            // Matches the id as given or with every '=' removed, so a lookup of "AB=" also finds a
            // row stored as "AB"; the reverse is not covered.
            string query = $"SELECT dateTime FROM {CALENDAR_ITEMS_TABLE} " +
                           $"WHERE id={_Q(idExc)} OR id={_Q(idExc.Replace("=", ""))};";
            // Returns DateTime.MinValue when no row matches.
            return ExecuteQuery(query, DateTime.MinValue, _MapScalarDateTime);
        }

        public FileFolderEntityType GetRealExchangeItemType(string idExchange)
        {
            string query = $"SELECT type FROM {EXCHANGE_ITEMS_REAL_TYPES_TABLE} " +
                           $"WHERE id={_Q(idExchange)} OR id={_Q(idExchange.Replace("=", ""))};";
            // No row gives -1, which is cast straight to FileFolderEntityType without a range
            // check.
            long type = ExecuteQuery(query, -1L, _MapScalarLong);
            return (FileFolderEntityType)type;
        }

        public bool isExchangeItemToExclude(string uri)
        {
            // COUNT(*) always yields one row, so the 0L fallback is not reached on an empty match;
            // the id is matched with and without '=' characters as in GetCalendarItemInfo.
            long count = ExecuteQuery($"SELECT COUNT(*) FROM {EXCLUDED_ITEMS_TABLE} WHERE id={_Q(uri)} OR id={_Q(uri.Replace("=", ""))};",
                                      0L, _MapScalarLong);
            return count > 0;
        }

        // ===================================================================================
        // Private mappers
        // ===================================================================================

        static string _MapScalarString(SQLiteDataReader reader)
        {
            // Reads only the first row; no row or a NULL value gives an empty string.
            if (!reader.Read() || reader.IsDBNull(0))
            {
                return "";
            }
            return reader.GetString(0);
        }

        /// <summary>The scalar as a long, or -1 (the default that this class's lookups pass) when there is no row.</summary>
        new static long _MapScalarLong(SQLiteDataReader reader)
        {
            // Hides the base class member of the same name for the calls made inside this class.
            if (!reader.Read() || reader.IsDBNull(0))
            {
                return -1L;
            }
            return reader.GetInt64(0);
        }

        static List<User> _MapUsers(SQLiteDataReader reader)
        {
            List<User> users = new List<User>();
            // Each row becomes a User with only Id, Mail and DisplayName set, NULL columns
            // becoming empty strings.
            while (reader.Read())
            {
                users.Add(new User
                {
                    Id = reader.IsDBNull(0) ? "" : reader.GetString(0),
                    Mail = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    DisplayName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                });
            }
            return users;
        }

        static List<Exchange365Pair> _MapPairs(SQLiteDataReader reader)
        {
            List<Exchange365Pair> pairs = new List<Exchange365Pair>();
            while (reader.Read())
            {
                // A NULL account type becomes -1 before the cast to ExchangeAccountType.
                pairs.Add(new Exchange365Pair(
                    reader.IsDBNull(0) ? "" : reader.GetString(0),
                    reader.IsDBNull(1) ? "" : reader.GetString(1),
                    reader.IsDBNull(2) ? "" : reader.GetString(2),
                    (ExchangeAccountType)(reader.IsDBNull(3) ? -1 : reader.GetInt32(3))
                ));
            }
            return pairs;
        }

        static List<Site> _MapSites(SQLiteDataReader reader)
        {
            List<Site> sites = new List<Site>();
            while (reader.Read())
            {
                // The stored name goes through Utility.RemoveSpecialCharacters and the same
                // cleaned text fills both Name and DisplayName.
                string displayName = Utility.RemoveSpecialCharacters(reader.IsDBNull(1) ? "" : reader.GetString(1), "", true);
                sites.Add(new Site
                {
                    Id = reader.IsDBNull(0) ? "" : reader.GetString(0),
                    Name = displayName,
                    DisplayName = displayName,
                    WebUrl = reader.IsDBNull(2) ? "" : reader.GetString(2),
                });
            }
            return sites;
        }

        /// <summary>
        /// Returns a mapper that captures the SharePointManager, because the SharePointTriplet
        /// constructor needs it and ExecuteQuery mappers receive only the reader.
        /// </summary>
        static Func<SQLiteDataReader, SharePointTriplet> _MapSiteChannel(SharePointManager sp)
        {
            return reader =>
            {
                // Only the first row is used; any further rows for the same team and channel are
                // ignored.
                if (!reader.Read())
                {
                    return null;
                }

                string displayName = Utility.RemoveSpecialCharacters(reader.IsDBNull(1) ? "" : reader.GetString(1), "", true);
                Site site = new Site
                {
                    Id = reader.IsDBNull(0) ? "" : reader.GetString(0),
                    Name = displayName,
                    DisplayName = displayName,
                    WebUrl = reader.IsDBNull(2) ? "" : reader.GetString(2),
                };

                // The triplet is built with a null second argument and sectionFilePath set from
                // the fourth column, empty when NULL.
                return new SharePointTriplet(site, null, sp)
                {
                    sectionFilePath = reader.IsDBNull(3) ? "" : reader.GetString(3),
                };
            };
        }

        // ===================================================================================
        // Legacy M365HELPER.ini migration (the ini file is deleted once migrated).
        // ===================================================================================

        public void MigrateFromIniFile()
        {
            // Any exception is caught and logged, so a failed migration never stops construction;
            // the ini file is deleted only at the end of the try block and stays in place after a
            // failure.
            try
            {
                if (!File.Exists(varglobal.M365HelperPath))
                {
                    SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT,
                        $"No ini file to migrate ({varglobal.M365HelperPath}).");
                    return;
                }

                // Skips the import when any table already has a row, so data written since an
                // earlier migration is not overwritten. Rows left by a migration that failed
                // partway also make later runs skip it.
                if (_IsAlreadyPopulated())
                {
                    SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT,
                        "Database already populated: migration from the ini file skipped.");
                    return;
                }

                SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT,
                    $"Migrating {varglobal.M365HelperPath} into the database...");

                IniFile_wMap M365Helper = new IniFile_wMap(varglobal.M365HelperPath, 5, null);

                // The sections are independent, so the order only decides log order; each step
                // writes its rows before the next step reads the ini.
                _MigrateUsers(ref M365Helper);
                _MigrateSitesTeamsAndChannels(ref M365Helper);
                _MigrateCalendarItems(ref M365Helper);
                _MigrateExchangeItemsRealTypes(ref M365Helper);
                _MigrateExcludedItems(ref M365Helper);

                SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT,
                    "Migration from the ini file completed. The ini file was NOT modified.");
                // The ini object is flushed and disposed before File.Delete, so the file is
                // released before it is removed.
                M365Helper.Flush();
                M365Helper.Dispose();
                File.Delete(varglobal.M365HelperPath);
            }
            catch (Exception ex)
            {
                SingleTaskManager.WriteLog(clientName, LogType.ERROR, "Migration from the ini file failed: " + ex.logMessage());
            }
        }

        /// <summary>
        /// Checks the tables one by one and returns true at the first non-empty one; false only
        /// when all seven are empty.
        /// </summary>
        bool _IsAlreadyPopulated()
        {
            string[] tables = { USERS_TABLE, SITES_TABLE, TEAMS_TABLE, CHANNELS_TABLE, CALENDAR_ITEMS_TABLE, EXCHANGE_ITEMS_REAL_TYPES_TABLE, EXCLUDED_ITEMS_TABLE };
            foreach (string table in tables)
            {
                long count = ExecuteQuery($"SELECT COUNT(*) FROM {table};", 0L, _MapScalarLong);
                if (count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        void _MigrateUsers(ref IniFile_wMap M365Helper)
        {
            // Both maps ignore case, so emails or ids differing only in letter case are treated as
            // the same user.
            Dictionary<string, string> emailToId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> idToEmail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (string idKey in M365Helper.GetEntryNames(INI_USER_ID_EMAIL))
            {
                string email = M365Helper.IniReadValue(INI_USER_ID_EMAIL, idKey);
                if (!email.IsNullOrEmpty())
                {
                    idToEmail[idKey] = email;
                    emailToId[email] = idKey;
                }
            }
            // The reverse section only fills gaps: an email already mapped from USER_ID_EMAIL
            // keeps that id. Example: "u1=a@x" in the first section and "a@x=u9" in this one leave
            // a@x with id u1.
            foreach (string emailKey in M365Helper.GetEntryNames(INI_USER_EMAIL_ID))
            {
                string id = M365Helper.IniReadValue(INI_USER_EMAIL_ID, emailKey);
                if (!id.IsNullOrEmpty() && !emailToId.ContainsKey(emailKey))
                {
                    emailToId[emailKey] = id;
                    if (!idToEmail.ContainsKey(id))
                    {
                        idToEmail[id] = emailKey;
                    }
                }
            }

            Dictionary<string, string> emailToName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in M365Helper.GetEntryNames(INI_USER_EMAIL_NAME))
            {
                emailToName[key] = M365Helper.IniReadValue(INI_USER_EMAIL_NAME, key);
            }

            Dictionary<string, string> idToName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in M365Helper.GetEntryNames(INI_USER_ID_NAME))
            {
                idToName[key] = M365Helper.IniReadValue(INI_USER_ID_NAME, key);
            }

            // A user is any email named in one of the four email-keyed sections, even if only its
            // account type or impersonation address is known.
            HashSet<string> allEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string email in emailToId.Keys)
            {
                allEmails.Add(email);
            }
            foreach (string email in emailToName.Keys)
            {
                allEmails.Add(email);
            }
            foreach (string email in M365Helper.GetEntryNames(INI_ACCOUNTTYPE))
            {
                allEmails.Add(email);
            }
            foreach (string email in M365Helper.GetEntryNames(INI_IMPERSONATION))
            {
                allEmails.Add(email);
            }

            List<string> valueTuples = new List<string>();
            int pairsWithNoIdInIni = 0;

            foreach (string email in allEmails)
            {
                // An email with no id falls back to using the email itself as the id, and the
                // counter records how often that happened for the log.
                string id = emailToId.ContainsKey(email) ? emailToId[email] : null;
                if (id.IsNullOrEmpty())
                {
                    id = email;
                    pairsWithNoIdInIni++;
                }

                string name = emailToName.ContainsKey(email) ? emailToName[email] : null;
                // A name keyed by email wins; the name keyed by id is used only when the email
                // gives none.
                if (name.IsNullOrEmpty() && idToName.ContainsKey(id))
                {
                    name = idToName[id];
                }

                string accountTypeStr = M365Helper.IniReadValue(INI_ACCOUNTTYPE, email);
                int exchangeAccountType;
                // A missing or non-numeric account type is stored as -1, which GetAllPairs filters
                // out and GetExchangeAccountType reports as Unknown.
                if (!int.TryParse(accountTypeStr, out exchangeAccountType))
                {
                    exchangeAccountType = -1;
                }

                string emailForImpersonation = M365Helper.IniReadValue(INI_IMPERSONATION, email);

                valueTuples.Add($"({_Q(id)}, {_Q(email)}, {_Q(name)}, {exchangeAccountType}, {_Q(emailForImpersonation)})");
            }

            foreach (var kvp in idToName)
            {
                // Ids that have a name but appear in neither id/email section would otherwise be
                // lost, so they get a row with an empty email and type -1.
                if (!idToEmail.ContainsKey(kvp.Key))
                {
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                        $"Migration: user id '{kvp.Key}' has a name but no email in the ini file. Imported with an empty email.");
                    valueTuples.Add($"({_Q(kvp.Key)}, {_Q("")}, {_Q(kvp.Value)}, {-1}, {_Q("")})");
                }
            }

            _InsertMultipleRecords(USERS_TABLE, "id, email, name, exchangeAccountType, emailForImpersonation", valueTuples);
            SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT,
                $"Migration: {valueTuples.Count} users ({pairsWithNoIdInIni} without an id in the ini file: the email was used as id).");
        }

        void _MigrateSitesTeamsAndChannels(ref IniFile_wMap M365Helper)
        {
            Dictionary<string, string> sitesById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> teamsById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> channelTuples = new List<string>();

            foreach (string key in M365Helper.GetEntryNames(INI_TEAMS_SITEINFOS))
            {
                string value = M365Helper.IniReadValue(INI_TEAMS_SITEINFOS, key);

                // Each entry is expected as key "teamId|channelId" and value
                // "siteId|siteName|webUrl|sectionFilePath"; extra parts beyond these are ignored.
                string[] keyParts = key.Split('|');
                string[] valueParts = value.Split('|');

                if (keyParts.Length < 2 || valueParts.Length < 4)
                {
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                        $"Migration: malformed [{INI_TEAMS_SITEINFOS}] entry skipped. Key='{key}', value='{value}'.");
                    continue;
                }

                string teamId  = keyParts[0];
                string channelId  = keyParts[1];
                string siteId = valueParts[0];
                string siteName = valueParts[1];
                string siteWebUrl = valueParts[2];
                string sectionFilePath = valueParts[3];

                // Keyed by team id, so a team listed under several channels yields one teams row;
                // the ini has no team name, so it is empty.
                teamsById[teamId] = $"({_Q(teamId)}, {_Q("")})";
                channelTuples.Add($"({_Q(channelId)}, {_Q("")}, {_Q(teamId)}, {_Q(siteId)}, {_Q(sectionFilePath)})");

                // A channel with an empty site id still gets its row, but no sites row is made for
                // it.
                if (!siteId.IsNullOrEmpty())
                {
                    sitesById[siteId] = $"({_Q(siteId)}, {_Q(siteName)}, {_Q(siteWebUrl)})";
                }
            }

            // Processed after the teams section, so a site listed in both keeps the name and url
            // from here. The value is expected as "name|webUrl", keyed by site id.
            foreach (string key in M365Helper.GetEntryNames(INI_SITEINFOS))
            {
                string value = M365Helper.IniReadValue(INI_SITEINFOS, key);
                string[] valueParts = value.Split('|');
                if (valueParts.Length < 2)
                {
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                        $"Migration: malformed [{INI_SITEINFOS}] entry skipped. Key='{key}', value='{value}'.");
                    continue;
                }

                sitesById[key] = $"({_Q(key)}, {_Q(valueParts[0])}, {_Q(valueParts[1])})";
            }

            _InsertMultipleRecords(SITES_TABLE, "id, name, webUrl", sitesById.Values.ToList());
            _InsertMultipleRecords(TEAMS_TABLE, "id, name", teamsById.Values.ToList());
            _InsertMultipleRecords(CHANNELS_TABLE, "id, name, teamId, siteId, sectionFilePath", channelTuples);

            SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT,
                $"Migration: {sitesById.Count} sites, {teamsById.Count} teams, {channelTuples.Count} channels (team/channel names are not present in the ini file: left empty).");
        }

        void _MigrateCalendarItems(ref IniFile_wMap M365Helper)
        {
            List<string> valueTuples = new List<string>();
            int unparsableDates = 0;
            foreach (string key in M365Helper.GetEntryNames(INI_CALENDAR_ITEM_INFO))
            {
                string value = M365Helper.IniReadValue(INI_CALENDAR_ITEM_INFO, key);
                DateTime parsed;
                // Ini dates are 14-digit yyyyMMddHHmmss strings and are rewritten into
                // DB_DATE_FORMAT, the same text that AddCalendarItemInfo writes; values that do
                // not parse are counted and dropped.
                if (!DateTime.TryParseExact(value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                {
                    unparsableDates++;
                    continue;
                }
                valueTuples.Add($"({_Q(key)}, {_Q(parsed.ToString(DB_DATE_FORMAT, CultureInfo.InvariantCulture))})");
            }
            _InsertMultipleRecords(CALENDAR_ITEMS_TABLE, "id, dateTime", valueTuples);
            SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT,
                $"Migration: {valueTuples.Count} calendar items{(unparsableDates > 0 ? $" ({unparsableDates} skipped: unparsable date)" : "")}.");
        }

        void _MigrateExchangeItemsRealTypes(ref IniFile_wMap M365Helper)
        {
            List<string> valueTuples = new List<string>();
            int unparsableTypes = 0;
            foreach (string key in M365Helper.GetEntryNames(INI_EXCHANGEITEM_REALTYPE))
            {
                string value = M365Helper.IniReadValue(INI_EXCHANGEITEM_REALTYPE, key);
                int type;
                // The type must be a plain integer; anything else is counted and dropped rather
                // than stored as -1.
                if (!int.TryParse(value, out type))
                {
                    unparsableTypes++;
                    continue;
                }
                valueTuples.Add($"({_Q(key)}, {type})");
            }
            _InsertMultipleRecords(EXCHANGE_ITEMS_REAL_TYPES_TABLE, "id, type", valueTuples);
            SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT,
                $"Migration: {valueTuples.Count} exchange item real types{(unparsableTypes > 0 ? $" ({unparsableTypes} skipped: unparsable type)" : "")}.");
        }

        void _MigrateExcludedItems(ref IniFile_wMap M365Helper)
        {
            List<string> valueTuples = new List<string>();
            foreach (string key in M365Helper.GetEntryNames(INI_EXCLUDEDITEMS))
            {
                string value = M365Helper.IniReadValue(INI_EXCLUDEDITEMS, key);
                // Splits into at most three parts, so the reason is everything after the second
                // '|'. Example: "a|b|c|d" gives the reason "c|d", and a value without two '|' is
                // kept whole.
                string[] valueParts = value.Split(new[] { '|' }, 3);
                string reason = valueParts.Length >= 3 ? valueParts[2] : value;
                valueTuples.Add($"({_Q(key)}, {_Q(reason)})");
            }
            _InsertMultipleRecords(EXCLUDED_ITEMS_TABLE, "id, reason", valueTuples);
            SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT,
                $"Migration: {valueTuples.Count} excluded items (the type in the ini value has no column in this table and was not migrated).");
        }

        void _InsertMultipleRecords(string tableName, string columnNames, List<string> valueTuples)
        {
            // An empty list runs no iteration, so no INSERT with an empty VALUES list is ever
            // sent.
            for (int start = 0; start < valueTuples.Count; start += INSERT_BATCH_SIZE)
            {
                string batch = string.Join(",", valueTuples.Skip(start).Take(INSERT_BATCH_SIZE));
                ProcessQuery_NoResult($"INSERT OR REPLACE INTO {tableName}({columnNames}) VALUES {batch};");
                // A status entry with the current UTC time in yyyyMMddHHmmss is written after
                // every batch, not once per table.
                StatusIniFile.WriteStatus(new string[] { "STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss") });
            }
        }

        // Escapes a raw string value for embedding inside an SQL string literal (empty string for null)
        static string _Q(string value)
        {
            // Every quoted value in this class goes through here, with the text passed to
            // DBManager.Normalize before being wrapped in single quotes.
            return "'" + DBManager.Normalize(value ?? "", true) + "'";
        }
    }
}
