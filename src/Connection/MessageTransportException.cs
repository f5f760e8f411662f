/*
 * Declares an Exception subclass that adds no members; each constructor forwards its description
 * and inner exception to System.Exception.
 */
using System;

namespace Selnenia.Device.Connection
{
	public class MessageTransportException : Exception
	{
		public MessageTransportException ()
		{
		}
		public MessageTransportException (string error_desc) : base (error_desc)
		{
		}

		/// <summary>
		/// Wraps a lower-level failure, keeping it available through InnerException.
		/// </summary>
		public MessageTransportException (string error_desc, Exception inner) : base (error_desc, inner)
		{
		}
	}
}
