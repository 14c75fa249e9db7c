/*
 * Supplies a fixed two-string array as skin info.
 */
namespace DevExpress.UserSkins
{
	public class FentaNix
	{
		public FentaNix()
		{
		}
		public string[] SkinInfo1
		{
			get
			{
				// A new array is built on every read.
				return new string[] { "FentaNix", "fentanix." };
			}
		}
	}
}
