using System;
using System.Security.Cryptography;
using System.Text;

namespace Privoza.Helpers
{
	public static class Hash
	{
		/// <summary>
		/// Non-ASCII characters become '?' before hashing. The result is 32 lowercase hex digits.
		/// </summary>
		public static string MD5(string data) {
			byte[] data_b = System.Text.Encoding.ASCII.GetBytes(data);
			data_b = System.Security.Cryptography.MD5.Create().ComputeHash(data_b);
			string toRet = System.BitConverter.ToString(data_b);
			return toRet.Replace("-", string.Empty).ToLower();
		}
	}
}
