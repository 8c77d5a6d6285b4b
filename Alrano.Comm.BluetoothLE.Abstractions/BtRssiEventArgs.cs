/*
 * Event payload that carries one signal-strength reading as an int.
 */
using System;

namespace Alrano.Comm.BluetoothLE.Abstractions
{
    public class BtRssiEventArgs : EventArgs
    {
        #region Properties

        public int Signal { get; set; }

        #endregion
    }
}
