namespace Devart.Data.MySql
{
	/// <summary>
	/// Implementation of the Crypta algorithm
	/// </summary>
	internal class CryptaServer: CryptaBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="key">Crypta key</param>
		public CryptaServer(string key)
		{
			Guard.Require();
			
			// Both working keys below start from this one digest of the key text, so equal key
			// strings give equal keys.
			MD5 md5 = new MD5(key);
			TmpKey = md5.Bytes;
			PseudoKey = md5.Bytes;
		}
	}
}
