/*
 * Defines Guard, whose static Require method returns at once without doing anything.
 */
namespace Devart.Data.MySql
{
	internal class Guard
	{
		private static bool required;

		internal static void Require()
		{
		}

		public Guard()
		{
		}
	}
}
