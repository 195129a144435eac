/*
 * Part of GraphManager that lists, looks up and creates Teams channels, reads and adds team,
 * channel and chat members, and offers blocking wrappers for reading and posting channel and chat
 * messages through the Graph client held in graph. The private dispatchers ChannelAction and
 * MemberAction upper-case an action string, run the chosen case inside a two-attempt loop and hand
 * any exception to _CatchError, passing the loop counter and graph by reference. Channels are
 * cached per team id in allChannels: LIST fills an entry, GETBYIDORNAME reads and extends it, and
 * CREATE removes it. Every paged read follows one pattern: fetch the first page, collect items
 * with a PageIterator, then resume until paging completes or _stopToIterate says to stop.
 */
using Dorletia.OnedriveModule;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dorletia
{
    public partial class GraphManager : APlatformManager
    {

        #region CHANNELS

        /// <summary>
        /// Returns a (list, channel) pair. LIST fills only the list, GETBYIDORNAME and CREATE fill
        /// only the channel, and failures give errorResult, an empty list with a null channel. Each
        /// action reads only the arguments it needs; for example, CREATE reads inputChannel and
        /// ignores channelID_or_channelName. An action that matches no case leaves the switch
        /// without returning, so the loop runs twice and errorResult comes back.
        /// </summary>
        private async Task<(List<Channel>, Channel)> ChannelAction(string action, string teamID, string channelID_or_channelName, Channel inputChannel)
        {
            // Upper-casing lets callers pass "list" or "List" and still reach the case labels.
            action = action.ToUpper();
            Channel channel = null;
            (List<Channel> resultList, Channel resultChannel) errorResult = (new List<Channel>(), null);
            // _CatchError receives retryCount by reference, so this loop alone does not fix the
            // number of attempts at two.
            for (int retryCount = 0; retryCount < 2; retryCount++)
            {
                try
                {
                    switch (action)
                    {
                        case "LIST":

                            // A cached list is returned as it stands, with no request. Channels
                            // added elsewhere after caching stay unseen until the entry is
                            // removed, which CREATE does.
                            if (!teamID.IsNullOrEmpty() && allChannels.TryGetValue(teamID, out var localChannelList))
                            {
                                return (localChannelList, null);
                            }

                            SingleTaskManager.WriteLog(clientName, LogType.STEP, $"Listing channels of team '{teamID}'");
                            var page = await graph.Teams[teamID].Channels.GetAsync(r => r.QueryParameters.Select = channelProps);

                            List<Channel> channels = new List<Channel>();
                            var iterator = PageIterator<Channel, ChannelCollectionResponse>.CreatePageIterator(
                            graph, page,
                                c =>
                                {
                                    // Display names are cleaned with
                                    // Utility.RemoveSpecialCharacters before they are stored. The
                                    // cache and callers therefore see the cleaned form, which
                                    // GETBYIDORNAME accounts for when it compares names.
                                    channel = c;
                                    channel.DisplayName = Utility.RemoveSpecialCharacters(c.DisplayName, "_", true);
                                    channels.Add(channel);
                                    return true;
                                }
                            );

                            try
                            {
                                await iterator.IterateAsync();
                            }
                            catch (Exception ex)
                            {
                                // Here break leaves the switch, not the loop, so the enclosing for
                                // loop starts the next attempt. If this happens on both attempts,
                                // the method falls through to errorResult.
                                if (_stopToIterate(ex))
                                    break;
                            }
                            // Resumes paging that IterateAsync left unfinished, waiting on
                            // ResumeAsync synchronously. A break inside this while only ends
                            // paging, so the channels gathered so far are still cached and
                            // returned.
                            while (iterator.State != PagingState.Complete)
                            {
                                try
                                {
                                    SingleTaskManager.WriteLog(clientName, LogType.STEP, $"Listing channels of team '{teamID}'");
                                    iterator.ResumeAsync().Wait();
                                }
                                catch (Exception ex)
                                {
                                    if (_stopToIterate(ex))
                                        break;
                                }
                            }

                            // An empty or null teamID gives a result that is not cached.
                            if (!teamID.IsNullOrEmpty())
                            {
                                allChannels[teamID] = channels;
                            }
                            return (channels, null);


                        case "GETBYIDORNAME":

                            // The cache lookup accepts the id, the raw name or the cleaned name,
                            // because cached names were cleaned when they were stored. A caller's
                            // raw name therefore still matches its cleaned cached entry.
                            if (!teamID.IsNullOrEmpty() && allChannels.TryGetValue(teamID, out var localChannelList2))
                            {
                                String normalizedName = Utility.RemoveSpecialCharacters(channelID_or_channelName, "_", true);
                                channel = localChannelList2.FirstOrDefault(
                                    c => c.Id == channelID_or_channelName ||
                                        c.DisplayName == channelID_or_channelName ||
                                        c.DisplayName == normalizedName);

                                // A cache miss falls through to a filtered request instead of
                                // failing.
                                if (channel != null)
                                    return (null, channel);

                            }

                            SingleTaskManager.WriteLog(clientName, LogType.STEP, $"Retrieving channel with id or name '{channelID_or_channelName}'");
                            // Doubling single quotes keeps a name with an apostrophe from ending
                            // the OData string literal, so a'b becomes a''b. A null argument stays
                            // null and interpolates as an empty literal.
                            string escapedIdOrName = channelID_or_channelName?.Replace("'", "''");
                            // Blocks on .Result instead of awaiting, so a request fault surfaces
                            // as an AggregateException and is handled by the catch below.
                            channels = graph.Teams[teamID].Channels.GetAsync(r =>
                            {
                                r.QueryParameters.Select = channelProps;
                                r.QueryParameters.Filter = $"Id eq '{escapedIdOrName}' or DisplayName eq '{escapedIdOrName}'";
                            }).Result.Value;

                            // No match logs a warning and returns errorResult at once, without a
                            // second attempt.
                            if (!channels.Any())
                            {
                                SingleTaskManager.WriteLog(clientName, LogType.WARNING, "There is no channel with the specified name.");
                                return errorResult;
                            }

                            // Names are cleaned the same way as in LIST, so that results from the
                            // service and from the cache compare alike.
                            channels = channels.Select(c =>
                            {
                                c.DisplayName = Utility.RemoveSpecialCharacters(c.DisplayName, "_", true);
                                return c;
                            }).ToList();

                            // Only update cache if the channel isn't already cached
                            if (!teamID.IsNullOrEmpty() && allChannels.ContainsKey(teamID))
                            {
                                // Only ids not yet cached are appended, and only when the team
                                // already has a cache entry. A missing entry is not created here,
                                // so a later LIST still loads the full set.
                                foreach (var newChannel in channels)
                                {
                                    if (!allChannels[teamID].Any(cached => cached.Id == newChannel.Id))
                                    {
                                        allChannels[teamID].Add(newChannel);
                                    }
                                }
                            }
                            // If the id matches one channel and the name matches another, the
                            // first one the service returned is used.
                            return (null, channels[0]);


                        case "CREATE":
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, $"Creating channel with name {inputChannel.DisplayName} in team '{teamID}'");
                            channel = await graph.Teams[teamID].Channels.PostAsync(inputChannel);

                            if (!teamID.IsNullOrEmpty())
                            {
                                // Dropping the team's entry makes the next LIST for this team load
                                // from the service and include the new channel.
                                allChannels.Remove(teamID);
                            }
                            // The new channel is looked up by its display name up to ten times,
                            // with Utils.Wait(1000) between tries. If all ten lookups give null,
                            // errorResult is returned even though the post itself succeeded.
                            for (int i = 0; i < 10; i++)
                            {
                                channel = GetChannelByIDorName(teamID, inputChannel.DisplayName);
                                if (channel != null)
                                {
                                    return (null, channel);
                                }
                                Utils.Wait(1000);
                            }

                            return errorResult;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the chosen case, including faults unwrapped from .Result,
                    // lands here before the next attempt.
                    _CatchError(ex, ref retryCount, "", ref graph);
                }
            }
            // Reached when the attempts end without any case returning.
            return errorResult;
        }

        #endregion


        #region CONVERSATIONMEMBER


        public List<ConversationMember> GetTeamMembers(string teamID)
        {
            // Blocks on the async dispatcher. The result holds all pages of team members, or is
            // empty after failed attempts.
            return MemberAction("GETBYTEAMID", teamID, null, null, null).Result;
        }

        public List<ConversationMember> GetChannelMembers(string teamID, string channelID)
        {
            return MemberAction("GETBYCHANNELID", teamID, channelID, null, null).Result;
        }

        public List<ConversationMember> GetChatMembers(string chatID)
        {
            // chatID goes in MemberAction's chatID slot; the team and channel ids stay null.
            return MemberAction("GETBYCHATID", null, null, chatID, null).Result;
        }

        public ConversationMember GetChannelMemberByUserID(string teamID, string channelID, string userID)
        {
            // The user id is passed in the chatID parameter, which GETBYUSERID reads as the userId
            // filter. Because a miss yields a list holding one null, First() returns null instead
            // of throwing.
            return MemberAction("GETBYUSERID", teamID, channelID, userID, null).Result.First();
        }


        #region MEMBER ACTIONS

        /// <summary>
        /// Returns the members read or added. singleItem records that GETBYUSERID was chosen, so
        /// the fallback after failed attempts keeps the one-null shape that
        /// GetChannelMemberByUserID expects.
        /// </summary>
        private async Task<List<ConversationMember>> MemberAction(string action, string teamID, string channelID, string chatID, List<ConversationMember> newMembers)
        {
            action = action.ToUpper();
            bool singleItem = false;
            // members lives outside the retry loop, so each GET case clears it first. Otherwise a
            // second attempt would append to what the first had already collected.
            List<ConversationMember> members = new List<ConversationMember>();
            for (int retryCount = 0; retryCount < 2; retryCount++)
            {
                try
                {
                    switch (action)
                    {
                        case "GETBYTEAMID":
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, $"Retrieving members of team '{teamID}'");
                            members.Clear();
                            var page = await graph.Teams[teamID].Members.GetAsync();

                            var iterator = PageIterator<ConversationMember, ConversationMemberCollectionResponse>.CreatePageIterator(
                            graph, page,
                                m =>
                                {
                                    members.Add(m);
                                    return true;
                                }
                            );

                            try
                            {
                                await iterator.IterateAsync();
                            }
                            catch (Exception ex)
                            {
                                // As in ChannelAction, break here exits the switch, which starts
                                // the next attempt. After the last attempt the method returns an
                                // empty list.
                                if (_stopToIterate(ex))
                                    break;
                            }
                            // A break inside this while only stops paging, so the members
                            // collected so far are returned.
                            while (iterator.State != PagingState.Complete)
                            {
                                try
                                {
                                    SingleTaskManager.WriteLog(clientName, LogType.STEP, $"Retrieving members of team '{teamID}'");
                                    iterator.ResumeAsync().Wait();
                                }
                                catch (Exception ex)
                                {
                                    if (_stopToIterate(ex))
                                        break;
                                }
                            }

                            return members;


                        // Same paging pattern as GETBYTEAMID, reading the channel's member
                        // collection instead.
                        case "GETBYCHANNELID":
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, $"Retrieving members of channel '{channelID}' of team '{teamID}'");
                            members.Clear();
                            page = await graph.Teams[teamID].Channels[channelID].Members.GetAsync();

                            iterator = PageIterator<ConversationMember, ConversationMemberCollectionResponse>.CreatePageIterator(
                            graph, page,
                                m =>
                                {
                                    members.Add(m);
                                    return true;
                                }
                            );

                            try
                            {
                                await iterator.IterateAsync();
                            }
                            catch (Exception ex)
                            {
                                if (_stopToIterate(ex))
                                    break;
                            }
                            while (iterator.State != PagingState.Complete)
                            {
                                try
                                {
                                    SingleTaskManager.WriteLog(clientName, LogType.STEP, $"Retrieving members of channel '{channelID}' of team '{teamID}'");
                                    iterator.ResumeAsync().Wait();
                                }
                                catch (Exception ex)
                                {
                                    if (_stopToIterate(ex))
                                        break;
                                }
                            }

                            return members;


                        // Same paging pattern, reading the chat's member collection; teamID and
                        // channelID are not used.
                        case "GETBYCHATID":
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, $"Retrieving members of chat '{chatID}'");
                            members.Clear();
                            page = await graph.Chats[chatID].Members.GetAsync();

                            iterator = PageIterator<ConversationMember, ConversationMemberCollectionResponse>.CreatePageIterator(
                            graph, page,
                                m =>
                                {
                                    members.Add(m);
                                    return true;
                                }
                            );

                            try
                            {
                                await iterator.IterateAsync();
                            }
                            catch (Exception ex)
                            {
                                if (_stopToIterate(ex))
                                    break;
                            }
                            while (iterator.State != PagingState.Complete)
                            {
                                try
                                {
                                    SingleTaskManager.WriteLog(clientName, LogType.STEP, $"Retrieving members of chat '{chatID}'");
                                    iterator.ResumeAsync().Wait();
                                }
                                catch (Exception ex)
                                {
                                    if (_stopToIterate(ex))
                                        break;
                                }
                            }

                            return members;


                        case "SETTOTEAM":
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, $"Settings members of team '{teamID}'");
                            // conversationMember is declared here and reused by SETTOCHANNEL,
                            // since both cases share the switch's scope.
                            AadUserConversationMember conversationMember;
                            bool isSuccess = true;
                            foreach (ConversationMember member in newMembers)
                            {
                                conversationMember = new AadUserConversationMember
                                {
                                    OdataType = "#microsoft.graph.aadUserConversationMember",
                                    Roles = member.Roles,
                                    AdditionalData = new Dictionary<string, object>()
                                    {
                                        {"user@odata.bind", $"https://graph.microsoft.com/v1.0/users('{(member as AadUserConversationMember).UserId}')"}
                                    }
                                };
                                // isSuccess is sticky. After the first post whose result is null,
                                // no later member is added to the returned list, even if its own
                                // post succeeds. For example, posts returning ok, null, ok give a
                                // list holding only the first member.
                                isSuccess = graph.Teams[teamID].Members.PostAsync(
                                    conversationMember
                                ).Result != null && isSuccess;

                                if (isSuccess)
                                    members.Add(member);
                            }

                            // The returned list holds only the members counted as added, so its
                            // count can be compared with newMembers.
                            return members;


                        // Works like SETTOTEAM but posts each member to the channel's member
                        // collection; isSuccess is reset to true before the loop.
                        case "SETTOCHANNEL":
                            isSuccess = true;
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, $"Settings members of channel '{channelID}' of team '{teamID}'");
                            foreach (ConversationMember member in newMembers)
                            {
                                conversationMember = new AadUserConversationMember
                                {
                                    OdataType = "#microsoft.graph.aadUserConversationMember",
                                    Roles = member.Roles,
                                    AdditionalData = new Dictionary<string, object>()
                                    {
                                        {"user@odata.bind", $"https://graph.microsoft.com/v1.0/users('{(member as AadUserConversationMember).UserId}')"}
                                    }
                                };
                                isSuccess = graph.Teams[teamID].Channels[channelID].Members.PostAsync(
                                    conversationMember
                                ).Result != null && isSuccess;

                                if (isSuccess)
                                    members.Add(member);
                            }

                            return members;


                        case "GETBYUSERID":
                            singleItem = true;
                            // The user id arrives in chatID and is matched server-side on userId.
                            // Only the first page's Value is used, with no paging.
                            members = graph.Teams[teamID].Channels[channelID].Members.GetAsync(r => r.QueryParameters.Filter = $"userId eq '{chatID}'").Result.Value;

                            if (!members.Any())
                            {
                                // A list holding one null, rather than an empty list, lets the
                                // caller's First() return null.
                                return new List<ConversationMember> { null };
                            }
                            return members;
                    }
                }
                catch (Exception ex)
                {
                    _CatchError(ex, ref retryCount, "", ref graph);
                }
            }
            // When attempts run out, list reads get an empty list and GETBYUSERID gets a list
            // holding one null.
            return !singleItem ? new List<ConversationMember>() : new List<ConversationMember> { null };
        }
        #endregion
        #endregion



        #region CHANNELMESSAGE


        public List<ChatMessage> GetChannelMessages(string teamID, string channelID)
        {
            // Hands Utils.CreateWaitingTimer_List a delegate that blocks on MessageAction,
            // together with the caller origin, a log text, clientName and true. The returned
            // sequence is then copied to a list.
            return Utils.CreateWaitingTimer_List<ChatMessage>(
                () => MessageAction("GETBYCHANNELID", teamID, channelID, null, null).Result,
                Utils.GetOrigin(), $"Retriving messages of team '{teamID}' and channel '{channelID}'", clientName, true)
                .ToList();
        }

        public ChatMessage CreateChannelMessage(string teamID, string channelID, ChatMessage message)
        {
            // Returns the first element of MessageAction's result; an empty result makes the index
            // throw.
            return MessageAction("CREATECHANNELMESSAGE", teamID, channelID, null, message).Result[0];
        }


        #endregion


        #region CHATMESSAGE


        public List<ChatMessage> GetChatMessages(string chatID)
        {
            // chatID is passed in MessageAction's teamID position, and the other ids stay null.
            return Utils.CreateWaitingTimer_List<ChatMessage>(
                () => MessageAction("GETBYCHATID", chatID, null, null, null).Result,
                Utils.GetOrigin(), $"Retriving messages of chat with ID '{chatID}'", clientName, true)
                .ToList();
        }

        public ChatMessage CreateChatMessage(string chatID, ChatMessage message)
        {
            // chatID again goes in the teamID position; the message is passed last, and element
            // zero of the result is returned.
            return MessageAction("CREATECHATMESSAGE", chatID, null, null, message).Result[0];
        }


        #endregion

        #region REPLY


        public List<ChatMessage> GetMessageReplies(string teamID, string channelID, string messageID)
        {
            // messageID is passed as MessageAction's third argument, after teamID and channelID,
            // and the reply list is built through the same waiting-timer wrapper as the other
            // reads.
            return Utils.CreateWaitingTimer_List<ChatMessage>(
                () => MessageAction("GETREPLIESBYMESSAGEID", teamID, channelID, messageID, null).Result,
                Utils.GetOrigin(), $"Retriving replies of team '{teamID}' -> channel '{channelID}' -> message '{messageID}'", clientName, true)
                .ToList();
        }



        #endregion

    }
}
