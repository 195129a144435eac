using System;

namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// Out-of-memory handling: tells an exception caused by a lack of memory, and frees memory before heavy work.
    /// </summary>
    public static class MemoryGuard
    {
        public static bool IsOutOfMemory(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
                if (e is OutOfMemoryException || e is InsufficientMemoryException)
                    return true;
            return false;
        }

        /// <summary>When the process is near the memory available to it, collects before going on.</summary>
        public static void Check()
        {
            var info = GC.GetGCMemoryInfo();
            if (info.TotalAvailableMemoryBytes > 0 && info.MemoryLoadBytes > info.TotalAvailableMemoryBytes * 9 / 10)
                GC.Collect();
        }
    }
}
