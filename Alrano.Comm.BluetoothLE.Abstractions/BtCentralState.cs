/*
 * Lists the states that IBluetoothLE.CheckBluetoothState can return; Unknown is the default, zero
 * value.
 */
namespace Alrano.Comm.BluetoothLE.Abstractions
{
    public enum BtCentralState
    {
        Unknown,
        Unsupported,
        Unauthorized,
        PoweredOff,
        PoweredOn,
        Unavailable
    }
}
