/*
 * Generates pseudo-random numbers with a 32-bit linear congruential step, next * 1103515245 +
 * 12345, wrapping on overflow. It is seeded from the clock ticks unless a seed is given.
 */
using System;

namespace norveRio {
	public class wRandom {
		private int next = (int)DateTime.UtcNow.Ticks;
		public wRandom() { }
		public wRandom(int seed) {
			setSeed(seed);
		}

		public void nextBytes(byte[] bytes) {
			for (int i = 0; i < bytes.Length; ++i) {
				bytes[i] = (byte)nextInt();
			}
		}

		public byte[] nextBytes(int length) {
			byte[] bytes = new byte[length];
			nextBytes(bytes);
			return bytes;
		}

		public double nextDouble() {
			// Dividing by 2^32 keeps the result in [0, 1), so nextInt(maxValue) stays below
			// maxValue: nextInt(62) picks a charBank index from 0 to 61.
			return nextUInt() / (UInt32.MaxValue + 1.0);
		}

		public int nextInt() {
			int n = next = next * 1103515245 + 12345;
			// Math.Abs throws on int.MinValue, so that value is skipped by drawing again.
			if (n == int.MinValue) {
				return nextInt();
			} else {
				return Math.Abs(n);
			}
		}

		public int nextInt(int maxValue) {
			return (int)(maxValue * nextDouble());
		}

		public string nextString(int length) {
			const string charBank = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
			char[] chars = new char[length];
			for (int i = 0; i < length; i++) {
				chars[i] = charBank[nextInt(charBank.Length)];
			}
			return new String(chars);
		}

		public UInt32 nextUInt() {
			unchecked {
				return (uint)(next = next * 1103515245 + 12345);
			}
		}

		public void setSeed(int seed) {
			next = seed;
		}
	}
}
