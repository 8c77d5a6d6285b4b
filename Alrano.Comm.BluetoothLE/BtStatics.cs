/*
 * Holds the standard 128-bit UUID of the Client Characteristic Configuration descriptor.
 */
namespace Alrano.Comm.BluetoothLE
{
    class BtStatics
    {
        public const string CLIENT_CHARACTERISTIC_DESCRIPTOR_CONFIGURATION = "00002902-0000-1000-8000-00805f9b34fb";
    }
}
