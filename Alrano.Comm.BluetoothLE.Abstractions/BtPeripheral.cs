/*
 * Identifies a peripheral by Id and holds its services as an array.
 */
namespace Alrano.Comm.BluetoothLE.Abstractions
{
    public class BtPeripheral
    {
        #region Properties

        public string Id { get; set; }

        public BtService[] Services { get; set; }

        #endregion
    }
}
