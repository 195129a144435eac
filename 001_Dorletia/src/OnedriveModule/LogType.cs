/*
 * Ten log entry categories, INFO through OK, numbered from zero in order.
 */
namespace Dorletia.OnedriveModule
{
	public enum LogType
	{
		INFO,
		WARNING,
		ERROR,
		ABORT,
		STEP,
		CLOUDSTORAGE,
		IMPORTANT,
		PROGRESS,
		UNHANDLED,
		OK
	}
}
