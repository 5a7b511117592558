/*
 * Event argument that carries one PrinterCommand, set by the constructor and read-only to handlers
 * afterward.
 */
using System;
using WampSharp.V2.Client;

namespace SyraRex
{
    public class CommandExecutedEventArgs : EventArgs
    {
        public CommandExecutedEventArgs(PrinterCommand command)
        {
            this.Command = command;
        }

        public PrinterCommand Command { get; private set; }
    }
}
