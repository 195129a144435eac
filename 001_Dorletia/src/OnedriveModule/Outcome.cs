/*
 * Three-way result: Positive is 1, Negative 0, Error -1.
 */
namespace Dorletia.OnedriveModule
{
	public enum Outcome
	{
		Positive = 1,
		Negative = 0,
		Error = -1
	}
}
