/*
 * Five size comparisons, ordered from Less through Greater, numbered from zero.
 */
namespace Dorletia.OnedriveModule
{
	public enum FileSizeFilterCompare
	{
		Less,
		LessOrEqual,
		Equal,
		GreaterOrEqual,
		Greater
	}
}
