/*
 * Exception that remote queries throw when the server answers HTTP 404 Not Found.
 */
using System;

namespace Podcasts.DataAccess.Infra
{
    public class NotFoundException : Exception
    {
        public NotFoundException()
        {
        }

        public NotFoundException(string message) : base(message)
        {
        }
    }
}
