/*
 * Exception type with no members of its own beyond three constructors, which pass the message and
 * inner exception to Exception.
 */
using System;

namespace JaldeMex.Alarm.Server.Model.Interfaces
{
	public class ProxyDetachedException : Exception
	{
		public ProxyDetachedException()
		{
		}
		public ProxyDetachedException(string message) : base(message)
		{
		}
		public ProxyDetachedException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
