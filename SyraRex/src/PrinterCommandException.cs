/*
 * Exception for a failed status check; it carries the command so its Errors and Statuses stay
 * readable.
 */
using System;

namespace SyraRex
{
    public class PrinterCommandException : Exception
    {
        public PrinterCommandException(PrinterCommand command)
        {
            this.Command = command;
        }

        public PrinterCommand Command { get; private set; }
    }
}
