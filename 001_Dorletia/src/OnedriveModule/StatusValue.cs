/*
 * Three status values, numbered 0, 1 and 2 in order.
 */
namespace Dorletia.OnedriveModule
{
	public enum StatusValue
	{
		C,
		P,
		F
	}
}
