// Stand-in for the ASCOM exceptions, which no registry here serves: each carries the Alpaca error
// number that AlpacaDevices.cs puts into its reply.
using System;

namespace ASCOM
{
    public class DriverException : Exception
    {
        public DriverException(string message) : this(message, 0x500)
        {
        }

        /// <summary>
        /// This constructor is protected in this stub, so only subclasses can pick the number.
        /// ASCOM's DriverException takes a number through a public constructor.
        /// </summary>
        protected DriverException(string message, int number) : base(message)
        {
            Number = number;
        }

        /// <summary>The Alpaca error number.</summary>
        public int Number { get; }
    }

    public class InvalidValueException : DriverException
    {
        public InvalidValueException(string propertyOrMethod, string value, string range)
            : base($"{propertyOrMethod}: '{value}' is not valid; the valid range is {range}.", 0x401)
        {
        }
    }

    public class NotConnectedException : DriverException
    {
        public NotConnectedException(string message) : base(message, 0x407)
        {
        }
    }

    public class ActionNotImplementedException : DriverException
    {
        public ActionNotImplementedException(string message) : base(message, 0x40C)
        {
        }
    }

    public class MethodNotImplementedException : DriverException
    {
        public MethodNotImplementedException(string method) : base($"{method} is not implemented by this driver.", 0x400)
        {
        }
    }

    public class PropertyNotImplementedException : DriverException
    {
        public PropertyNotImplementedException(string message) : base(message, 0x400)
        {
        }
    }
}
