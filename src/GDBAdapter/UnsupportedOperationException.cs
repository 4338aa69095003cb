namespace GDBAdapter
{
	using System;
	using Microsoft.VisualStudio.Debugger.Interop;

	// Exception to signal that an unsupported operation was requested

	[Serializable()]
	public class UnsupportedOperationException : System.Exception
	{
		/// <summary>
		/// Carries only the message, with no inner exception.
		/// </summary>
		public UnsupportedOperationException(string message) : base(message)
		{}	// Constructor
	}
}
