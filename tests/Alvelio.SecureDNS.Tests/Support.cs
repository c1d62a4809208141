/*
 * Helpers that write registry values under the product key in HKLM and build a Bloom filter file
 * signed with a fresh RSA key. The assembly attribute turns off parallel test runs. Tests share
 * these registry keys, the static filter paths and port 53, so running them at once would make
 * them interfere.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Csis.Utilities;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alvelio.SecureDNS.Tests
{
	// Writes what the agent and the SecDNS service would write: registry values and the publisher's signed filter.
	static class Support
	{
		public static void WriteRegistry(string subKey, string name, object value)
		{
			// CreateSubKey opens the key or creates it. subKey is appended directly to ProductKey,
			// so ProductKey must end with a separator.
			using (var key = Registry.LocalMachine.CreateSubKey(CommonAlvelioData.Registry.ProductKey + subKey))
			{
				key.SetValue(name, value);
			}
		}

		/// <summary>
		/// Deletes the subtree without throwing if it is missing. It then removes the product key
		/// only when that key exists and is empty, so keys written by other code survive.
		/// </summary>
		public static void DeleteRegistry(string subKey)
		{
			Registry.LocalMachine.DeleteSubKeyTree(CommonAlvelioData.Registry.ProductKey + subKey, false);
			using (var product = Registry.LocalMachine.OpenSubKey(CommonAlvelioData.Registry.ProductKey))
			{
				if (product == null || product.SubKeyCount + product.ValueCount > 0)
				{
					return;
				}
			}
			Registry.LocalMachine.DeleteSubKey(CommonAlvelioData.Registry.ProductKey);
		}

		public static byte[] WriteSignedFilter(params string[] domains)
		{
			// Sets 8192 bits using three indexes per domain from its MD5 hash. h1 is bytes 0 to 3
			// and h2 is bytes 4 to 7, and index j is (h1 + j*h2) mod 8192. Example: h1=10 and
			// h2=8190 give bits 10, 8, 6. Using long keeps h1 + 2*h2 from overflowing.
			var bits = new BitArray(8 * 1024);
			using (var md5 = MD5.Create())
			{
				foreach (var hash in domains.Select(d => md5.ComputeHash(Encoding.UTF8.GetBytes(d))))
				{
					long h1 = System.BitConverter.ToUInt32(hash, 0), h2 = System.BitConverter.ToUInt32(hash, 4);
					for (var j = 0; j < 3; j++)
					{
						bits[(int)((h1 + j * h2) % bits.Length)] = true;
					}
				}
			}
			// The payload is a 4-byte header, of which only the first byte is set, followed by
			// 1024 bytes of bits. BitArray.CopyTo puts bit 0 in the lowest bit of the first byte
			// after the header.
			var payload = new byte[4 + bits.Length / 8];
			payload[0] = 3;
			bits.CopyTo(payload, 4);
			using (var publisher = new RSACryptoServiceProvider(2048))
			{
				// Every call points the static paths at files in the working directory and
				// rewrites both files. That keeps the public key matching this call's signature.
				CommonAlvelioData.BloomFilterPath = Path.GetFullPath("test-bloomfilter.bin");
				CommonAlvelioData.BloomFilterPublicKeyPath = Path.GetFullPath("test-publickey.xml");
				File.WriteAllText(CommonAlvelioData.BloomFilterPublicKeyPath, publisher.ToXmlString(false));
				// The file is the payload followed by a 256-byte PKCS#1 SHA-256 signature. It is
				// returned so tests can corrupt it or write it back.
				var signed = payload.Concat(publisher.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)).ToArray();
				File.WriteAllBytes(CommonAlvelioData.BloomFilterPath, signed);
				return signed;
			}
		}
	}
}
