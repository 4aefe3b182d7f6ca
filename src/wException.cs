/*
 * Exception whose constructors can also store a numeric code in HResult.
 */
using System;

namespace norveRio {
	public class wException : Exception {
		public wException() {
		}
		public wException(string message) : base(message) {
		}
		public wException(string message, int hResult) : base(message) {
			HResult = hResult;
		}
		public wException(int hResult) {
			HResult = hResult;
		}
	}
}
