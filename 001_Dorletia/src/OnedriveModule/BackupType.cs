/*
 * Four backup kinds; the first is explicitly zero, the rest follow.
 */
namespace Dorletia.OnedriveModule
{
	public enum BackupType
	{
		F = 0,
		U,
		I,
		D
	}
}
