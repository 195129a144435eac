/*
 * Converts Teams message, team, channel and member data from Microsoft Graph into sections of an
 * ini file and back, and renders stored messages as HTML pages built from templates in the
 * utilityfiles folder next to the assembly. Graph messages are first cleaned by
 * Message_To_NormalizedMessage, which fixes IDs, strips body noise and turns attachment URLs into
 * relative paths. Message_To_IniFileSection then writes them, and the IniFile_To_* readers rebuild
 * ChatMessage objects from those sections. The HTML methods pass each message to Message_To_HTML
 * and _WriteAttachments. They read the shared StatusIniFile.PROGRESS_CurrentTeam,
 * PROGRESS_CurrentChannel and PROGRESS_CurrentAccount values, which must be set before rendering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using Microsoft.Graph.Models;
using System.Web;

/// <summary>
/// Functions to convert Graph data to string and vice versa
/// </summary>
namespace Dorletia.OnedriveModule.Registers
{
    /// <summary>
    /// Stateless helpers: every member is static, and any shared data comes from StatusIniFile.
    /// Lists inside ini values are joined with '|', and attachment and member sections are named by
    /// their own IDs, in the same file as the message sections.
    /// </summary>
    internal class DataConverter
    {
        /// <summary>
        /// Convert a channel messages collection to HTML page
        /// </summary>
        /// <param name="message_replies"> Collection with all channel messages: key -> post, value -> replies </param>
        /// <returns> The HTML page </returns>
        public static string ChannelMessages_To_HTML(Dictionary<ChatMessage, List<ChatMessage>> message_replies)
        {
            // The template is read as UTF-16 (Encoding.Unicode) on every call, so the file must be
            // saved in that encoding.
            var doc_template = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "utilityfiles", "PostsSectionTemplate.html"), Encoding.Unicode);
            string doc_cnt = "";

            // Each post and its replies are wrapped in one "post" div, with the post rendered
            // first and its replies in list order after it.
            foreach (var message_reply in message_replies)
            {
                doc_cnt += "<div class=\"post\">";

                doc_cnt += Message_To_HTML(message_reply.Key, true, false, false);

                foreach (var reply in message_reply.Value)
                {
                    doc_cnt += Message_To_HTML(reply, false, true, false);
                }

                doc_cnt += "</div>";
            }

            // The placeholders are replaced as plain text, and the names are not HTML-encoded.
            doc_template = doc_template
                .Replace("{{TEAMNAME}}", StatusIniFile.PROGRESS_CurrentTeam.DisplayName)
                .Replace("{{CHANNELNAME}}", StatusIniFile.PROGRESS_CurrentChannel.DisplayName)
                .Replace("{{POSTS}}", doc_cnt);

            return doc_template;
        }

        /// <summary>
        /// Convert a section of ini file in a channel messages collection
        /// </summary>
        /// <param name="iniPath">the path of the input ini_file</param>
        /// <returns>Dictionary with a channel messages collection</returns>
        public static Dictionary<ChatMessage, List<ChatMessage>> IniFile_To_ChannelMessages(string iniPath)
        {
            IniFile postsFile = new IniFile(iniPath, overwrite: true);

            // PostsIDs holds the post section names joined by '|', for example "p1|p2".
            string[] messagesIDs = postsFile.IniReadValue("Posts", "PostsIDs").Split('|');

            // Splitting an empty value yields one empty element, which is treated as "no posts"
            // and gives an empty dictionary.
            if (messagesIDs.Length == 1 && messagesIDs[0].IsNullOrEmpty())
                return new Dictionary<ChatMessage, List<ChatMessage>>();

            Dictionary<ChatMessage, List<ChatMessage>> message_replies = new Dictionary<ChatMessage, List<ChatMessage>>();

            foreach (var id in messagesIDs)
            {
                // The same section reader handles posts and replies, so each reply ID must also
                // name a section in the same file.
                ChatMessage post = IniFileSection_To_ChannelMessage(postsFile, id);
                var repliesIds = postsFile.IniReadValue(id, "Replies").Split('|');

                // An empty Replies value gives the post an empty list instead of a missing key, so
                // callers can iterate every value.
                if (!repliesIds.Any() || repliesIds[0].IsNullOrEmpty())
                    message_replies.Add(post, new List<ChatMessage>());
                else
                    message_replies.Add(post, repliesIds.Select(idReply => IniFileSection_To_ChannelMessage(postsFile, idReply)).ToList());
            }

            return message_replies;
        }

        /// <summary>
        /// Rebuilds one message from a section written by Message_To_IniFileSection, and is also
        /// used for chat sections. The body type is always set to HTML, whatever was stored under
        /// BodyType.
        /// </summary>
        private static ChatMessage IniFileSection_To_ChannelMessage(IniFile iniFile, string sectionName)
        {
            var message = new ChatMessage();

            // From is stored as "userId|displayName", for example "abc|Ann" gives Id "abc" and
            // DisplayName "Ann". A value without '|' gets an empty display name.
            var from = iniFile.IniReadValue(sectionName, "From").Split('|');
            message.Id = iniFile.IniReadValue(sectionName, "ID");
            message.From = new ChatMessageFromIdentitySet { User = new Identity { Id = from[0], DisplayName = from.Length > 1 ? from[1] : "" } };
            message.Subject = iniFile.IniReadValue(sectionName, "Subject");
            message.Body = new ItemBody { Content = iniFile.IniReadValue(sectionName, "Body"), ContentType = BodyType.Html };
            // When CreatedAt is missing, the default is DateTimeOffset.MinValue formatted as
            // "00010101000000", which parses back to the minimum value. The exact format must
            // match the one used when writing.
            message.CreatedDateTime = DateTimeOffset.ParseExact(iniFile.IniReadValue(sectionName, "CreatedAt", DateTimeOffset.MinValue.ToString("yyyyMMddHHmmss")), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            message.LastModifiedDateTime = DateTimeOffset.ParseExact(iniFile.IniReadValue(sectionName, "ModifiedAt", DateTimeOffset.MinValue.ToString("yyyyMMddHHmmss")), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);

            var attachmentsIds = iniFile.IniReadValue(sectionName, "Attachments");
            // Attachments is always a non-null list, so the renderers and IniFile_To_ChatMessages
            // can call Any() and foreach on it without a check.
            message.Attachments = new List<ChatMessageAttachment>();

            // An empty Attachments value means the message has none. This also covers a message
            // whose only attachments were adaptive cards that were skipped when writing.
            if (attachmentsIds == "")
                return message;

            // Each attachment ID names its own section holding Name, Content, ContentType and URL.
            // Content is normalized again on read.
            foreach (var id in attachmentsIds.Split('|'))
            {
                message.Attachments.Add(new ChatMessageAttachment
                {
                    Id = id,
                    Name = iniFile.IniReadValue(id, "Name"),
                    Content = _NormalizeBody(iniFile.IniReadValue(id, "Content")),
                    ContentType = iniFile.IniReadValue(id, "ContentType"),
                    ContentUrl = iniFile.IniReadValue(id, "URL"),
                });
            }

            return message;
        }

        /// <summary>
        /// Converts a messages list to an HTML page
        /// </summary>
        /// <param name="messages">The list of the chat messages</param>
        /// <param name="receiverDisplayName">Chat receiver name</param>
        /// <returns>The HTML page</returns>
        public static string ChatMessages_To_HTML(List<ChatMessage> messages, string receiverDisplayName)
        {
            // Uses the same assembly-relative utilityfiles folder and UTF-16 encoding as the
            // channel template.
            var doc_template = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "utilityfiles", "ChatTemplate.html"), Encoding.Unicode);
            string doc_body = "";

            foreach (var message in messages)
            {
                // Every message is rendered in chat mode, so the sender or receiver side is chosen
                // by comparing each author with the current account.
                doc_body += Message_To_HTML(message, false, false, true);
            }

            doc_template = doc_template
                .Replace("{{FROM}}", StatusIniFile.PROGRESS_CurrentAccount.DisplayName)
                .Replace("{{TO}}", receiverDisplayName)
                .Replace("{{MESSAGES}}", doc_body);

            return doc_template;
        }

        /// <summary>
        /// Convert a section of ini file in a chat messages
        /// </summary>
        /// <param name="iniPath">the path of the input ini_file</param>
        /// <param name="attachmentsPath">The path of the output attachments directory</param>
        /// <returns>List with the chat messages</returns>
        public static List<ChatMessage> IniFile_To_ChatMessages(string iniPath, out string attachmentsPath)
        {
            // Chat files use sections MESSAGE_0 to MESSAGE_{NMessages-1} instead of an ID list.
            IniFile chatFile = new IniFile(iniPath, overwrite: true);

            // A missing NMessages defaults to "0", which gives an empty list and leaves
            // attachmentsPath null.
            int nMessages = Int32.Parse(chatFile.IniReadValue("Chat", "NMessages", "0"));

            var chatMessages = new List<ChatMessage>();
            attachmentsPath = null;

            for (int i = 0; i < nMessages; i++)
            {
                var message = IniFileSection_To_ChannelMessage(chatFile, $"MESSAGE_{i}");

                // The attachments folder is taken from the parent of the first attachment Name
                // found. For a normalized Name such as "Chat Files/a.docx", this is the parent
                // that PathManager.GetParent returns. Later attachments do not change it.
                if (message.Attachments.Any() && attachmentsPath == null)
                    attachmentsPath = PathManager.GetParent(message.Attachments[0].Name);

                chatMessages.Add(message);
            }

            return chatMessages;
        }

        /// <summary>
        /// Converts a message to a section of an ini file
        /// </summary>
        /// <param name="iniFile">Ini file to which the message is written</param>
        /// <param name="sectionName">Section to write on the file, will be the message ID</param>
        /// <param name="message">Message to convert</param>
        public static void Message_To_IniFileSection(IniFile iniFile, string sectionName, ChatMessage message)
        {
            // Writes the message section that IniFileSection_To_ChannelMessage reads back. Dates
            // use the same "yyyyMMddHHmmss" format the reader parses.
            iniFile.IniWriteValue(sectionName, "ID", message.Id);
            // A missing sender or user is stored as an empty string. On read, this gives a user
            // with an empty Id and an empty name.
            iniFile.IniWriteValue(sectionName, "From",
                (message.From == null) ? "" :
                (message.From.User == null) ? "" :
                (message.From.User.Id + "|" + message.From.User.DisplayName));
            iniFile.IniWriteValue(sectionName, "Subject", message.Subject == null ? "" : message.Subject);
            iniFile.IniWriteValue(sectionName, "Body", (message.Body == null || message.Body.Content == null) ? "" : _NormalizeBody(message.Body.Content));
            // BodyType stores the enum's numeric value, or "0" when none is set.
            iniFile.IniWriteValue(sectionName, "BodyType", !message.Body.ContentType.HasValue ? "0" : ((int)message.Body.ContentType.Value).ToString());
            iniFile.IniWriteValue(sectionName, "CreatedAt", message.CreatedDateTime.Value.ToString("yyyyMMddHHmmss"));
            iniFile.IniWriteValue(sectionName, "ModifiedAt", message.LastModifiedDateTime.Value.ToString("yyyyMMddHHmmss"));

            // With no attachments, the section gets no Attachments key at all.
            if (!message.Attachments.Any())
                return;

            var attachmentsIDs = new List<string>();

            foreach (var attachment in message.Attachments)
            {
                // Adaptive card attachments are not persisted: they get no section and their IDs
                // are left out of the list.
                if (attachment.ContentType == "application/vnd.microsoft.card.adaptive")
                    continue;

                attachmentsIDs.Add(attachment.Id);
                // Each attachment gets its own section named by its ID. Two messages that share an
                // attachment ID therefore write to the same section.
                iniFile.IniWriteValue(attachment.Id, "ID", attachment.Id);
                iniFile.IniWriteValue(attachment.Id, "Name", attachment.Name ?? "");
                iniFile.IniWriteValue(attachment.Id, "Content", _NormalizeBody(attachment.Content));
                iniFile.IniWriteValue(attachment.Id, "ContentType", attachment.ContentType);
                iniFile.IniWriteValue(attachment.Id, "URL", attachment.ContentUrl);
            }

            // The ID list is written last, after every kept attachment section exists. If all
            // attachments were cards, this is an empty string.
            iniFile.IniWriteValue(sectionName, "Attachments", string.Join("|", attachmentsIDs));
        }

        /// <summary>
        /// Transform a message object from Graph to a message object in the platform, this function is made because the message receives
        /// differently if the message is a channel message or a chat message
        /// </summary>
        /// <param name="inputMessage">Message object received from Graph</param>
        /// <param name="postID">The ID of the message if is a reply</param>
        /// <param name="isChatMessage">True if is a chat message, false if is a post or a reply</param>
        /// <returns>Normalized message object</returns>
        public static ChatMessage Message_To_NormalizedMessage(ChatMessage inputMessage, string postID = null, bool isChatMessage = false)
        {
            // Builds a new message instead of editing the Graph object. Only ID, chat ID, sender,
            // subject, body, dates and attachments are copied.
            var message = new ChatMessage();

            // Replies get a composite ID "postID?replyID", for example post "10" and reply "12"
            // give "10?12". This keeps reply sections distinct from post sections in the same ini
            // file.
            message.Id = postID.IsNullOrEmpty() ? inputMessage.Id : postID + "?" + inputMessage.Id;
            message.ChatId = inputMessage.ChatId ?? "";
            message.From = inputMessage.From;
            message.Subject = inputMessage.Subject ?? "";
            message.Body = new ItemBody { Content = (inputMessage.Body == null || inputMessage.Body.Content == null) ? "" : _NormalizeBody(inputMessage.Body.Content), ContentType = BodyType.Html };
            // A missing creation time becomes DateTime.MinValue, and a missing modified time falls
            // back to the creation time. This means both dates are set, and
            // Message_To_IniFileSection and Message_To_HTML read them through .Value.
            message.CreatedDateTime = inputMessage.CreatedDateTime ?? DateTime.MinValue;
            message.LastModifiedDateTime = inputMessage.LastModifiedDateTime ?? message.CreatedDateTime;
            message.Attachments = new List<ChatMessageAttachment>();

            if (inputMessage.Attachments == null || !inputMessage.Attachments.Any())
                return message;

            foreach (var attachment in inputMessage.Attachments)
            {
                // Attachments with an empty content type or any type other than adaptive cards are
                // kept. Ones without a ContentUrl are dropped.
                if (attachment.ContentType.IsNullOrEmpty() || attachment.ContentType != "application/vnd.microsoft.card.adaptive")
                {
                    if (attachment.ContentUrl != null)
                    {
                        // The URL is cut just after the marker: "/Documents/" is 11 characters and
                        // "/sites/" is 7. For a chat, ".../Documents/Chat Files/a%20b.docx"
                        // becomes "Chat Files/a%20b.docx". For a channel, ".../sites/Team/Shared
                        // Documents/x.docx" becomes "Team/Shared Documents/x.docx".
                        int normalizedIndex = (isChatMessage ? attachment.ContentUrl.IndexOf("/Documents/") + 11 : attachment.ContentUrl.IndexOf("/sites/") + 7);
                        string normalizedURL = attachment.ContentUrl.Substring(normalizedIndex);

                        // Channel paths are rewritten to use "/Documents/", so "Team/Shared
                        // Documents/x.docx" becomes "Team/Documents/x.docx".
                        if (!isChatMessage)
                            normalizedURL = normalizedURL.Replace("/Shared Documents/", "/Documents/");

                        // URL decoding turns escapes into plain characters, so "a%20b.docx"
                        // becomes "a b.docx". The decoded path is stored in Name, which
                        // _WriteAttachments and IniFile_To_ChatMessages use as a drive path.
                        normalizedURL = HttpUtility.UrlDecode(normalizedURL);

                        message.Attachments.Add(new ChatMessageAttachment
                        {
                            Id = attachment.Id,
                            Name = normalizedURL,
                            Content = attachment.Content.IsNullOrEmpty() ? "" : attachment.Content,
                            ContentType = attachment.ContentType,
                            ContentUrl = attachment.ContentUrl,
                        });
                    }
                }
            }

            // A message with no body text left after normalization and no kept attachments yields
            // null, and callers must skip it.
            if (message.Body.Content == "" && !message.Attachments.Any())
                return null;

            return message;
        }

        /// <summary>
        /// Renders one message as an HTML fragment. Exactly one mode flag should be true: post,
        /// post reply or chat message. If none is true, it returns null. Sender name, subject and
        /// body are inserted without encoding, since the body is already HTML.
        /// </summary>
        private static string Message_To_HTML(ChatMessage message, bool isPost, bool isPostReply, bool isChatMessage)
        {
            // The shown time is the last-modified time, converted to local time. For example, "Mon
            // 05/02/2024 14:03:09"; the day name follows the current culture.
            string doc_body, creationTime = message.LastModifiedDateTime.Value.DateTime.ToLocalTime().ToString("ddd dd/MM/yyyy HH:mm:ss");

            // A post shows a header with author and time, then the subject as h2, the body and its
            // attachments inside "post-content".
            if (isPost)
            {
                doc_body = "<div class=\"post-header\"><span class=\"rect\">&nbsp;</span><span class=\"nomeutentepost\">" + message.From.User.DisplayName +
                    "&nbsp;</span> <span class=\"dataora\">" + creationTime + "</span></div>";

                doc_body += "<div class=\"post-content\">";

                doc_body += "<h2>" + message.Subject + "</h2>";
                doc_body += "<div>" + message.Body.Content + "</div>";
                foreach (var a in message.Attachments)
                    doc_body += _WriteAttachments(a);

                doc_body += "</div>";

                return doc_body;
            }
            else if (isPostReply)
            {
                // A reply is a "comment" div with its own header and content.
                // ChannelMessages_To_HTML places it after the post inside the same "post" div.
                doc_body = "<div class=\"comment\">";

                doc_body += "<div class=\"comment-header\"><span class=\"rect\">&nbsp;</span><span class=\"nomeutenterisposta\">" + message.From.User.DisplayName +
                    "&nbsp;</span> <span class=\"dataora\">" + creationTime + "</span></div>";

                doc_body += "<div class=\"comment-content\">" + message.Body.Content + "</div>";
                foreach (var a in message.Attachments)
                    doc_body += _WriteAttachments(a);

                doc_body += "</div>";

                return doc_body;
            }
            else if (isChatMessage)
            {
                doc_body = "";

                // Messages written by the current account get the "sender" class and all others
                // get "receiver", which the chat template can style as the two sides of the
                // conversation.
                if (message.From.User.Id == StatusIniFile.PROGRESS_CurrentAccount.Id)
                    doc_body += "<div class=\"sender\">";
                else
                    doc_body += "<div class=\"receiver\">";

                doc_body += "<div class=\"message-header\"><span class=\"nomeutente\">" + message.From.User.DisplayName +
                    "&nbsp;</span> <span>" + creationTime + "</span></div>";

                doc_body += "<div class=\"message-content\">";
                doc_body += "<div>" + message.Body.Content + "</div>";
                foreach (var a in message.Attachments)
                    doc_body += _WriteAttachments(a);

                // Closes both the message-content div and the outer sender or receiver div.
                doc_body += "</div></div>";

                return doc_body;
            }

        return null;
        }

        /// <summary>
        /// Builds one paragraph for an attachment: an embedded icon plus the file name, linked to
        /// the parent of the drive item's url when the item is found.
        /// </summary>
        private static string _WriteAttachments(ChatMessageAttachment attachment)
        {
            // The icon file is read and Base64-encoded on every call, and inlined as a data URI so
            // the page needs no separate image file.
            var iconImgBytes = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "utilityfiles", "attachments_icon.jpg"));
            string iconImg = Convert.ToBase64String(iconImgBytes);
            string img = "<img src=\"data:image/png;base64," + iconImg + "\" class=\"attIcon\">";
            // The lookup uses the normalized path in Name. It searches chat storage when no
            // current team is set, and channel storage otherwise.
            var attachmentOnDrive = Utils.Get(attachment.Name, StatusIniFile.PROGRESS_CurrentTeam == null ? FileFolderEntityType.Chat : FileFolderEntityType.Channel);
            // The displayed name is the last path segment, for example "Team/Documents/x.docx"
            // shows "x.docx".
            var name = attachment.Name.Split('/').Last();

            // When the lookup returns null, the name is still shown, but without a link and with a
            // "Not found" tooltip.
            if (attachmentOnDrive == null)
                return $"<p title=\"Not found\">{img}{name}</p>";
            else
                return $"<p>{img}<a href=\"{PathManager.GetParent(attachmentOnDrive.url)}\" target=\"_blank\">{name}</a> (open with right mouse click)</p>";
        }

        /// <summary>
        /// Cleans an HTML body for storage and rendering. It flattens whitespace to &lt;br&gt;,
        /// removes inline attachment tags and hosted-content elements, and collapses repeated
        /// breaks. A null body becomes an empty string.
        /// </summary>
        private static string _NormalizeBody(string body)
        {
            if (body == null)
                return "";

            // The replacements repeat until none of the patterns remain, because one pass can
            // create new matches. For example, "a\n\nb" becomes "a<br><br>b" and then "a<br>b".
            // Runs of spaces shrink to single spaces, and &nbsp; is removed completely.
            while (body.Contains("\t") || body.Contains("\n") || body.Contains("\r") || body.Contains(" alt=\"??\"") || body.Contains("  ") || body.Contains("<p>&nbsp;</p>") || body.Contains("&nbsp;") || body.Contains("<br><br>"))
            {
                body = body
                .Replace("\t", "")
                .Replace("\n", "<br>")
                .Replace("\r", "<br>")
                .Replace(" alt=\"??\"", "")
                .Replace("  ", " ")
                .Replace("<p>&nbsp;</p>", "<br>")
                .Replace("&nbsp;", "")
                .Replace("<br><br>", "<br>");
            }

            // Each "<attachment ...>...</attachment>" block is removed, including the 13-character
            // closing tag. The search starts again from the beginning after every removal.
            while (body.Contains("<attachment"))
            {
                int start = body.IndexOf("<attachment");
                int end = body.IndexOf("</attachment>", start) + 13;
                body = body.Remove(start, end - start);
            }

            // Each element that references "/hostedContents/" is removed. The code walks back to
            // the nearest '<' and then removes up to and including the next "</span>" (7
            // characters).
            while (body.Contains("/hostedContents/"))
            {
                int start = body.IndexOf("/hostedContents/");
                while (body.ElementAt(start) != '<')
                {
                    start--;
                }
                int end = body.IndexOf("</span>", start);
                // When there is no "</span>" after the tag, only the tag itself is removed, up to
                // and including its '>'.
                if (end == -1)
                {
                    end = body.IndexOf(">", start);
                    body = body.Remove(start, end - start + 1);
                    continue;
                }
                body = body.Remove(start, end - start + 7);
            }

            // Passing an empty character array to TrimStart and TrimEnd trims whitespace from both
            // ends.
            body = body.TrimStart(Array.Empty<char>()).TrimEnd(Array.Empty<char>());

            // A second collapse pass, because the removals above can leave adjacent breaks or a
            // lone break between closing divs.
            while (body.Contains("<br><br>") || body.Contains("</div><br></div>"))
            {
                body = body
                    .Replace("<br><br>", "<br>")
                    .Replace("</div><br></div>", "</div></div>");
            }

            // A single trailing "<br>" (4 characters) is dropped, so "text<br>" becomes "text".
            if (body.EndsWith("<br>"))
                body = body.Remove(body.Length - 4, 4);

            return body;
        }

        /// <summary>
        /// Converts a team object to a section of an ini file
        /// </summary>
        /// <param name="postsIni">Ini file to which the team is written</param>
        /// <param name="team">Team to convert</param>
        public static void Team_To_PostsIniFileSection(IniFile postsIni, Team team, GraphManager graph)
        {
            // Writes the team to the fixed TEAM_INFO section and then writes one section per
            // member, named by the member ID.
            postsIni.IniWriteValue("TEAM_INFO", "ID", team.Id);
            postsIni.IniWriteValue("TEAM_INFO", "Name", team.DisplayName);
            postsIni.IniWriteValue("TEAM_INFO", "Description", team.Description);

            // A missing visibility is stored as "1". PostsIniFileSection_To_Team uses the same
            // default when the key is absent.
            if (!team.Visibility.HasValue)
                postsIni.IniWriteValue("TEAM_INFO", "Visibility", "1");
            else
                postsIni.IniWriteValue("TEAM_INFO", "Visibility", ((int)team.Visibility.Value).ToString());

            // Members come from a live Graph call, so writing a team needs network access through
            // the given GraphManager.
            var teamMembers = graph.GetTeamMembers(team.Id);
            postsIni.IniWriteValue("TEAM_INFO", "MembersIDs", string.Join("|", teamMembers.Select(m => m.Id)));

            Members_To_PostsIniFileSection(postsIni, teamMembers);
        }

        /// <summary>
        /// Converts a section of an ini file into a Graph Team object
        /// </summary>
        /// <param name="postsIni">Ini file with team info</param>
        /// <returns>The converted team</returns>
        public static Team PostsIniFileSection_To_Team(IniFile postsIni)
        {
            // Empty entries are filtered out, so an empty MembersIDs value gives a team with no
            // members.
            var membersIDs = postsIni.IniReadValue("TEAM_INFO", "MembersIDs").Split('|').Where(m => !m.IsNullOrEmpty());
            var members = PostsIniFileSection_To_Members(postsIni, membersIDs);

            var team = new Microsoft.Graph.Models.Team
            {
                DisplayName = postsIni.IniReadValue("TEAM_INFO", "Name"),
                Description = postsIni.IniReadValue("TEAM_INFO", "Description"),
                Visibility = (TeamVisibilityType)int.Parse(postsIni.IniReadValue("TEAM_INFO", "Visibility", "1")),
                Members = members,
                AdditionalData = new Dictionary<string, object>
                {
                    {
                        "template@odata.bind",
                        "https://graph.microsoft.com/v1.0/teamsTemplates('standard')"
                    }
                }
            };

            return team;
        }

        /// <summary>
        /// Converts a channel object to a section of an ini file
        /// </summary>
        /// <param name="postsIni">Ini file to which the channel is written</param>
        /// <param name="channel">Channel to convert</param>
        public static void Channel_To_PostsIniFileSection(IniFile postsIni, string teamID, Channel channel, GraphManager graph)
        {
            // Same layout as the team writer, but in the CHANNEL_INFO section. Channel members
            // also go into sections named by their own IDs.
            postsIni.IniWriteValue("CHANNEL_INFO", "ID", channel.Id);
            postsIni.IniWriteValue("CHANNEL_INFO", "Name", channel.DisplayName);
            postsIni.IniWriteValue("CHANNEL_INFO", "Description", channel.Description);
            // MembershipType is read through .Value, so the channel object must have it set.
            postsIni.IniWriteValue("CHANNEL_INFO", "Type", ((int)channel.MembershipType.Value).ToString());

            var channelMembers = graph.GetChannelMembers(teamID, channel.Id);
            postsIni.IniWriteValue("CHANNEL_INFO", "MembersIDs", string.Join("|", channelMembers.Select(m => m.Id)));

            Members_To_PostsIniFileSection(postsIni, channelMembers);
        }

        /// <summary>
        /// Converts a section of an ini file into a Graph Channel object
        /// </summary>
        /// <param name="postsIni">Ini file with channel info</param>
        /// <returns>The converted channel</returns>
        public static Channel PostsIniFileSection_To_Channel(IniFile postsIni)
        {
            // A missing Type defaults to "0". The new channel has no ID, so the object is shaped
            // for creation.
            var rChannel = new Channel
            {
                DisplayName = postsIni.IniReadValue("CHANNEL_INFO", "Name"),
                Description = postsIni.IniReadValue("CHANNEL_INFO", "Description"),
                MembershipType = (ChannelMembershipType)int.Parse(postsIni.IniReadValue("CHANNEL_INFO", "Type", "0")),
                Members = PostsIniFileSection_To_Members(postsIni, postsIni.IniReadValue("CHANNEL_INFO", "MembersIDs").Split('|').Where(m => !m.IsNullOrEmpty()))
            };

            return rChannel;
        }

        /// <summary>
        /// Writes one section per member. The UserID and Email values assume each member is an
        /// AadUserConversationMember, and Roles are joined with '|'.
        /// </summary>
        private static void Members_To_PostsIniFileSection(IniFile postsIni, List<ConversationMember> members)
        {
            foreach (var m in members)
            {
                postsIni.IniWriteValue(m.Id, "MemberID", m.Id);
                postsIni.IniWriteValue(m.Id, "UserID", (m as AadUserConversationMember).UserId);
                postsIni.IniWriteValue(m.Id, "DisplayName", m.DisplayName);
                postsIni.IniWriteValue(m.Id, "Email", (m as AadUserConversationMember).Email);
                postsIni.IniWriteValue(m.Id, "Roles", string.Join("|", m.Roles));
            }
        }

        private static List<ConversationMember> PostsIniFileSection_To_Members(IniFile postsIni, IEnumerable<string> membersIDs)
        {
            List<ConversationMember> members = new List<ConversationMember>();

            foreach (var id in membersIDs)
            {
                var uid = postsIni.IniReadValue(id, "UserID");

                members.Add(new AadUserConversationMember
                {
                    DisplayName = postsIni.IniReadValue(id, "DisplayName"),
                    UserId = uid,
                    Email = postsIni.IniReadValue(id, "Email"),
                    OdataType = "#microsoft.graph.aadUserConversationMember",
                    Roles = postsIni.IniReadValue(id, "Roles").Split('|').Where(r => !r.IsNullOrEmpty()).ToList(),
                    AdditionalData = new Dictionary<string, object>
                    {
                        { "user@odata.bind", $"https://graph.microsoft.com/v1.0/users('{uid}')" }
                    }
                });
            }

            return members;
        }

        /// <summary>
        /// Builds a Microsoft 365 group for the site section named siteID. The user ID found in the
        /// SITES entry becomes the only owner, and that user's section also lists the members.
        /// </summary>
        internal static Microsoft.Graph.Models.Group IniFileSection_To_Group(IniFile ibiFile, string siteID, out string userID)
        {
            Microsoft.Graph.Models.Group office365Group = new Microsoft.Graph.Models.Group
            {
                // Required. Name to display in the address book for the group.
                DisplayName = ibiFile.IniReadValue(siteID, "Name"),
                // Optional
                Description = ibiFile.IniReadValue(siteID, "Description"),
                // Required. Set to true for Office 365 group.
                MailEnabled = true,
                // Required. The mail alias for the group, unique in the organization.
                MailNickname = ibiFile.IniReadValue(siteID, "Name").ToLower().Replace(" ", ""),
                // Required. Set to false for Office 365 group.
                SecurityEnabled = false
            };

            // The SITES value for this site is split on '|', and its second field is taken as the
            // owner's user ID. For example, "x|u1" gives "u1".
            userID = (ibiFile.IniReadValue("SITES", siteID)).Split('|')[1];

            // Add the owner. Currently, only one owner
            // can be added when the group is provisioned.
            office365Group.AdditionalData.Add("owners@odata.bind", new List<string>()
            {
                // The ID for the user.
                "https://graph.microsoft.com/v1.0/users/" + userID
            });

            List<string> membersIDs = new List<string>();

            // Member IDs are read from the owner's section. The owner and empty entries are
            // skipped, so the owner is not listed again as a member.
            foreach (var m in ibiFile.IniReadValue(userID, "MembersIDs").Split('|'))
            {
                if (m == userID || m.IsNullOrEmpty()) continue;

                membersIDs.Add("https://graph.microsoft.com/v1.0/users/" + m);
            }
            // Add members. This is optional.
            office365Group.AdditionalData.Add("members@odata.bind", membersIDs);

            return office365Group;
        }
    }
}
