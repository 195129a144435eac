/*
 * Holds the Microsoft Graph client for a bearer token and turns directory users into a filtered
 * list of accounts for a chosen platform. GetInstance makes sure the shared helper database exists
 * and obtains a certificate-based token when none is given, then builds the client. User lookups
 * go through UserAction, which runs one of three named actions (single lookup, full listing, group
 * members) inside a two-pass retry loop. Listed and looked-up users are screened by _CheckUser for
 * a mail address, an enabled account, a non-guest type and, for Exchange365, a mailbox type and
 * Exchange plan. Accepted users are recorded in the helper database, and rejected ones are written
 * with a reason to the status file.
 */
using Dorletia.OnedriveModule;
using Dorletia.OnedriveModule.Registers;
using Microsoft.Graph;
using Microsoft.Graph.Admin.Sharepoint.Settings;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.Activities.Recent;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using static Dorletia.OnedriveModule.APlatformManager;
using Microsoft.Identity.Client;
using Microsoft.Graph.Drives.Item.Items.Item.CreateLink;

namespace Dorletia
{
    public partial class GraphManager : APlatformManager
    {
        /// <summary>
        /// Shared by every Graph call in the class. It is passed by reference to _CatchError, so it
        /// can be replaced between retry attempts.
        /// </summary>
        public GraphServiceClient graph;
        public string token;

        private Dictionary<string, List<SitePage>> siteID_pages = new Dictionary<string, List<SitePage>>();

        public IAccount account;
        /// <summary>
        /// These property names are sent as $select lists so responses carry only these fields. The
        /// user queries below use userProps.
        /// </summary>
        string[] userProps = new[] { "id", "displayname", "mail", "assignedPlans", "accountEnabled", "onPremisesSyncEnabled", "userType" };
        string[] groupProps = new[] { "id", "displayname", "mail", "members" };
        string[] teamProps = new[] { "id", "displayname", "channels", "members", "odatatype" };
        string[] channelProps = new[] { "id", "displayname", "membershiptype", "members" };
        string[] messageProps = new[] { "id", "chatid", "from", "messagetype", "body", "importance", "createddatetime", "lastmodifieddatetime", "attachments", "replies", "locale", "subject", "summary" };
        string[] chatProps = new[] { "id", "topic", "chattype", "createddatetime", "lastupdateddatetime", "viewpoint" };

        private Dictionary<string, List<Channel>> allChannels = new Dictionary<string, List<Channel>>();
        /// <summary>
        /// Holds the filtered result of the most recent LIST action.
        /// </summary>
        List<User> allUsers;


        /// <summary>
        /// Private, so instances come from GetInstance. Every request made through this HttpClient
        /// carries the token as a Bearer Authorization header.
        /// </summary>
        private GraphManager(string token) : base("Microsoft client")
        {
            var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
            graph = new GraphServiceClient(httpClient);
            this.token = token;
        }

        /// <summary>
        /// Creates the helper database on first use, because the user methods read and write it
        /// through varglobal.
        /// </summary>
        public static GraphManager GetInstance(string token)
        {
            if (varglobal.m365HelperDB == null)
                varglobal.m365HelperDB = M365HelperDB.GetInstance(varglobal.M365HelperDBPath);

            // An empty token is replaced by one from the certificate login. The recursive call
            // then has a non-empty token, so it recurses at most once. It returns null when no
            // token can be obtained.
            if (token.IsNullOrEmpty())
            {
                token = varglobal.loginManager.GetTokenWithCertificate(true);
                if (token.IsNullOrEmpty())
                    return null;
                return GetInstance(token);
            }
            return new GraphManager(token);
        }
        /// <summary>
        /// Hands Utils.TryMethods two lookups in order: the local helper database first, then a
        /// Graph query through UserAction, which also screens the user.
        /// </summary>
        public User GetUserByIDorEmail(string userID_or_userEmail, PlatformType platformType)
        {
            return Utils.TryMethods(() => { return varglobal.m365HelperDB.GetUser(userID_or_userEmail); },  
                                    () => { return UserAction("GETBYIDOREMAIL", userID_or_userEmail, platformType).Result.user; }
                                );
        }

        public List<User> GetUsers(PlatformType platformType)
        {
            return UserAction("LIST", null, platformType).Result.users;
        }

        /// <summary>
        /// Returns a tuple whose user or users half is filled depending on the action. The single
        /// lookup fills user, and the listing and group actions fill users.
        /// </summary>
        private async Task<(User user, List<User> users)> UserAction(string action, string userID_or_userEmail, PlatformType platformType) 
        {
            List<User> users = new List<User>();
            User user = null;
            // Upper-casing makes the action name case-insensitive, so "list" and "LIST" match the
            // same case.
            action = action.ToUpper();
            // Two attempts, as in the other wrappers. An unknown action just breaks out of the
            // switch twice and ends in an empty list.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    switch (action)
                    {
                        case "GETBYIDOREMAIL":
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving of user with id or email '" + userID_or_userEmail + "'");
                            var getUserResults = await graph.Users.GetAsync((requestConfiguration) =>
                            {
                                requestConfiguration.QueryParameters.Select = userProps;
                                requestConfiguration.QueryParameters.Filter = userID_or_userEmail.Contains("@") ? "Mail eq '" + userID_or_userEmail.Replace("'", "''") + "'" : "Id eq '" + userID_or_userEmail.Replace("'", "''") + "'";
                            });

                            users = getUserResults.Value;
                            // If nothing matches, both halves of the tuple are null, not an empty
                            // list.
                            if (!users.Any())
                            {
                                SingleTaskManager.WriteLog(clientName, LogType.WARNING, "User with ID or email " + userID_or_userEmail + " not found.");
                                return (null, null);
                            }
                            // Only the first match is screened. _CheckUser may return null, and
                            // that null is returned as the user.
                            user =  _CheckUser(graph, users[0], platformType);
                            return (user, null);
                        case "LIST":
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, "Listing users");
                            var results = graph.Users.GetAsync((requestConfiguration) =>
                            {
                                // Graph accepts NOT filters and null comparisons on users only as
                                // advanced queries, which need the eventual consistency header
                                // together with $count=true.
                                requestConfiguration.Headers.Add("ConsistencyLevel", "eventual");
                                requestConfiguration.QueryParameters.Select = userProps;
                                requestConfiguration.QueryParameters.Filter = "accountenabled eq true and NOT(Mail eq null) and NOT(UserType eq 'Guest')";
                                requestConfiguration.QueryParameters.Count = true;
                            }).Result;


                            users = new List<User>();
                            // The page iterator follows next links and feeds each user to the
                            // callback. Returning true keeps it going to the next item.
                            var usersIterator = PageIterator<User, UserCollectionResponse>.CreatePageIterator(
                              graph,
                              results,
                              (m) =>
                              {
                                  users.Add(m);
                                  return true;
                              }
                            );

                            // If the first pass throws and _stopToIterate says to stop, continue
                            // restarts the outer retry loop and uses up an attempt. Otherwise the
                            // paging below resumes where it stopped.
                            try
                            {
                                SingleTaskManager.WriteLog(clientName, LogType.STEP, "Listing users");
                                await usersIterator.IterateAsync();
                            }
                            catch (Exception ex) { if (_stopToIterate(ex)) continue; }
                            // Resumes until the iterator reports Complete. A failure that
                            // _stopToIterate accepts ends paging early with the users gathered so
                            // far.
                            while (usersIterator.State != Microsoft.Graph.PagingState.Complete)
                            {
                                try
                                {
                                    SingleTaskManager.WriteLog(clientName, LogType.STEP, "Listing users");
                                    usersIterator.ResumeAsync().Wait();
                                }
                                catch (Exception ex) { if (_stopToIterate(ex)) break; }
                            }

                            // The gathered users go to _checkUsersMultithread in a concurrent
                            // queue. Its result becomes both the return value and allUsers.
                            users = _checkUsersMultithread(new ConcurrentQueue<User>(users), platformType);
                            allUsers = users;
                            return (null, users);
                        // For this action the argument is a group ID, not a user.
                        case "GETGROUPMEMBERS":
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving group members with id '" + userID_or_userEmail + "'");
                            users.Clear();
                            var results2 = await graph.Groups[userID_or_userEmail].Members.GetAsync();

                            var membersIterator = PageIterator<DirectoryObject, DirectoryObjectCollectionResponse>.CreatePageIterator(
                              graph,
                              results2,
                              (m) =>
                              {
                                  // Members that are not users, users missing from the helper
                                  // database, and users whose account type there compares unequal
                                  // to 0 make the callback return false. For the Graph page
                                  // iterator that pauses paging instead of ending it, and the
                                  // resume loop below picks it up again.
                                  user = m as User;
                                  if (user == null) return false;
                                  user = varglobal.m365HelperDB.GetUser(user.Id);
                                  if (user == null || varglobal.m365HelperDB.GetExchangeAccountType(user.Mail) != 0)
                                      return false;
                                  users.Add(user);
                                  return true;
                              }
                            );
                            // Unlike the listing case, a failure here is not caught locally, so it
                            // reaches the outer catch and the whole action is retried.
                            await membersIterator.IterateAsync();

                            while (membersIterator.State != Microsoft.Graph.PagingState.Complete)
                            {
                                try
                                {
                                    SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving group members with id '" + userID_or_userEmail + "'");
                                    membersIterator.ResumeAsync().Wait();
                                }
                                catch (Exception ex) { if (_stopToIterate(ex)) break; }
                            }
                            // The members are sorted by upper-cased mail, so the order ignores
                            // case.
                            return (null, users.OrderBy(u => u.Mail.ToUpper()).ToList());

                        default:
                            break;
                    }

                }
                catch (Exception ex) { _CatchError(ex, ref i, "", ref graph); }
            }
            return (null, new List<User>());
        }

        /// <summary>
        /// Returns the user if it is accepted for the platform, or null after writing the reason to
        /// ACCOUNTS_NOT_RETRIEVED_REASONS. Accepted users are also stored in the helper database.
        /// The loop gives a second pass only when the outer catch neither returns nor stops the
        /// loop through _CatchError.
        /// </summary>
        private User _CheckUser(GraphServiceClient client, User user, PlatformType platformType)
        {
            for (int i = 1; i <= 2; i++)
            {
                // Without a mail address the user cannot be keyed in the status file or the
                // database, so the display name is logged instead.
                if (user.Mail.IsNullOrEmpty())
                {
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING, user.DisplayName + " found but his email is null");
                    StatusIniFile.WriteStatus("ACCOUNTS_NOT_RETRIEVED_REASONS", user.DisplayName, "Email is null");
                    return null;
                }
                if (user.AccountEnabled != null)
                {
                    if (user.AccountEnabled.Value == false)
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.WARNING, user.Mail + " found but is not enabled");
                        StatusIniFile.WriteStatus("ACCOUNTS_NOT_RETRIEVED_REASONS", user.Mail, "Account is not enabled");
                        return null;
                    }
                }
                // This repeats the guest exclusion of the LIST filter, because single lookups
                // reach here unfiltered.
                if (!user.UserType.IsNullOrEmpty() && user.UserType == "Guest")
                {
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING, "The mailbox of user " + user.Mail + " is a guest.");
                    StatusIniFile.WriteStatus("ACCOUNTS_NOT_RETRIEVED_REASONS", user.Mail, "This account is a guest");
                    return null;
                }
                // Only Exchange365 needs the mailbox checks below. Any other platform stores the
                // user as a plain User account and accepts it at once.
                if (platformType != PlatformType.Exchange365)
                {
                    varglobal.m365HelperDB.AddUser(user.Id, user.Mail, user.DisplayName, ExchangeAccountType.User, user.Mail);
                    return user;
                }
                SingleTaskManager.WriteLog(clientName, LogType.STEP, "Checking " + user.Mail);
                try
                {
                    // A type already stored in the helper database is trusted, and the user is
                    // accepted without another Graph call or plan check.
                    var type = varglobal.m365HelperDB.GetExchangeAccountType(user.Mail);
                    if (type != ExchangeAccountType.Unknown)
                        return user;

                    if (type == ExchangeAccountType.Unknown)
                    {
                        try
                        {
                            // The mailbox's UserPurpose maps to User or Shared. A missing value
                            // and every other purpose map to Unknown.
                            var mailboxSettings = client.Users[user.Id].MailboxSettings.GetAsync().Result;
                            type = (mailboxSettings.UserPurpose ?? UserPurpose.UnknownFutureValue) switch
                            {
                                UserPurpose.User => ExchangeAccountType.User,
                                UserPurpose.Shared => ExchangeAccountType.Shared,
                                _ => ExchangeAccountType.Unknown,
                            };
                        }
                        catch (Exception ex)
                        {
                            // A mailbox that is inactive, soft-deleted or on-premise is rejected
                            // here. Any other error is rethrown to the outer catch for a retry.
                            if (ex.logMessage().Contains(@"The mailbox is either inactive, soft-deleted, or is hosted on-premise"))
                            {
                                StatusIniFile.WriteStatus("ACCOUNTS_NOT_RETRIEVED_REASONS", user.Mail, "The mailbox is either inactive, soft-deleted, or is hosted on-premise");
                                return null;
                            }
                            else
                                throw;
                        }
                    }
                    // An enabled assigned plan whose service is exchange, in any letter case,
                    // accepts the user with the type just found and stores it.
                    if (user.AssignedPlans != null)
                        if (user.AssignedPlans.Any(ap => ap.Service.ToLower() == "exchange" && ap.CapabilityStatus == "Enabled"))
                        {
                            varglobal.m365HelperDB.AddUser(user.Id, user.Mail, user.DisplayName, type, user.Mail);
                            SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT, $"{user.Mail} is a {type} mailbox.");
                            return user;
                        }

                    // Without such a plan, a User mailbox is rejected, a Shared mailbox is still
                    // accepted and stored, and every other type is rejected with that type named
                    // as the reason.
                    switch (type)
                    {
                        case ExchangeAccountType.User:
                            SingleTaskManager.WriteLog(clientName, LogType.WARNING, user.DisplayName + " found but it has not exchange plan.");
                            StatusIniFile.WriteStatus("ACCOUNTS_NOT_RETRIEVED_REASONS", user.Mail, "User Account without Exchange plan");
                            return null;
                        case ExchangeAccountType.Shared:
                            SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT, $"{user.Mail} is a {type} mailbox.");
                            varglobal.m365HelperDB.AddUser(user.Id, user.Mail, user.DisplayName, type, user.Mail);
                            return user;
                        default:
                            SingleTaskManager.WriteLog(clientName, LogType.WARNING, $"The mailbox of user {user.Mail} is type {type} and does not have an active Exchange licence.");
                            StatusIniFile.WriteStatus("ACCOUNTS_NOT_RETRIEVED_REASONS", user.Mail, $"This account is {type}");
                            return null;
                    }

                }
                catch (Exception ex)
                {
                    // _CatchError runs first and may change the counter or the client. The message
                    // checks then turn two known failures into a recorded rejection instead of a
                    // retry.
                    _CatchError(ex, ref i, user.Mail, ref client);
                    if (ex.logMessage().Contains(@"The mailbox is either inactive, soft-deleted, or is hosted on-premise"))
                    {
                        StatusIniFile.WriteStatus("ACCOUNTS_NOT_RETRIEVED_REASONS", user.Mail, "The mailbox is either inactive, soft-deleted, or is hosted on-premise");
                        return null;
                    }
                    if (ex.logMessage().Contains("Access is denied. Check credentials and try again."))
                    {
                        StatusIniFile.WriteStatus("ACCOUNTS_NOT_RETRIEVED_REASONS", user.Mail, "Access is denied: check application permissions");
                        return null;
                    }
                }
            }
            return null;
        }
    }

}
