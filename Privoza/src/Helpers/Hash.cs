/*
 * Returns the MD5 digest of a string as 32 lower-case hex digits; text is encoded as ASCII, so
 * non-ASCII characters become '?' first.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Privoza.Helpers
{
	public static class Hash
	{
		public static string MD5(string data) {
			byte[] bytes = System.Text.Encoding.ASCII.GetBytes(data);
			byte[] hash = System.Security.Cryptography.MD5.Create().ComputeHash(bytes);
			string hex = System.BitConverter.ToString(hash);
			return hex.Replace("-", string.Empty).ToLower();
		}
	}
}
