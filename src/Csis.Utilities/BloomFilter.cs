/*
 * Answers whether a string may belong to a set. StaticBloomFilter gives the same fixed answer for
 * every string. StringBloomFilter is built from a byte blob and probes bits picked by double
 * hashing of the string's MD5 digest. Test returns true only when every probed bit is set, so a
 * false answer means at least one of those bits is clear.
 */
using System;
using System.Collections;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Csis.Utilities
{
	public interface IBloomFilter<T>
	{
		bool Test(T item);
	}

	public class StaticBloomFilter : IBloomFilter<string>
	{
		private readonly bool _answer;

		public StaticBloomFilter(bool answer)
		{
			_answer = answer;
		}

		public bool Test(string item)
		{
			return _answer;
		}
	}

	public class StringBloomFilter : IBloomFilter<string>
	{
		private readonly int _hashCount;
		private readonly BitArray _bits;

		private StringBloomFilter(int hashCount, BitArray bits)
		{
			_hashCount = hashCount;
			_bits = bits;
		}

		public static StringBloomFilter CreateFilterFromByteArray(byte[] data)
		{
			// The first four bytes give the probe count, read in the machine's byte order. Every
			// later byte adds eight bits, least significant bit first, so byte k, bit i becomes
			// index 8k+i. A blob of only four bytes gives a zero-length array, and Test then
			// divides by zero.
			return new StringBloomFilter(BitConverter.ToInt32(data, 0), new BitArray(data.Skip(4).ToArray()));
		}

		public bool Test(string item)
		{
			using (var md5 = MD5.Create())
			{
				var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(item.ToLowerInvariant()));
				long h1 = BitConverter.ToUInt32(hash, 0), h2 = BitConverter.ToUInt32(hash, 4);
				// Lower-casing makes the test case-insensitive. Probe j reads bit (h1 + j*h2) mod
				// length. For example, with h1=10, h2=7, 64 bits and three probes, it reads bits
				// 10, 17 and 24. Both halves are unsigned and held as longs, so the index is never
				// negative. A probe count of zero gives true for any string.
				return Enumerable.Range(0, _hashCount).All(j => _bits[(int)((h1 + j * h2) % _bits.Length)]);
			}
		}
	}
}
