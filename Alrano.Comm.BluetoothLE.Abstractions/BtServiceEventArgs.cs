/*
 * Event payload that carries one BtService to handlers.
 */
using System;

namespace Alrano.Comm.BluetoothLE.Abstractions
{
    public class BtServiceEventArgs : EventArgs
    {
        #region Properties

        public BtService Service { get; set; }

        #endregion
    }
}
