/*
 * Decrypts DPAPI data. It decodes Base64, unprotects with machine scope and no extra entropy, then
 * reads the bytes as UTF-8. Bad Base64 throws FormatException, and data that will not unprotect
 * throws CryptographicException.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Csis.Utilities
{
	public class SecurityUtility
	{
		public static SecurityUtility CreateSecurityUtilityObject()
		{
			return new SecurityUtility();
		}

		public string DecryptString(string encrypted)
		{
			return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.LocalMachine));
		}
	}
}
