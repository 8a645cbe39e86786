/*
 * Exception type that only passes its message string to the base Exception.
 */
using System;
using System.Net.NetworkInformation;

namespace ZennoRix.Flashers {
	public class EFTDIException : System.Exception {
		public EFTDIException(string message) : base(message) {
		}
	}
}
