/*
 * Five account kinds, User through Unknown, numbered from zero in order.
 */
namespace Dorletia.OnedriveModule
{
	public enum ExchangeAccountType
	{
		User,
		Impersonation,
		Group,
		Shared,
		Unknown
	}
}
