namespace Devart.Data.MySql
{
	/// <summary>
	/// Base of the Crypta implementations: holds the working keys that a constructor sets up.
	/// </summary>
	internal abstract class CryptaBase
	{
		protected internal byte[] TmpKey;
		protected internal byte[] PseudoKey;
	}
}
