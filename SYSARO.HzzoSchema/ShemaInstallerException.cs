/*
 * Declares an exception type that adds nothing to Exception beyond the three usual constructors.
 */
using System;

namespace SYSARO.HzzoSchema
{
	public class ShemaInstallerException : Exception
	{
		public ShemaInstallerException() { }
		public ShemaInstallerException(string message) : base(message) { }
		/// <summary>
		/// Wrapping keeps the original failure available through InnerException.
		/// </summary>
		public ShemaInstallerException(string message, Exception innerException) : base(message, innerException) { }
	}
}
