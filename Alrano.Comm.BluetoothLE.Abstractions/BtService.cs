/*
 * Groups characteristics as an array under a service Uuid; each BtCharacteristic can point back
 * through its Service property.
 */
namespace Alrano.Comm.BluetoothLE.Abstractions
{
    public class BtService
    {
        #region Properties

        public BtCharacteristic[] Characteristics { get; set; }

        public string Uuid { get; set; }

        #endregion
    }
}
