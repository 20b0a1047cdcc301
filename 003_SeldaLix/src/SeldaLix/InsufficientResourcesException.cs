using System;

namespace SeldaLix
{
    /// <summary>
    /// New work is refused because the processor queue, a CDR reader thread or a channel limit is
    /// busy; CallXML treats it as an expected failure.
    /// </summary>
    public class InsufficientResourcesException : ApplicationException
    {
        public InsufficientResourcesException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The engine DLL does not match this assembly's version: the installation is corrupt.
    /// </summary>
    public class InvalidDllVersionException : Exception
    {
        public InvalidDllVersionException(string message)
            : base(message)
        {
        }
    }
}
