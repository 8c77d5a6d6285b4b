/*
 * Describes one characteristic by Uuid, with a reference to a BtService and its current bytes in a
 * BtValue.
 */
namespace Alrano.Comm.BluetoothLE.Abstractions
{
    public class BtCharacteristic
    {
        #region Properties

        public BtProperty Properties { get; set; }

        public BtService Service { get; set; }

        public string Uuid { get; set; }

        public BtValue Value { get; set; }

        #endregion
    }
}
