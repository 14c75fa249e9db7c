namespace Devart.Data.MySql
{
	/// <summary>
	/// The MD5 digest of a text's UTF-8 bytes.
	/// </summary>
	internal class MD5
	{
		private readonly byte[] bytes;

		public MD5(string text)
		{
			bytes = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(text));
		}

		/// <summary>
		/// A copy of the digest, so that keys set from it don't share one array.
		/// </summary>
		public byte[] Bytes
		{
			get { return (byte[])bytes.Clone(); }
		}
	}
}
