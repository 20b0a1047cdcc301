// Stands in for the third-party HTTP server library: the exception a request handler throws when the
// caller may not see what it asked for. HttpServer answers it with 401 Unauthorized.
using System;

namespace WebServerLib.Exceptions
{
    public class UnauthorizedException : Exception
    {
        public UnauthorizedException()
            : base("Unauthorized")
        {
        }
    }
}
