/*
 * Reads and writes Microsoft Teams data through the Graph SDK client held in graph: channel posts,
 * chat messages, replies, a user's chats, chat creation and updates, groups, and channel cleanup.
 * MessageAction and ChatAction dispatch on an upper-cased action string inside a two-attempt loop.
 * They pass exceptions to _CatchError with the attempt counter and client by reference, and fall
 * back to an empty list for reads or a one-null list where singleItem was set. Paged reads wrap
 * the first response in a PageIterator, filter and normalize items in its callback, then resume
 * until the iterator reports Complete. The public and internal wrappers block on these tasks with
 * .Result.
 */
using System;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Dorletia.OnedriveModule;
using Dorletia.OnedriveModule.Registers;
using Microsoft.Kiota.Abstractions;

namespace Dorletia
{
    public partial class GraphManager : APlatformManager
    {
        /// <summary>
        /// Runs one message operation, chosen case-insensitively by action, against a team channel
        /// or a chat, and returns the messages as a list. Reads return every kept message sorted by
        /// CreatedDateTime. Creates return a one-element list holding the posted message or null.
        /// Only the channel and reply cases read channelID, only the reply case reads messageID,
        /// and only the create cases read inputMessage.
        /// </summary>
        private async Task<List<ChatMessage>> MessageAction(string action, string teamID_or_chatID, string channelID, string messageID, ChatMessage inputMessage)
        {
            // Number of attempts for the retry loop. _CatchError gets i by reference, so the real
            // number of attempts depends on how it changes i.
            const int MAX_RETRIES = 2;

            // Assigned inside the paging callbacks as well as in the create cases, so it ends up
            // holding the last message converted or posted.
            ChatMessage message = null;
            action = action.ToUpper();
            bool singleItem = false;
            // Created once, outside the retry loop, and captured by the channel and reply
            // callbacks. In those cases it keeps what earlier attempts collected. The chat case
            // replaces it before reading.
            List<ChatMessage> messages = new List<ChatMessage>();

            for (int i = 0; i < MAX_RETRIES; i++)
            {
                // Set when a resume fails so that the next resume waits first; reset before each
                // paging loop.
                bool errorInIteration = false;
                try
                {
                    switch (action)
                    {
                        case "GETBYCHANNELID":
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving posts of team '" + teamID_or_chatID + "' and channel '" + channelID + "'");
                            singleItem = false;
                            // Only the first page is fetched here. The iterator requests later
                            // pages through graph, following each page's next link.
                            ChatMessageCollectionResponse? messagesPage = await graph.Teams[teamID_or_chatID].Channels[channelID].Messages.GetAsync();
                            // The signed-in user is looked up in the local helper database first
                            // and queried on Teams by ID or email only when missing there. The
                            // meeting placeholders built below are attributed to this user.
                            Microsoft.Graph.Models.User currentSdbUser = varglobal.m365HelperDB.GetUser(varglobal.microsoftAuth.user);
                            if (currentSdbUser == null)
                                currentSdbUser = GetUserByIDorEmail(varglobal.microsoftAuth.user, PlatformType.MicrosoftTeams);
                            // In the Graph SDK page iterator, a callback returning true moves on
                            // to the next item, while false pauses the iterator. Every skipped
                            // message therefore pauses paging, which is why the resume loop below
                            // is needed.
                            var iteratorTeamChats = PageIterator<ChatMessage, ChatMessageCollectionResponse>
                                .CreatePageIterator(
                                    graph,
                                    messagesPage!,
                                    (m) =>
                                    {
                                        // A call-started event of meeting type is turned into a
                                        // synthetic HTML message headed with the meeting's local
                                        // time, instead of going through the _HasValidContent
                                        // filter.
                                        if(m.EventDetail != null && m.EventDetail is CallStartedEventMessageDetail)
                                        {
                                            if((m.EventDetail as CallStartedEventMessageDetail).CallEventType == TeamworkCallEventType.Meeting)
                                            {
                                                // The placeholder keeps the event's Id and dates but
                                                // not its attachments. A missing creation date
                                                // becomes DateTime.MinValue, so such placeholders
                                                // sort first in the final OrderBy. A missing
                                                // modification date falls back to the creation date,
                                                // both in LastModifiedDateTime and in the heading.
                                                ChatMessage callMessage = new ChatMessage
                                                {
                                                    Id = m.Id
                                                    ,
                                                    From = new ChatMessageFromIdentitySet
                                                    {
                                                        User = new Identity
                                                        {
                                                            Id = currentSdbUser.Id
                                                            ,
                                                            DisplayName = currentSdbUser.DisplayName
                                                        }
                                                    }
                                                    ,
                                                    CreatedDateTime = m.CreatedDateTime ?? DateTime.MinValue
                                                    ,
                                                    LastModifiedDateTime = m.LastModifiedDateTime ?? m.CreatedDateTime
                                                    ,
                                                    Body = new ItemBody
                                                    {
                                                        Content = $"<p><b>Meeting {(m.LastModifiedDateTime ?? m.CreatedDateTime).Value.DateTime.ToLocalTime()}</b></p>"
                                                        ,
                                                        ContentType = BodyType.Html
                                                    }
                                                    ,
                                                    Attachments = new List<ChatMessageAttachment>()
                                                };
                                                message = callMessage;
                                                
                                                messages.Add(message);
                                                return true;
                                            }
                                        }
                                        // Messages with neither attachments nor real body content
                                        // are dropped, and returning false pauses paging as
                                        // described above.
                                        if (!_HasValidContent(m))
                                            return false;
                                        // A null from the converter is treated like empty content:
                                        // the message is dropped and the iterator pauses.
                                        message = DataConverter.Message_To_NormalizedMessage(m);
                                        if (message == null)
                                            return false;
                                        messages.Add(message);
                                        return true;
                                    }
                                );
                            try
                            {
                                // Runs the callback over the items until a pause or the end of the
                                // last page.
                                await iteratorTeamChats.IterateAsync();
                            }
                            catch (Exception e)
                            {
                                // When _stopToIterate returns true for this first error, the case
                                // is abandoned and the retry loop starts its next attempt. Any
                                // other error is ignored and paging continues below. With two
                                // attempts, a second such error ends the loop and the method
                                // returns an empty list.
                                if (_stopToIterate(e))
                                    continue;
                            }

                            errorInIteration = false;
                            // Keeps resuming until Complete, so every pause from a skipped message
                            // and every recoverable error is followed by another resume from where
                            // the iterator stopped.
                            while (iteratorTeamChats.State != PagingState.Complete)
                            {
                                try
                                {
                                    SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving posts of team '" + teamID_or_chatID + "' and channel '" + channelID + "'");
                                    if (errorInIteration)
                                        Utils.Wait(1500);
                                    // Blocks until the resume finishes; a failure surfaces here as
                                    // an exception and is handled by the catch below.
                                    iteratorTeamChats.ResumeAsync().Wait();
                                }
                                catch (Exception e)
                                {
                                    // A true result from _stopToIterate ends paging, and the
                                    // messages collected so far are returned. Any other error
                                    // marks the iteration, so the next resume waits first.
                                    if (_stopToIterate(e))
                                        break;
                                    errorInIteration = true;
                                }
                            }
                            // Sorting by CreatedDateTime gives oldest-first order whatever order
                            // the pages arrived in.
                            return messages.OrderBy(m => m.CreatedDateTime).ToList();
                        case "CREATECHANNELMESSAGE":
                            singleItem = true;
                            // inputMessage is sent as given; any exception reaches the outer catch
                            // and _CatchError.
                            ChatMessage mp = await graph.Teams[teamID_or_chatID].Channels[channelID].Messages.PostAsync(inputMessage);
                            message = mp;
                            if (message == null)
                                return new List<ChatMessage> { null };// Error
                            return new List<ChatMessage> { message };
                        case "GETBYCHATID":
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving messages of chat '" + teamID_or_chatID + "'");
                            singleItem = false;
                            var messagesBuilder = graph.Chats[teamID_or_chatID].Messages;
                            // Chat messages are requested 50 per page through Top.
                            ChatMessageCollectionResponse? messagesPageDefault = await messagesBuilder.GetAsync((requestConfiguration) =>
                            {
                                requestConfiguration.QueryParameters.Top = 50;
                            });
                            messagesPage = messagesPageDefault;
                            // The list is recreated here, so a retried attempt of this case starts
                            // empty.
                            messages = new List<ChatMessage>();
                            var iteratorDefault = PageIterator<ChatMessage, ChatMessageCollectionResponse>
                                .CreatePageIterator(
                                    graph,
                                    messagesPage!,
                                    (m) =>
                                    {
                                        // Unlike the channel case, chat messages get no meeting
                                        // placeholder; call events go through _HasValidContent
                                        // like any other message.
                                        if (!_HasValidContent(m))
                                            return false;
                                        message = DataConverter.Message_To_NormalizedMessage(m, null, true);
                                        if (message == null)
                                            return false;
                                        messages.Add(message);
                                        return true;
                                    }
                                );
                            try
                            {
                                await iteratorDefault.IterateAsync();
                            }
                            catch (Exception e)
                            {
                                // Same rule as the channel case: a stopping error moves to the
                                // next attempt, and any other error falls through to resuming.
                                if (_stopToIterate(e))
                                    continue;
                            }

                            errorInIteration = false;
                            // Resumes after every pause or error, as in the channel case, with a
                            // delay after a failed resume.
                            while (iteratorDefault.State != PagingState.Complete)
                            {
                                try
                                {
                                    SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving messages of chat '" + teamID_or_chatID + "'");
                                    if (errorInIteration)
                                        Utils.Wait(1500);
                                    iteratorDefault.ResumeAsync().Wait();
                                }
                                catch (Exception e)
                                {
                                    if (_stopToIterate(e))
                                        break;
                                    errorInIteration = true;
                                }
                            }
                            return messages.OrderBy(m => m.CreatedDateTime).ToList();
                        case "CREATECHATMESSAGE":
                            singleItem = true;
                            // Posts inputMessage to the chat; a null response gives a one-null
                            // list, and exceptions reach _CatchError.
                            ChatMessage cp = await graph.Chats[teamID_or_chatID].Messages.PostAsync(inputMessage);

                            message = cp;
                            if (message == null)
                                return new List<ChatMessage> { null };// Error
                            return new List<ChatMessage> { message };
                        case "GETREPLIESBYMESSAGEID":
                            singleItem = false;
                            // Reads the replies under one channel post, paged the same way as
                            // channel posts. The shared list is not reset in this case.
                            ChatMessageCollectionResponse? repliesPage = await graph.Teams[teamID_or_chatID].Channels[channelID].Messages[messageID].Replies.GetAsync();
                            messagesPage = repliesPage;
                            var iteratorReplies = PageIterator<ChatMessage, ChatMessageCollectionResponse>
                                .CreatePageIterator(
                                    graph,
                                    messagesPage!,
                                    (m) =>
                                    {
                                        if (!_HasValidContent(m))
                                            return false;
                                        message = DataConverter.Message_To_NormalizedMessage(m, messageID);
                                        if (message == null)
                                            return false;
                                        messages.Add(message);
                                        return true;
                                    }
                                );
                            try
                            {
                                await iteratorReplies.IterateAsync();
                            }
                            catch (Exception e)
                            {
                                if (_stopToIterate(e))
                                    continue;
                            }

                            errorInIteration = false;
                            while (iteratorReplies.State != PagingState.Complete)
                            {
                                try
                                {
                                    // The log line names the parent post as well as the team and
                                    // channel.
                                    SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving replies message '" + messageID + "' of team '" + teamID_or_chatID + "' and channel '" + channelID + "'");
                                    if (errorInIteration)
                                        Utils.Wait(1500);
                                    iteratorReplies.ResumeAsync().Wait();
                                }
                                catch (Exception e)
                                {
                                    if (_stopToIterate(e))
                                        break;
                                    errorInIteration = true;
                                }
                            }
                            return messages.OrderBy(m => m.CreatedDateTime).ToList();
                        // An unknown action leaves the switch. The break after the try then ends
                        // the loop without retrying, and the method returns the empty fallback
                        // list.
                        default:
                            break;
                    }
                }
                catch (Exception e)
                {
                    // _CatchError receives the attempt counter and the client by reference, so it
                    // may change how many attempts remain and replace graph before the next
                    // attempt.
                    _CatchError(e, ref i, "", ref graph);
                    continue;
                }
                // Reached only through the default case, since every other case returns or
                // continues.
                break;
            }

            // Reached after all attempts end without a return, or for an unknown action. A failed
            // create yields a list holding null, because singleItem was set before the post; a
            // failed read yields an empty list.
            return singleItem ? new List<ChatMessage> { null } : new List<ChatMessage>();
        }

        /// <summary>
        /// Decides whether a Graph message is kept. For example, a message whose body is
        /// "&lt;systemEventMessage/&gt;" and has no attachments returns false, while one with an
        /// empty body and one attachment returns true.
        /// </summary>
        private bool _HasValidContent(ChatMessage m)
        {
            bool _hasAttachments = m.Attachments != null && m.Attachments.Any();
            bool _hasContent = m.Body != null && m.Body.Content != null && m.Body.Content != "" && m.Body.Content != "<systemEventMessage/>";
            return _hasAttachments || _hasContent;
        }

        /// <summary>
        /// Maps each chat of userID to its members, blocking on ChatAction. Chats for which
        /// GetChatMembers returns no members are left out.
        /// </summary>
        public Dictionary<Microsoft.Graph.Models.Chat, List<ConversationMember>> GetUserChats(string userID)
        {
            List<Microsoft.Graph.Models.Chat> chats = ChatAction("GETBYUSERID", userID, null).Result;

            Dictionary<Microsoft.Graph.Models.Chat, List<ConversationMember>> chatsDict = new Dictionary<Microsoft.Graph.Models.Chat, List<ConversationMember>>();
            foreach (Microsoft.Graph.Models.Chat chat in chats)
            {
                List<ConversationMember> members = GetChatMembers(chat.Id);
                if (members.Any())
                {
                    // One-on-one chats take the current account's display name from StatusIniFile
                    // as their topic, and group or meeting chats without a topic use their ID. For
                    // example, a group chat whose topic was null becomes "" in ChatAction and then
                    // its ID here.
                    switch (chat.ChatType)
                    {
                        case ChatType.OneOnOne:
                            chat.Topic = StatusIniFile.PROGRESS_CurrentAccount.DisplayName;
                            break;
                        case ChatType.Group:
                        case ChatType.Meeting:
                            if (chat.Topic.IsNullOrEmpty()) chat.Topic = chat.Id;
                            break;
                    }
                    // Cleaned again because the values just assigned have not been through
                    // RemoveSpecialCharacters.
                    chat.Topic = Utility.RemoveSpecialCharacters(chat.Topic);
                    chatsDict.Add(chat, members);
                }
            }

            return chatsDict;
        }

        /// <summary>
        /// Sends chat as a PATCH to the chat with the same Id and returns element zero of
        /// ChatAction's result.
        /// </summary>
        public Microsoft.Graph.Models.Chat EditChats(Microsoft.Graph.Models.Chat chat)
        {
            ///https://learn.microsoft.com/en-us/graph/api/chat-update
            return ChatAction("EDIT", null, chat).Result[0];
        }

        /// <summary>
        /// Posts chat as a new chat and returns element zero of ChatAction's result.
        /// </summary>
        public Microsoft.Graph.Models.Chat CreateChat(Microsoft.Graph.Models.Chat chat)
        {
            ///https://learn.microsoft.com/en-us/graph/api/chat-post?
            return ChatAction("CREATE", null, chat).Result[0];
        }

        /// <summary>
        /// Chat counterpart of MessageAction, with the same retry loop, _CatchError handling and
        /// fallback lists.
        /// </summary>
        private async Task<List<Microsoft.Graph.Models.Chat>> ChatAction(string action, string userID, Microsoft.Graph.Models.Chat inputChat)
        {
            const int MAX_RETRIES = 2;
            Microsoft.Graph.Models.Chat chat;
            action = action.ToUpper();
            bool singleItem = false;

            // The attempt counter is passed by reference to _CatchError, so the number of attempts
            // can differ from MAX_RETRIES.
            for (int i = 0; i < MAX_RETRIES; i++)
            {
                try
                {
                    switch (action)
                    {
                        case "GETBYUSERID":
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving chats of user '" + userID + "'");
                            singleItem = false;
                            // Only the properties named in chatProps are requested.
                            ChatCollectionResponse? chatList = await graph.Users[userID].Chats.GetAsync((config) => {
                                config.QueryParameters.Select = chatProps;
                            });
                            List<Microsoft.Graph.Models.Chat> chats = new List<Microsoft.Graph.Models.Chat>();
                            var iterator = PageIterator<Microsoft.Graph.Models.Chat, ChatCollectionResponse>
                                .CreatePageIterator(
                                    graph,
                                    chatList!,
                                    (c) =>
                                    {
                                        // Each chat is copied into a new Chat holding only these
                                        // fields, with null dates replaced by DateTime.MinValue.
                                        // This callback always returns true, so the iterator never
                                        // pauses for filtering.
                                        chat = new Microsoft.Graph.Models.Chat
                                        {
                                            Id = c.Id,
                                            Topic = c.Topic,
                                            ChatType = c.ChatType,
                                            CreatedDateTime = c.CreatedDateTime == null ? DateTime.MinValue : c.CreatedDateTime.Value,
                                            LastUpdatedDateTime = c.LastUpdatedDateTime == null ? DateTime.MinValue : c.LastUpdatedDateTime.Value,
                                            LastMessagePreview = c.LastMessagePreview,
                                        };
                                        // A null topic becomes an empty string, so later code can
                                        // treat the topic as text.
                                        chat.Topic = chat.Topic == null? "" : Utility.RemoveSpecialCharacters(chat.Topic);
                                        chats.Add(chat);
                                        return true;
                                    }
                                );
                            try
                            {
                                await iterator.IterateAsync();
                            }
                            catch (Exception e)
                            {
                                // A stopping error moves to the next attempt; any other error
                                // falls through to resuming.
                                if (_stopToIterate(e))
                                    continue;
                            }

                            // Unlike the message reads, a failed resume here is retried without
                            // any delay.
                            while (iterator.State != PagingState.Complete)
                            {
                                try
                                {
                                    SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving chats of user '" + userID + "'");
                                    iterator.ResumeAsync().Wait();
                                }
                                catch (Exception e)
                                {
                                    if (_stopToIterate(e))
                                        break;
                                }
                            }

                            return chats;
                        case "EDIT":
                            // The chat's own Id picks the target, so inputChat must carry an Id.
                            Microsoft.Graph.Models.Chat c1 = await graph.Chats[inputChat.Id].PatchAsync(inputChat);
                            chat = c1;
                            if (chat == null)
                                return new List<Microsoft.Graph.Models.Chat> { null };// Error
                            return new List<Microsoft.Graph.Models.Chat> { chat };
                        case "CREATE":
                            // Creates the chat from inputChat; a null response gives a one-null
                            // list.
                            Microsoft.Graph.Models.Chat c = await graph.Chats.PostAsync(inputChat);
                            chat = c;
                            if (chat == null)
                                return new List<Microsoft.Graph.Models.Chat> { null };// Error
                            return new List<Microsoft.Graph.Models.Chat> { chat };
                        default:
                            break;
                    }
                }
                catch (Exception e)
                {
                    _CatchError(e, ref i, null, ref graph);
                    continue;
                }
                break;
            }

            return singleItem ? new List<Microsoft.Graph.Models.Chat> { null } : new List<Microsoft.Graph.Models.Chat>();
        }

        /// <summary>
        /// Name this manager reports for its platform.
        /// </summary>
        public override string GetName()
        {
            return "Graph";
        }

        /// <summary>
        /// Reports success as whether MemberAction returned at least one member for the team.
        /// </summary>
        internal bool SetMembersToTeam(string teamID, List<ConversationMember> members)
        {
            return MemberAction("SETTOTEAM", teamID, null, null, members).Result.Any();            
        }
        /// <summary>
        /// Returns whatever MemberAction returns for the channel.
        /// </summary>
        internal List<ConversationMember> SetMembersToChannel(string teamID, string channelID, List<ConversationMember> members)
        {
            return MemberAction("SETTOCHANNEL", teamID, channelID, null, members).Result;
        }
        /// <summary>
        /// Soft-deletes the channel posts whose subject begins with a fixed bracketed tag. It also
        /// soft-deletes every reply of every post, whether or not the post is tagged.
        /// </summary>
        internal void Clear(string teamID, string channelID)
        {
            List<ChatMessage>? messages = GetChannelMessages(teamID, channelID);
            foreach (var message in messages)
            {
                if (message.Subject != null && message.Subject.StartsWith("[Dana Miller]"))
                {
                    // The delete request is started without awaiting it, and the wait after each
                    // request spaces successive deletes.
                    graph.Teams[teamID].Channels[channelID].Messages[message.Id].SoftDelete.PostAsync();
                    Utils.Wait(500);
                }
                // Replies are read for every post, including one just deleted above.
                List<ChatMessage>? replies = GetMessageReplies(teamID, channelID, message.Id);
                foreach (ChatMessage reply in replies)
                {
                    graph.Teams[teamID].Channels[channelID].Messages[message.Id].Replies[reply.Id].SoftDelete.PostAsync();
                    Utils.Wait(500);
                }
            }
        }

        /// <summary>
        /// Creates a group with up to two attempts. It returns the group Graph sends back, or null
        /// when the attempts throw.
        /// </summary>
        internal Group? CreateGroup(Group newGroup)
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    newGroup = graph.Groups.PostAsync(newGroup).Result;
                    return newGroup;
                }
                catch (Exception e)
                {
                    // Because i is passed by reference, _CatchError may change how many attempts
                    // remain; no delay is added here.
                    _CatchError(e, ref i, null, ref graph);
                }
            }
            return null;
        }
    }
}
