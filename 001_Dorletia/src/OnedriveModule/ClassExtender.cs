using System;
using System.Collections.Generic;
using System.Linq;
using Dorletia.OnedriveModule.Managers;

namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// Extension methods of the program, over the helpers of Utility, Utils, PathManager and Exception365.
    /// </summary>
    public static class ClassExtender
    {
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> values) => values == null || !values.Any();

        public static string HashSha256(this string value) => Utility.HashSha256(value);

        public static Command365 GetCommand365FromCommand(this string command) => Utility.GetCommand365FromCommand(command);

        public static string GetParent(this string path) => PathManager.GetParent(path);

        public static List<string> GetFoldersNames(this string path) => PathManager.GetFoldersNames(path);

        public static string logMessage(this Exception ex, int errorDepth = 0) => new Exception365(ex, errorDepth).logMessage();

        public static string singleLineMessage(this Exception ex, int errorDepth = 0) => new Exception365(ex, errorDepth).singleLineMessage();

        public static bool ItemInList<T>(this T item, params T[] items) => Utils.ItemInList(item, items);

        public static bool StringInList(this string value, IEnumerable<string> items) => Utils.StringInList(value, items);

        public static bool Contains_OR(this string value, params string[] parts) => parts.Any(value.Contains);

        /// <summary>The text after the first occurrence of <paramref name="separator"/> ("" when absent).</summary>
        public static string GetAfter(this string value, string separator)
        {
            int index = value.IndexOf(separator);
            return index < 0 ? "" : value.Substring(index + separator.Length);
        }

        /// <summary>The text before the first occurrence of <paramref name="separator"/> (all of it when absent).</summary>
        public static string GetBefore(this string value, string separator)
        {
            int index = value.IndexOf(separator);
            return index < 0 ? value : value.Substring(0, index);
        }

        /// <summary>The first <paramref name="n"/> parts of a path.</summary>
        public static string GetPartsFromStart(this string path, int n)
            => string.Join(PathManager.GetSeparator(path), PathManager.GetFoldersNames(path).Take(n));

        /// <summary>The last <paramref name="n"/> parts of a path.</summary>
        public static string GetPartsFromEnd(this string path, int n)
            => string.Join(PathManager.GetSeparator(path), PathManager.GetFoldersNames(path).TakeLast(n));

        /// <summary>The path less its last <paramref name="n"/> parts.</summary>
        public static string RemovePartsFromEnd(this string path, int n)
            => string.Join(PathManager.GetSeparator(path), PathManager.GetFoldersNames(path).SkipLast(n));

        public static bool IsOutOfMemory(this Exception ex) => MemoryGuard.IsOutOfMemory(ex);

        public static bool IsAFile(this FileFolderEntityType type) => FileFolderEntityTypeManager.IsAFile(type);

        public static string yyyyMMddHHmmss(this DateTime date) => date.ToString("yyyyMMddHHmmss");

        public static void WriteLog(this string clientName, LogType type, string message = null) => SingleTaskManager.WriteLog(clientName, type, message);
    }
}
