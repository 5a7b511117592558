/*
 * Event data holding the name of a serial port that changed.
 */
using System;

namespace SyraRex
{
	public class ComPortChangedEventArgs : EventArgs
    {
        public string Port { get; private set;  }

        public ComPortChangedEventArgs(string comPort)
        {
            Port = comPort;
        }
	}
}
