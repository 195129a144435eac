/*
 * Reads Microsoft 365 groups, teams and user drives through the Graph client and keeps them in the
 * shared allGroups and allUsers caches. Public methods are blocking wrappers that call the async
 * GroupAction, TeamAction, UserAction and ChannelAction dispatchers and wait on .Result. Each
 * dispatcher picks its branch from an upper-cased action string and makes two attempts, passing
 * the loop counter by reference to _CatchError after a failure. GetGroups also keeps, in
 * m365HelperDB, which member address to use for each group and a timestamped marker for groups
 * found empty, so that later runs can skip them.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using Dorletia.OnedriveModule;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Abstractions;


namespace Dorletia
{
    public partial class GraphManager : APlatformManager
    {
        /// <summary>
        /// Checks users in parallel and returns the ones kept, sorted by Mail, or by DisplayName
        /// when Mail is null, compared in upper case. The input queue is shared and drained by
        /// every task, so each user is handled once; users for which _CheckUser returns null are
        /// dropped.
        /// </summary>
        private List<User> _checkUsersMultithread(ConcurrentQueue<User> inputUsers, PlatformType platformType)
        {
            // At most 10 tasks, and never more than there are users: with 3 users only 3 tasks
            // start. With an empty queue no task starts and the WaitAll below returns at once.
            int nThreads = Math.Min(inputUsers.Count, 10);
            Task[] tasks = new Task[nThreads];
            List<User> checkedUsers = Utils.CreateWaitingTimer_List(() =>
            {
                ConcurrentQueue<User> outputUsers = new ConcurrentQueue<User>();
                for (int t = 0; t < nThreads; t++)
                {
                    tasks[t] = Task.Run(() =>
                    {
                        User user;

                        // Create a new HttpClient with the token for this task
                        HttpClient httpClient = new HttpClient();
                        // Each task sends the same bearer token on its own HttpClient and
                        // GraphServiceClient, so tasks share no client object.
                        httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                        GraphServiceClient graph_temp = new GraphServiceClient(httpClient);

                        // Process the users
                        while (!inputUsers.IsEmpty)
                        {
                            // Another task can take the last item between the IsEmpty check and
                            // this call. TryDequeue then returns false and sets user to null, and
                            // the null check below keeps it out of the output.
                            bool deq = inputUsers.TryDequeue(out user);
                            if (deq)
                            {
                                user = _CheckUser(graph_temp, user, platformType);
                            }

                            if (user != null)
                            {
                                outputUsers.Enqueue(user);
                            }
                        }
                    });

                    // If using the Graph's API, it's necessary to wait a bit between the requests if similar parameters are being used
                    Utils.Wait(1000);
                }

                // Waits the end of the tasks
                Task.WaitAll(tasks.Where(g => g != null).ToArray());

                // Also drops null entries. A user whose Mail and DisplayName are both null would
                // make the sort key throw here.
                return outputUsers.Where(u => u != null).OrderBy(u => u.Mail == null ? u.DisplayName.ToUpper() : u.Mail.ToUpper());

            }, Utils.GetOrigin(), "Checking users", clientName, true).ToList();

            return checkedUsers.ToList();
        }

        /// <summary>
        /// Returns every group that has members, together with the users to use for each group,
        /// keyed by group Id. Groups with no members are removed from the returned list and
        /// reported in the status file.
        /// </summary>
        public (List<Group>, Dictionary<string, List<User>>) GetGroups(PlatformType platformType)
        {
            List<Group> groups = GroupAction("LIST", null).Result.Item2;
            Dictionary<string, List<User>> groupmembers = new Dictionary<string, List<User>>();

            // Get the teams id for the search of users
            for (int i = 0; i < groups.Count; i++)
            {
                Group g = groups[i];
                // A stored pair whose emailToImpersonate is a real address is used as-is, so no
                // member request is made for that group.
                Exchange365Pair pair = varglobal.m365HelperDB.GetPair(g.Mail, this);
                if (pair != null && !pair.emailToImpersonate.StartsWith("NOMEMBER"))
                {
                    groupmembers[g.Id] = new List<User> { varglobal.m365HelperDB.GetUser(pair.emailToImpersonate) };
                }
                else
                {
                    // A pair starting with "NOMEMBER" has the form "NOMEMBER|" plus a timestamp in
                    // yyyyMMddHHmmss, as written further down. Split('|')[1] takes that timestamp.
                    if (pair != null && pair.emailToImpersonate.StartsWith("NOMEMBER"))
                    {
                        DateTime date = Utils.ParseDate(pair.emailToImpersonate.Split('|')[1]);
                        // Empty groups are skipped for 30 days after being marked. A marker 10
                        // days old skips the group, and one 40 days old falls through to a fresh
                        // member request below.
                        if ((DateTime.Now - date).Days < 30)
                        {
                            StatusIniFile.WriteStatus(new string[] { "ACCOUNTS_NOT_RETRIEVED_REASONS", g.Mail, "The group '" + g.Mail + "' has not members" });
                            groupmembers.Remove(g.Id);
                            // Removing at i and then decrementing i makes the loop visit index i
                            // again, which now holds the next group, so no group is skipped.
                            groups.RemoveAt(i);
                            i--;
                            continue;
                        }
                    }

                    groupmembers[g.Id] = GetGroupMembers(g.Id, PlatformType.Exchange365);
                    if (!groupmembers[g.Id].IsNullOrEmpty())
                    {
                        // Stores the first member's Mail as the address to use for this group in
                        // later runs.
                        varglobal.m365HelperDB.AddUser(g.Id, g.Mail, g.DisplayName, ExchangeAccountType.Group, groupmembers[g.Id].First().Mail);
                    }
                    else
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.WARNING, "The group '" + g.Mail + "' has not members");
                        // Writes the timestamped marker that the 30-day check above reads on later
                        // runs.
                        varglobal.m365HelperDB.AddUser(g.Id, g.Mail, g.DisplayName, ExchangeAccountType.Group, "NOMEMBER|" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                        StatusIniFile.WriteStatus(new string[] { "ACCOUNTS_NOT_RETRIEVED_REASONS", g.Mail, "The group '" + g.Mail + "' has not members" });
                        groupmembers.Remove(g.Id);
                        groups.RemoveAt(i);
                        i--;
                    }
                }
            }

            return (groups, groupmembers);
        }

        /// <summary>
        /// Returns (null, null) when no group has that email; otherwise the group and the members
        /// read for the given platform type.
        /// </summary>
        public KeyValuePair<Group, List<User>> GetGroupWithEmail(string email, PlatformType platformType)
        {
            Group group = GroupAction("GETBYEMAIL", email).Result.Item1;
            if (group == null)
            {
                return new KeyValuePair<Group, List<User>>(null, null);
            }
            List<User> ownersOrMembers = GetGroupMembers(group.Id, platformType);

            return new KeyValuePair<Group, List<User>>(group, ownersOrMembers);
        }

        /// <summary>
        /// Unlike GetGroupWithEmail, a missing group yields an empty member list rather than null,
        /// and members are always read for the Onedrive platform type.
        /// </summary>
        public (Group, List<User>) GetGroupByName(string groupName)
        {
            Group group = GroupAction("GETBYNAME", groupName).Result.Item1;
            if (group == null)
            {
                return (null, new List<User>());
            }
            List<User> ownersOrMembers = GetGroupMembers(group.Id, PlatformType.Onedrive);

            return (group, ownersOrMembers);
        }

        public List<User> GetGroupMembers(string groupID, PlatformType platformType)
        {
            return UserAction("GETGROUPMEMBERS", groupID, platformType).Result.Item2;
        }

        /// <summary>
        /// Returns (group, null) for the single-group actions and (null, list) for LIST. After two
        /// failed attempts it returns (null, empty list).
        /// </summary>
        private async Task<(Group, List<Group>)> GroupAction(string action, string email_or_name)
        {
            action = action.ToUpper();
            List<Group> groups = new List<Group>();
            // _CatchError receives i by reference, so it can change how many attempts are left.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    Group group;
                    switch (action)
                    {
                        case "LIST":

                            // Return already retrieved groups
                            if (allGroups != null)
                            {
                                return (null, allGroups);
                            }
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving groups");
                            groups.Clear();

                            // Retrieve the groups
                            GroupCollectionResponse groupsPage = await graph.Groups.GetAsync(requestConfiguration =>
                            {
                                requestConfiguration.QueryParameters.Select = groupProps;
                            });

                            // Group CollectionResponse Iterator
                            var iterator = PageIterator<Group, GroupCollectionResponse>
                                .CreatePageIterator(graph, groupsPage, (g) =>
                                {
                                    // In the Graph page iterator, a callback returning false
                                    // pauses the iteration. A group without a mail is reported,
                                    // left out, and paging stops until the ResumeAsync loop below
                                    // continues it.
                                    if (g.Mail.IsNullOrEmpty())
                                    {
                                        StatusIniFile.WriteStatus(new string[] { "ACCOUNTS_NOT_RETRIEVED_REASONS", g.DisplayName, "The group '" + g.DisplayName + "' has not an email" });
                                        return false;
                                    }
                                    groups.Add(g);
                                    return true;
                                });

                            // Iterate the call
                            try
                            {
                                await iterator.IterateAsync();
                            }
                            catch (Exception ex)
                            {
                                // When _stopToIterate decides the error ends the listing, the
                                // groups gathered so far are cached and returned as if complete.
                                if (_stopToIterate(ex)) { allGroups = groups; return (null, groups); }
                            }

                            // Proceed the iterator
                            while (iterator.State != PagingState.Complete)
                            {
                                try
                                {
                                    SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving groups");
                                    iterator.ResumeAsync().Wait();
                                }
                                catch (Exception ex)
                                {
                                    if (_stopToIterate(ex)) break;
                                }
                            }

                            allGroups = groups;

                            return (null, groups);

                        case "GETBYEMAIL":
                            // The cache is searched first; a network lookup happens only when the
                            // cache is missing or does not hold the address.
                            if (allGroups != null)
                            {
                                group = allGroups.FirstOrDefault(g => g.Mail == email_or_name);
                                if (group != null)
                                {
                                    return (group, null);
                                }
                            }

                            SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving group with email '" + email_or_name + "'");
                            groups = graph.Groups.GetAsync(requestConfiguration =>
                            {
                                requestConfiguration.QueryParameters.Select = groupProps;
                                // Single quotes are doubled to escape them inside the OData string
                                // literal, so O'Neil becomes O''Neil.
                                requestConfiguration.QueryParameters.Filter = "Mail eq '" + email_or_name?.Replace("'", "''") + "'";
                            }).Result.Value;

                            if (groups.Any())
                            {
                                // A found group is appended to the cache only if a cache exists,
                                // so a later lookup of the same address is served locally.
                                if (allGroups != null)
                                {
                                    allGroups.Add(groups[0]);
                                }
                                return (groups[0], null);
                            }
                            return (null, null);

                        case "GETBYNAME":
                            if (allGroups != null)
                            {
                                // The name match is exact and case-sensitive, as == on strings is.
                                group = allGroups.FirstOrDefault(g => g.DisplayName == email_or_name);
                                if (group != null)
                                {
                                    return (group, null);
                                }
                            }

                            SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving group with name '" + email_or_name + "'");
                            groups = graph.Groups.GetAsync(requestConfiguration =>
                            {
                                requestConfiguration.QueryParameters.Select = groupProps;
                                requestConfiguration.QueryParameters.Filter = "DisplayName eq '" + email_or_name?.Replace("'", "''") + "'";
                            }).Result.Value;

                            if (groups.Any())
                            {
                                if (allGroups != null)
                                {
                                    allGroups.Add(groups[0]);
                                }
                                return (groups[0], null);
                            }
                            return (null, null);
                    }
                }
                catch (Exception ex)
                {
                    _CatchError(ex, ref i, "", ref graph);
                    continue;
                }
            }

            // Reached only when both attempts ended in an exception that _CatchError did not turn
            // into a return.
            return (null, new List<Group>());
        }

        /// <summary>
        /// Returns the user's preferred business drive, or null when the user has none or both
        /// attempts fail. A drive named exactly "OneDrive" wins; otherwise the first business drive
        /// whose name contains neither "Cache" nor "Biblioteca" is taken.
        /// </summary>
        public Drive GetDriveByUser(User user)
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    SingleTaskManager.WriteLog(clientName, LogType.STEP, user.Mail + " - Trying to list user's drives");
                    IEnumerable<Drive> drives = graph.Users[user.Id].Drives.GetAsync().Result.Value;
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, string.Format("{0} - OK Trying to list user's drives. ndrives = {1}", user.Mail, drives == null ? 0 : drives.Count()));
                    if (drives == null)
                    {
                        StatusIniFile.WriteStatus(new string[] { "ACCOUNTS_NOT_RETRIEVED_REASONS", user.Mail, "Account without drive" });
                        return null;
                    }
                    foreach (Drive res in drives)
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.INFO, user.Mail + " - A drive found for user " + user.Mail + " : " + (res.Name ?? "No name available") + " " + (res.DriveType ?? "No drive name available"));
                    }
                    // Only drives whose DriveType is "business" are kept for both choices below.
                    drives = drives.Where(d => d.DriveType == "business");

                    // Verifica se esiste un drive di nome "OneDrive" e restituiscilo
                    Drive drive = drives.FirstOrDefault(d => d.Name == "OneDrive");
                    if (drive != null)
                    {
                        return drive;
                    }

                    // Verifica se esiste un drive che non include "Cache" e "Biblioteca" nel nome e restituiscilo
                    drive = drives.FirstOrDefault(d => !d.Name.Contains("Cache") && !d.Name.Contains("Biblioteca"));
                    if (drive != null)
                    {
                        return drive;
                    }

                    SingleTaskManager.WriteLog(clientName, LogType.WARNING, user.Mail + " - No drive found for user " + user.Mail);
                    StatusIniFile.WriteStatus(new string[] { "ACCOUNTS_NOT_RETRIEVED_REASONS", user.Mail, "Account without business drive" });
                    return null;
                }
                catch (Exception ex)
                {
                    // No return follows, so the loop goes on to its second attempt unless
                    // _CatchError changes i.
                    _CatchError(ex, ref i, "", ref graph);
                }
            }

            return null;
        }

        public List<Team> GetTeamsByUserID(string userID)
        {
            return TeamAction("GETBYUSERID", null, userID, null).Result;
        }

        /// <summary>
        /// Indexing [0] is safe here because every single-item path in TeamAction returns a list
        /// holding one element, which may be null.
        /// </summary>
        public Team GetTeamByIDorName(string teamID_or_teamName)
        {
            return TeamAction("GETBYIDORNAME", teamID_or_teamName, null, null).Result[0];
        }

        public Team CreateTeam(Team newTeam)
        {
            return TeamAction("CREATE", null, null, newTeam).Result[0];
        }

        /// <summary>
        /// Runs one team action with two attempts. singleItem records whether the caller reads
        /// element [0], so the fallback return matches the shape of the result.
        /// </summary>
        private async Task<List<Team>> TeamAction(string action, string teamID_or_teamName, string userID, Team inputTeam)
        {
            bool singleItem = false;
            Team team = null;
            List<Team> teams = new List<Team>();

            action = action.ToUpper();
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    switch (action)
                    {
                        case "GETBYUSERID":
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving of teams to which the user with the id '" + userID + "' belongs");

                            singleItem = false;
                            teams.Clear();

                            // Retrieve all the teams
                            TeamCollectionResponse userJoinedTeams = await graph.Users[userID].JoinedTeams.GetAsync(requestConfiguration =>
                            {
                                requestConfiguration.QueryParameters.Select = teamProps;
                            });

                            // Team PageIterator
                            var iterator = PageIterator<Team, TeamCollectionResponse>
                                .CreatePageIterator(graph, userJoinedTeams, (t) =>
                                {
                                    team = t;
                                    // Team display names are cleaned of special characters and
                                    // trailing dots before being returned, so later name matches
                                    // compare against the cleaned form.
                                    team.DisplayName = Utility.RemoveSpecialCharacters(t.DisplayName, "_", true).TrimEnd('.');
                                    teams.Add(team);
                                    return true;
                                });

                            // Iterate the call
                            try
                            {
                                await iterator.IterateAsync();
                            }
                            catch (Exception ex)
                            {
                                // A paging error that ends iteration returns the teams gathered so
                                // far.
                                if (_stopToIterate(ex)) return teams;
                            }

                            // Proceed the iterator
                            while (iterator.State != PagingState.Complete)
                            {
                                try
                                {
                                    SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving of teams to which the user with the id '" + userID + "' belongs");
                                    iterator.ResumeAsync().Wait();
                                }
                                catch (Exception ex)
                                {
                                    if (_stopToIterate(ex)) break;
                                }
                            }

                            return teams;

                        case "GETBYIDORNAME":
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving team by his id or name'" + teamID_or_teamName + "'");

                            singleItem = true;

                            // Retrieve all the users
                            if (allUsers == null || !allUsers.Any())
                            {
                                GetUsers(PlatformType.MicrosoftTeams);
                            }
                            foreach (User user in allUsers)
                            {
                                // Retrieve the teams the user is member of
                                teams = GetTeamsByUserID(user.Id);
                                if (teams.Any())
                                {
                                    // A team matches on its display name, its Id, or its display
                                    // name cleaned once more. Each user costs one joined-teams
                                    // request until the first match, so the search stops at the
                                    // first user who belongs to the team.
                                    team = teams.FirstOrDefault(t => Utils.ItemInList(teamID_or_teamName, new string[] { t.DisplayName, t.Id, Utility.RemoveSpecialCharacters(t.DisplayName, "_", true) }));
                                    if (team != null)
                                    {
                                        return new List<Team> { team };
                                    }
                                }
                            }

                            // A one-element list holding null, so callers reading [0] get null
                            // instead of an index error.
                            return new List<Team> { null };

                        case "CREATE":
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, "Creating team with name '" + inputTeam.DisplayName + "'");

                            singleItem = true;

                            // Create the team
                            await graph.Teams.PostAsync(inputTeam);

                            // Waits for the team's creation in the Teams
                            for (int j = 0; j < 10; j++)
                            {
                                team = GetTeamByIDorName(inputTeam.DisplayName);
                                if (team != null)
                                {
                                    return new List<Team> { team };
                                }

                                Utils.Wait(1000);
                            }

                            SingleTaskManager.WriteLog(clientName, LogType.ERROR, "Team not found");

                            return new List<Team> { null };
                    }
                }
                catch (Exception ex)
                {
                    _CatchError(ex, ref i, "", ref graph);
                    continue;
                }
            }

            // After two failed attempts, single-item actions get [null] and GETBYUSERID gets an
            // empty list.
            return (singleItem ? new List<Team> { null } : new List<Team>());
        }

        /// <summary>
        /// The three channel methods block on ChannelAction; the list result comes from Item1 and
        /// single-channel results come from Item2.
        /// </summary>
        public List<Channel> GetChannelsByTeamID(string teamID)
        {
            return ChannelAction("LIST", teamID, null, null).Result.Item1;
        }

        public Channel GetChannelByIDorName(string teamID, string channelID_or_channelName)
        {
            return ChannelAction("GETBYIDORNAME", teamID, channelID_or_channelName, null).Result.Item2;
        }

        public Channel CreateChannel(string teamID, Channel newChannel)
        {
            return ChannelAction("CREATE", teamID, null, newChannel).Result.Item2;
        }
    }
}
