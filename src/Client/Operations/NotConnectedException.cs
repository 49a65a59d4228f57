/*
 * Exception type with the usual constructor set, including the serialization constructor that
 * passes SerializationInfo and StreamingContext to Exception.
 */
namespace Belmetra.Client.Operations;
using System;

[Serializable]
internal class NotConnectedException : Exception
{
	public NotConnectedException()
	{
	}

	public NotConnectedException(string message) : base(message)
	{
	}

	public NotConnectedException(string message, Exception innerException) : base(message, innerException)
	{
	}

    protected NotConnectedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
}
