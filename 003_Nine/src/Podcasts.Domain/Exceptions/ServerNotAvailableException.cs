/*
 * Parameterless exception type that carries no message or extra data.
 */
using System;

namespace Podcasts.Domain.Exceptions
{
    public class ServerNotAvailableException : Exception
    {
        public ServerNotAvailableException() { }
    }
}
