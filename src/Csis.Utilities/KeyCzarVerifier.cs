/*
 * Checks a signed blob made of a payload followed by an RSA signature exactly as long as the key.
 * It uses SHA-256 with PKCS#1 v1.5 padding against a public key held as XML at
 * BloomFilterPublicKeyPath. It returns the payload or throws KeyCzarVerifyException. The key file
 * is read again on every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Csis.Utilities
{
	public class KeyCzarVerifyException : Exception
	{
		public KeyCzarVerifyException(string message)
			: base(message)
		{
		}
	}

	public class KeyCzarVerifier
	{
		public static readonly KeyCzarVerifier Instance = new KeyCzarVerifier();

		public byte[] Verify(byte[] signedData)
		{
			using (var rsa = RSA.Create())
			{
				rsa.FromXmlString(File.ReadAllText(CommonAlvelioData.BloomFilterPublicKeyPath));
				// With a 2048-bit key the signature takes 256 bytes, so a 1000-byte blob gives a
				// 744-byte payload and the last 256 bytes as the signature. A blob shorter than
				// the key gives a negative length, which fails the first test of the condition.
				var length = signedData.Length - rsa.KeySize / 8;
				var payload = signedData.Take(length).ToArray();
				if (length < 0 || !rsa.VerifyData(payload, signedData.Skip(length).ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
				{
					throw new KeyCzarVerifyException("The signature does not match the publisher's key");
				}
				return payload;
			}
		}
	}
}
