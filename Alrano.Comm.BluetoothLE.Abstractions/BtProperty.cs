using System;

namespace Alrano.Comm.BluetoothLE.Abstractions
{
    /// <summary>
    /// Flags enum of a characteristic's properties, with the Bluetooth values, e.g.
    /// Read | Notify = 18.
    /// </summary>
    [Flags]
    public enum BtProperty
    {
        None = 0,
        Read = 2,
        WriteNoResponse = 4,
        Notify = 16
    }
}
