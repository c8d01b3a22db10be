/*
 * Defines an exception that carries only a message, passed to Exception.
 */
using System;

namespace ManagementConsole.Common
{
    public class ManagementConsoleException : Exception
    {
        public ManagementConsoleException(string message)
            : base(message)
        {
        }
    }
}
