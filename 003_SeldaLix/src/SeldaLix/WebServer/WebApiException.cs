using System;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// A Web API request that names what does not exist (a property, an item, a command); the
    /// request pump answers it with its message.
    /// </summary>
    public class WebApiException : Exception
    {
        public WebApiException(string message)
            : base(message)
        {
        }
    }
}
