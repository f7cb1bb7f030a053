/*
 * A single constant: the namespace prefix for ids, ending in a colon.
 */
namespace WeekendMarketMod
{
	public static class Ids
	{
		public const string Ns = "eldelio.weekendmarket:";
	}
}
