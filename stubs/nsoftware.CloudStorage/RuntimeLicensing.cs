// Stand-in for the runtime licence check of the nsoftware Cloud Storage components.
// The real components refuse their work unless RuntimeLicense holds a valid key. No key is valid here:
// the only way into the licensed state is this internal switch, which only the test assembly (Dorletia.Tests) can set.

namespace nsoftware.CloudStorage
{
    internal static class RuntimeLicensing
    {
        internal static bool Licensed;

        internal static void Check()
        {
            if (!Licensed)
                throw new CloudStorageException(0, "No valid runtime license: RuntimeLicense holds no valid key, so the component refuses to work.");
        }
    }
}
