/*
 * Event payload that carries the characteristic for IBluetoothLE.BtCharacteristicUpdated.
 */
using System;

namespace Alrano.Comm.BluetoothLE.Abstractions
{
    public class BtCharacteristicEventArgs : EventArgs
    {
        #region Properties

        public BtCharacteristic Characteristic { get; set; }

        #endregion
    }
}
