/*
 * Parameterless exception type that carries no message, inner exception or extra data.
 */
using System;

namespace Podcasts.Domain.Exceptions
{
    public class NotAuthorizedException : Exception
    {
        public NotAuthorizedException()
        {
        }
    }
}
