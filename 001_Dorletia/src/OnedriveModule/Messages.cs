/*
 * Central catalog of the log and status texts used by the OneDrive module. Most step texts go
 * through buildMessage, which joins an optional status word, an attempt counter, the base text,
 * timing, an item count and an exception message with spaces. Each step usually has two overloads:
 * one takes a bool that maps to OK or Error, and one takes a ResultValue that defaults to Running.
 * Attempt counters show varglobal.maxAttempts as the upper bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph.Models.ODataErrors;

namespace Dorletia.OnedriveModule
{
    public class Messages
    {
        /// <summary>
        /// The Step_ fields are plain static strings that can be reassigned at run time. The =&gt;
        /// and get-only members further down are read-only.
        /// </summary>
        public static string Step_Authentication = "Authentication.";
        public static string Step_EditChannelMessage { get => "Editing channel message."; }
        public static string Step_GetUsers = "Retrieving users.";
        public static string Step_GetDrive = "Retrieving user's drive.";
        public static string Step_GetTenantID = "Retrieving tenant ID.";
        public static string Step_GetUserTeams = "Retrieving user's teams.";
        public static string Step_GetTeamChannels = "Retrieving team channels.";
        public static string Step_GetTeamMembers = "Retrieving team members.";
        public static string Step_GetChannelMessages = "Retrieving channel messages.";
        public static string Step_GetChannelMembers = "Retrieving channel members.";
        public static string Step_GetTeamsSharingChannel = "Retrieving teams sharing the current channel.";
        public static string Step_GetTeamMemberChats = "Retrieving team member chats.";
        public static string Step_GetChatMessages = "Retrieving chat messages.";
        public static string Step_GetChatMembers = "Retrieving chat members.";
        public static string Step_GetGroups = "Retrieving groups.";
        public static string Step_GetPostCollections = "Retrieving group posts.";
        public static string Step_GetPostAttachments = "Retrieving post attachments.";
        public static string Step_GetMessageAttachments = "Retrieving message attachments.";
        public static string Step_GetChannelMessageReplies = "Retrieving message replies.";

        /// <summary>
        /// Parts appear in this order: status word, attempt, base text, then either a duration or a
        /// start time, item count and exception text. For example, result OK with attempt 2 on
        /// "Creating file a.txt." gives "OK (Attempt 2/N) Creating file a.txt.", where N is
        /// varglobal.maxAttempts.
        /// </summary>
        public static string buildMessage(
            string baseMessage,
            ResultValue? result,
            int? attempt = null,
            string exceptionMessage = null,
            DateTime? beforeStart = null,
            DateTime? afterStart = null,
            int? nItems = null)
        {
            var builder = new List<string>();
            // Running and null add no status word, because neither is OK, Error or SomeWarnings.
            if (result == ResultValue.OK) builder.Add("OK");
            // SomeWarnings is reported as FAILED, the same as Error.
            if (result != null && result.ItemInList(ResultValue.Error, ResultValue.SomeWarnings)) builder.Add("FAILED");
            if (attempt != null) builder.Add($"(Attempt {attempt}/{varglobal.maxAttempts})");
            builder.Add(baseMessage);
            if (beforeStart != null && afterStart != null)
            {
                var timeSpan = (afterStart.Value - beforeStart.Value);
                // Picks the largest whole unit and truncates toward zero. A 90 s span has
                // TotalMinutes 1.5 and gives "Duration : 1 m"; 2.4 s gives "2 s"; 300 ms gives
                // "300 ms".
                if ((int)(timeSpan).TotalMinutes > 0) builder.Add($"Duration : {(int)timeSpan.TotalMinutes} m");
                else if ((int)(timeSpan).TotalSeconds > 0) builder.Add($"Duration : {(int)timeSpan.TotalSeconds} s");
                else builder.Add($"Duration : {(int)timeSpan.TotalMilliseconds} ms");
            }
            // With only a start time, the message shows when the step started instead of a
            // duration.
            if (beforeStart != null && afterStart == null) builder.Add("(Started at : " + beforeStart.Value.ToString("dd/MM/yyy HH:mm:ss") + ")");
            if (nItems != null) builder.Add($"N of items: {nItems}");
            // The exception starts on a new tab-indented line. Because Join adds a space first, a
            // space comes before the newline.
            if (exceptionMessage != null) builder.Add($"\n\t" + exceptionMessage);
            return string.Join(" ", builder);
        }

        /// <summary>
        /// Passing a bool selects this overload. Calling with only a path selects the ResultValue
        /// overload below, which gives Running and no status word.
        /// </summary>
        public static string Step_CreateFile(string path, bool result, DateTime? beforeStart = null, DateTime? afterStart = null, int? attempt = null, string exceptionMessage = null)
        {
            var finalResult = result ? ResultValue.OK : ResultValue.Error;
            return buildMessage("Creating file " + path + ".", finalResult, attempt, exceptionMessage, beforeStart, afterStart);
        }

        public static string Step_CreateFile(string path, ResultValue? result = ResultValue.Running, DateTime? beforeStart = null, DateTime? afterStart = null, int? attempt = null, string exceptionMessage = null)
        {
            return buildMessage("Creating file " + path + ".", result, attempt, exceptionMessage, beforeStart, afterStart);
        }

        public static string Step_CreateFolder(string path, bool result, int? attempt = null, string exceptionMessage = null)
        {
            var finalResult = result ? ResultValue.OK : ResultValue.Error;
            return buildMessage("Creating folder " + path + ".", finalResult, attempt, exceptionMessage);
        }

        public static string Step_CreateFolder(string path, ResultValue? result = ResultValue.Running, int? attempt = null, string exceptionMessage = null)
        {
            return buildMessage("Creating folder " + path + ".", result, attempt, exceptionMessage);
        }

        public static string Step_DeleteFile(string path, bool result, int? attempt = null, string exceptionMessage = null)
        {
            var finalResult = result ? ResultValue.OK : ResultValue.Error;
            return buildMessage("Deleting file " + path + ".", finalResult, attempt, exceptionMessage);
        }

        public static string Step_DeleteFile(string path, ResultValue? result = ResultValue.Running, int? attempt = null, string exceptionMessage = null)
        {
            return buildMessage("Deleting file " + path + ".", result, attempt, exceptionMessage);
        }

        public static string Step_DeleteFolder(string path, bool result, int? attempt = null, string exceptionMessage = null)
        {
            var finalResult = result ? ResultValue.OK : ResultValue.Error;
            return buildMessage("Deleting folder " + path + ".", finalResult, attempt, exceptionMessage);
        }

        public static string Step_DeleteFolder(string path, ResultValue? result = ResultValue.Running, int? attempt = null, string exceptionMessage = null)
        {
            return buildMessage("Deleting folder " + path + ".", result, attempt, exceptionMessage);
        }

        /// <summary>
        /// The entity type's enum name appears in parentheses after the path.
        /// </summary>
        public static string Step_SearchResource(string path, FileFolderEntityType type, ResultValue? result = ResultValue.Running, int? attempt = null, string exceptionMessage = null)
        {
            return buildMessage($"Search resource {path} ({type}).", result, attempt, exceptionMessage);
        }

        public static string Step_SearchFile(string path, ResultValue? result = ResultValue.Running, int? attempt = null, string exceptionMessage = null)
        {
            return buildMessage("Search file " + path + ".", result, attempt, exceptionMessage);
        }

        public static string Step_SearchFolder(string path, ResultValue? result = ResultValue.Running, int? attempt = null, string exceptionMessage = null)
        {
            return buildMessage("Search folder " + path + ".", result, attempt, exceptionMessage);
        }

        public static string Step_Download(string path, ResultValue? result = ResultValue.Running, DateTime? beforeStart = null, DateTime? afterStart = null, int? attempt = null, string exceptionMessage = null)
        {
            return buildMessage("Downloading file " + path + ".", result, attempt, exceptionMessage, beforeStart, afterStart);
        }

        /// <summary>
        /// Returned as is, without going through buildMessage, so it has no status word or attempt
        /// counter.
        /// </summary>
        public static string Step_GetSize(string path)
        {
            return "Retrieving file size " + path + ".";
        }

        public static string Step_GetResource(string path, ResultValue? result = ResultValue.Running, int? attempt = null, string exceptionMessage = null)
        {
            return buildMessage("Retrieving resource " + path + ".", result, attempt, exceptionMessage);
        }
        public static string Step_GetItems(string path, ResultValue? result = ResultValue.Running, int? attempt = null, string exceptionMessage = null)
        {
            return buildMessage("Retrieving items in path " + path + ".", result, attempt, exceptionMessage);
        }

        /// <summary>
        /// Plain text without buildMessage, like Step_GetSize and Step_IsAFile.
        /// </summary>
        public static string Step_HashCalculation(string path)
        {
            return "Calculating hash of file " + path + ".";
        }
        public static string Step_IsAFile(string path)
        {
            return "Checking if path " + path + " is a file";
        }
        public static string NetworkAuthentication_Failed(string networkPath)
        {
            return "Authentication to network " + networkPath + " failed.";
        }
        public static string Authentication_Failed(string exceptionMessage)
        {
            return "Authentication failed.\n\tMessage: " + exceptionMessage;
        }
        /// <summary>
        /// Uses the same "(Attempt x/max)" prefix that buildMessage produces.
        /// </summary>
        public static string Authentication_Failed(int attempt, string exceptionMessage)
        {
            return $"(Attempt {attempt}/{varglobal.maxAttempts}) Authentication failed.\n\tMessage: " + exceptionMessage;
        }
        public static string Authentication_Complete = "Authentication successful.";
        public static string File_NotFound(string path)
        {
            return "File " + path + " does not exist.";
        }
        public static string Folder_NotFound(string path)
        {
            return "Folder " + path + " does not exist.";
        }
        public static string Path_NotFound(string path)
        {
            return "Path " + path + " does not exist.";
        }
        internal static string File_AlreadyExists(string path)
        {
            return  "File " + path + " already exists." ;
        }
        public static string DownloadFile_Complete(string path)
        {
            return "Download of file " + path + " completed.";
        }

        /// <summary>
        /// The $ prefix has no placeholders here; the text is built by concatenation.
        /// </summary>
        public static string DownloadFile_Failed(string path, string exceptionMessage)
        {
            return $"Download of file " + path + " failed.\n\tMessage: " + exceptionMessage;
        }
        public static string DownloadFile_Failed(int attempt, string path, string exceptionMessage)
        {
            return $"(Attempt {attempt}/{varglobal.maxAttempts}) Download of file {path} failed.\n\tMessage: {exceptionMessage}";
        }
        public static string FileTooLarge(string path)
        {
            return "File " + path + " is too large to upload.";
        }
        public static string ImpossibleCreate(string path)
        {
            // The 256-character figure is fixed text in the message and is not checked here.
            return "Unable to create path " + path + ", as its length exceeds Windows limits (256 characters).";
        }
        internal static string Progress(long fileBytesTransferred, long fileTotalBytes, int percentDone)
        {
            // Ends with a newline, unlike the other messages.
            return $"*** {percentDone} % ( {fileBytesTransferred} / {fileTotalBytes} ) ***\n";
        }

        public static string Backup_First = "First backup started.";
        public static string Backup_MaximumCopiesReached = "The maximum number of copies has been reached.";
        internal static string CheckSpace_Failed(int attempt, string exceptionMessage)
        {
            return $"(Attempt {attempt}/{varglobal.maxAttempts}) Space check failed.\n\tMessage: " + exceptionMessage;
        }

        /// <summary>
        /// The prefix comes first and a dashed rule follows, marking the start or end of a run in
        /// the log.
        /// </summary>
        public static string Backup_Start(string prefix)
        {
            return $"{prefix} - START BACKUP --------------------------------------------------------------------------";
        }

        public static string Backup_End(string prefix)
        {
            return $"{prefix} - END BACKUP ------------------------------------------------------------------------------";
        }

        public static string Restore_Start(string prefix)
        {
            return $"{prefix} - START RESTORE --------------------------------------------------------------------------";
        }

        public static string Restore_End(string prefix)
        {
            return $"{prefix} - END RESTORE ------------------------------------------------------------------------------";
        }

        public static string UserNotFound(string userEmail)
        {
            return "The email " + userEmail + " does not belong to any user in the selected account.";
        }

        public static string DatabaseError(int attempt, string command, string exceptionMessage)
        {
            // Shows the attempt number without the maximum. The failed command and the exception
            // message each sit in a block set off by blank lines.
            return $"Attempt {attempt}. An error occurred during the following command:\n\n{command}\n\nMessage:\n\n{exceptionMessage}";
        }

        public static string NonExistentSite(string siteName)
        {
            return $"The site {siteName} does not exist.";
        }
        public static string NonExistentDocumentLibrary(string siteName, string libraryName)
        {
            return $"The library {libraryName} within the site {siteName} does not exist.";
        }
        public static string DriveNotFound(string email)
        {
            // A multi-line message: a first line, then numbered tab-indented steps to recover the
            // drive.
            return $"Unable to retrieve the drive of user '{email}'.\n" +
            $"Check if the user exists. If so:\n" +
            $"\t1 - Manually access their drive;\n\t" +
            $"2 - Wait a few minutes;\n\t" +
            $"3 - Retry the operation.";
        }

        /// <summary>
        /// These expression-bodied properties return the same text on each read and cannot be
        /// assigned.
        /// </summary>
        public static string GetArchive_Error => "An error occurred while retrieving the archive.";

        public static string CreateOldPST_Error => "Something went wrong while creating the old PST.";
        public static string ConnectionBlocked = "Connection blocked by a proxy.";

        public static string Client_Refreshed => "The client has been refreshed.";

        public static string NoAdminFound => "No administrator found.";

        public static string NoPublicFolders => "No public folders found.";
    }
}
