/*
 * Event payload that carries the peripheral for IBluetoothLE's discovered and disconnected events.
 */
using System;

namespace Alrano.Comm.BluetoothLE.Abstractions
{
    public class BtPeripheralEventArgs : EventArgs
    {
        #region Properties

        public BtPeripheral Peripheral { get; set; }

        #endregion
    }
}
