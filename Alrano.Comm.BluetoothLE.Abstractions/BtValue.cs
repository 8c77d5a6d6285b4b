/*
 * Wraps the raw bytes that are read from or written to a characteristic.
 */
namespace Alrano.Comm.BluetoothLE.Abstractions
{
    public class BtValue
    {
        #region Properties

        public byte[] Bytes { get; set; }

        #endregion
    }
}
