/*
 * Exception type wrapping a message and its underlying cause, without extra data.
 */
using System;

namespace Podcasts.DataAccess;

public class NoMoreSpaceOnDeviceException : Exception
{
    public NoMoreSpaceOnDeviceException(string message, Exception innerException) : base(message, innerException)
    {

    }
}
