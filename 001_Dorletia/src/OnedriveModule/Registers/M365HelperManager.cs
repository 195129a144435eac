/*
 * Keeps a local cache of Microsoft 365 lookups in the key/value sections of the shared
 * varglobal.M365Helper store. It records Exchange account types and impersonation addresses, user
 * id/email/name cross-references, SharePoint site and Teams channel details, calendar start times,
 * real Exchange item types, excluded items and a message limit. Each Add/Get pair writes and reads
 * the same section and key, often as '|'-joined fields that the reader splits by position. So a
 * change to any stored layout must be made on both sides.
 */
using Dorletia.OnedriveModule;
using Dorletia.OnedriveModule.Managers.PlatformManagers;
using Dorletia.OnedriveModule.Model;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorletia.OnedriveModule.Registers
{
    class M365HelperManager
    {
        /// <summary>
        /// A missing key yields the cast of -1. Text that does not parse as an integer yields
        /// Unknown.
        /// </summary>
        public static ExchangeAccountType GetExchangeAccountType(string email)
        {
                try
                {
                    return (ExchangeAccountType)int.Parse(varglobal.M365Helper.IniReadValue("EXCHANGE365_EMAIL_ACCOUNTTYPE", email, (-1).ToString()));
                }
                catch
                {
                    return ExchangeAccountType.Unknown;
                }
        }

        /// <summary>
        /// Returns an empty string when no impersonation address was stored for this email.
        /// </summary>
        public static string GetEmailForImpersonation(string email)
        {
            string customImpersonationEmail = varglobal.M365Helper.IniReadValue("EXCHANGE365_EMAIL_IMPERSONATION", email, "");
            return customImpersonationEmail;
        }

        /// <summary>
        /// A stored, non-Unknown type returns a pair at once, with no Graph call. Otherwise the
        /// user must be found through Graph, or the result is null.
        /// </summary>
        public static Exchange365Pair GetPair(string email, GraphManager graph)
        {
            string sEmailToImpersonate = M365HelperManager.GetEmailForImpersonation(email);
            ExchangeAccountType type = M365HelperManager.GetExchangeAccountType(email);
            if (type != ExchangeAccountType.Unknown)
            {
                return new Exchange365Pair(email, sEmailToImpersonate, type);
            }

            if (graph == null)
            {
                return null;
            }

            var user = graph.GetUserByIDorEmail(email, PlatformType.Exchange365);
            if (user == null)
            {
                return null;
            }

            // The type is read again after the lookup. If nothing wrote it in the meantime, the
            // returned pair carries Unknown.
            type = M365HelperManager.GetExchangeAccountType(email);

            return new Exchange365Pair(email, sEmailToImpersonate, type);
        }


        /// <summary>
        /// Writes the same two entries that GetPair reads back. Group accounts also stamp
        /// STATUS/LastWrite with the local time as fourteen digits.
        /// </summary>
        public static void AddPair(Exchange365Pair pair)
        {
            varglobal.M365Helper.IniWriteValue("EXCHANGE365_EMAIL_ACCOUNTTYPE", pair.email, $"{(int)pair.accountType}");
            varglobal.M365Helper.IniWriteValue("EXCHANGE365_EMAIL_IMPERSONATION", pair.email, pair.emailToImpersonate);

            if (pair.accountType == ExchangeAccountType.Group)
            {
                varglobal.M365Helper.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
            }
        }

        /// <summary>
        /// Same writes as the pair overload, taking the three fields directly.
        /// </summary>
        public static void AddPair(string email, string emailToImpersonate, ExchangeAccountType accountType)
        {
            varglobal.M365Helper.IniWriteValue("EXCHANGE365_EMAIL_ACCOUNTTYPE", email, $"{(int)accountType}");
            varglobal.M365Helper.IniWriteValue("EXCHANGE365_EMAIL_IMPERSONATION", email, emailToImpersonate);

            if (accountType == ExchangeAccountType.Group)
            {
                varglobal.M365Helper.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
            }
        }

        public static void AddUser(User user, ExchangeAccountType exchangeAccountType)
        {
            // The id-to-email entry marks a user as already cached. Once it is non-empty, later
            // calls change nothing, including the account type.
            if (varglobal.M365Helper.IniReadValue("USER_ID_EMAIL", user.Id, "") != "")
            {
                //user already added
                return;
            }

            // Four cross-indexes let GetUser start from either an id or an email.
            varglobal.M365Helper.IniWriteValue("USER_ID_EMAIL", user.Id, user.Mail);
            varglobal.M365Helper.IniWriteValue("USER_EMAIL_ID", user.Mail, user.Id);
            varglobal.M365Helper.IniWriteValue("USER_ID_NAME", user.Id, user.DisplayName);
            varglobal.M365Helper.IniWriteValue("USER_EMAIL_NAME", user.Mail, user.DisplayName);


            // An Unknown type is never written, so GetPair will still need Graph for this user.
            if (exchangeAccountType != ExchangeAccountType.Unknown)
            {
                varglobal.M365Helper.IniWriteValue("EXCHANGE365_EMAIL_ACCOUNTTYPE", user.Mail, $"{(int)exchangeAccountType}");
            }
        }


        public static User GetUser(string id_or_email)
        {
            // Whether the input contains "@" decides whether it is taken as an email or an id; the
            // other half is looked up. For "a@b", email is "a@b" and id comes from USER_EMAIL_ID.
            string id = !id_or_email.Contains("@") ? id_or_email : varglobal.M365Helper.IniReadValue("USER_EMAIL_ID", id_or_email, "");
            string email = id_or_email.Contains("@") ? id_or_email : varglobal.M365Helper.IniReadValue("USER_ID_EMAIL", id_or_email, "");
            // Either half missing means the user was never cached, so null is returned.
            if (id.IsNullOrEmpty() || email.IsNullOrEmpty()) return null;

            User user = new User
            {
                Id = id,
                Mail = email,
                DisplayName = varglobal.M365Helper.IniReadValue("USER_ID_NAME", id, ""),
            };
            return user;
        }

        public static List<Exchange365Pair> GetAllPairs()
        {
            var arr = varglobal.M365Helper.GetEntryNames("EXCHANGE365_EMAIL_ACCOUNTTYPE");
            if (!arr.Any())
                return new List<Exchange365Pair>();

            // With no Graph manager, GetPair returns null for every entry whose stored type is
            // Unknown or unparsable, so such emails are left out.
            var res = arr
                .Select(e => M365HelperManager.GetPair(e, null))
                .Where(p => p != null)
                .ToList();

            return res;
        }

        public static void AddSite(string id, string name, string webUrl)
        {
            name = Utility.RemoveSpecialCharacters(name);
            // Stored as "name|webUrl"; GetSite reads index 0 as the name and index 1 as the URL.
            varglobal.M365Helper.IniWriteValue("SHAREPOINT_SITEINFOS", id, name + "|" + webUrl);
        }

        public static Site GetSite(string siteID)
        {
            string value = varglobal.M365Helper.IniReadValue("SHAREPOINT_SITEINFOS", siteID, "");

            // An empty value also covers sites cleared by RemoveSiteWithID.
            if (value == "")
            {
                return null;
            }

            string[] arr = value.Split('|');
            string displayName = Utility.RemoveSpecialCharacters(arr[0]);
            Site site = new Site()
            {
                Id = siteID,
                DisplayName = displayName,
                Name = displayName,
                WebUrl = arr[1],
            };
            return site;
        }

        internal static void AddSiteChannel(string teamID, string channelID, Site site, string sectionFilePath)
        {
            site.DisplayName = Utility.RemoveSpecialCharacters(site.DisplayName);
            // The key joins team and channel ids with '|'. The value holds four fields in the
            // order GetSiteChannel expects: site id, name, URL, section file path. The passed
            // site's DisplayName is changed in place.
            varglobal.M365Helper.IniWriteValue("TEAMS_SITEINFOS", $"{teamID}|{channelID}", $"{site.Id}|{site.DisplayName}|{site.WebUrl}|{sectionFilePath}");
        }

        internal static SharePointTriplet GetSiteChannel(string teamID, string channelID, SharePointManager sp)
        {
            string value = varglobal.M365Helper.IniReadValue("TEAMS_SITEINFOS", $"{teamID}|{channelID}", "");

            if (value == "")
            {
                return null;
            }

            string[] arr = value.Split('|');
            // The stored name fills both Name and DisplayName. Only DisplayName is cleaned again
            // below.
            Site site = new Site()
            {
                Id = arr[0],
                Name = arr[1],
                DisplayName = arr[1],
                WebUrl = arr[2]
            };

            site.DisplayName = Utility.RemoveSpecialCharacters(site.DisplayName);
            // The second constructor argument is passed as null. Only sectionFilePath is restored
            // from the cache.
            SharePointTriplet sharePointTriplet = new SharePointTriplet(site, null, sp);
            sharePointTriplet.sectionFilePath = arr[3];
            return sharePointTriplet;
        }

        public static DateTime GetCalendarItemInfo(string idExc)
        {
            // The value uses the same fourteen-digit format as AddCalendarItemInfo. An item never
            // recorded yields DateTime.MinValue.
            return varglobal.M365Helper.IniReadDateTime("CALENDAR_ITEM_INFO", idExc, "yyyyMMddHHmmss", DateTime.MinValue);
        }

        public static void AddCalendarItemInfo(string uri, DateTime startDate)
        {
            // The uri given here is the key that GetCalendarItemInfo later looks up by its id.
            varglobal.M365Helper.IniWriteValue("CALENDAR_ITEM_INFO", uri, startDate.yyyyMMddHHmmss());
        }

        public static void AddRealExchangeItemType(string idExchange, FileFolderEntityType type)
        {
            varglobal.M365Helper.IniWriteValue("EXCHANGEITEM_REALTYPE", idExchange, ((int)type).ToString());
        }

        internal static FileFolderEntityType GetRealExchangeItemType(string idExchange)
        {
            // Unlike GetExchangeAccountType, a parse failure here is not caught. A missing entry
            // yields the cast of -1.
            return (FileFolderEntityType)int.Parse(varglobal.M365Helper.IniReadValue("EXCHANGEITEM_REALTYPE", idExchange, "-1"));
        }

        internal static void addExchangeExcludedItem(string uri, FileFolderEntityType type, string reason)
        {
            // Stores the numeric type, its name and the reason. isExchangeItemToExclude only
            // checks that some value exists.
            varglobal.M365Helper.IniWriteValue("EXCHANGE365_EXCLUDEDITEMS", uri, $"{(int)type}|{type}|{reason}");
        }

        internal static bool isExchangeItemToExclude(string uri)
        {
            return varglobal.M365Helper.IniReadValue("EXCHANGE365_EXCLUDEDITEMS", uri, "") != "";
        }

        internal static Site GetSiteByName(string displayName)
        {
            // A linear scan that returns the first match. Stored names are cleaned by GetSite, so
            // displayName must match that cleaned form.
            var arr = varglobal.M365Helper.GetEntryNames("SHAREPOINT_SITEINFOS");
            foreach(var s in arr)
            {
                var site = GetSite(s);
                if(site != null && site.DisplayName == displayName)
                {
                    return site;
                }
            }
            return null;
            
        }

        internal static void RemoveSiteWithID(string siteID)
        {
            // Writing an empty value makes GetSite return null for this id.
            varglobal.M365Helper.IniWriteValue("SHAREPOINT_SITEINFOS", siteID, "");
        }

        internal static int getNMessagesLimit()
        {
            // Falls back to 10000 when LIMIT/messages is not set.
            var n = varglobal.M365Helper.IniReadInteger("LIMIT", "messages", 10000);
            return n;
        }
    }
}
