/*
 * Contract for a Bluetooth LE central: check the adapter state, start and stop scans filtered by
 * service UUIDs, connect to a peripheral, then read and write its characteristics and read its
 * signal strength.
 */
using System;
using System.Threading.Tasks;

namespace Alrano.Comm.BluetoothLE.Abstractions
{
    public interface IBluetoothLE
    {
        #region Events

        event EventHandler<BtCharacteristicEventArgs> BtCharacteristicUpdated;

        event EventHandler<BtPeripheralEventArgs> BtPeripheralDisconnected;

        event EventHandler<BtPeripheralEventArgs> BtPeripheralDiscovered;

        #endregion

        #region Methods

        BtCentralState CheckBluetoothState();

        /// <summary>
        /// Takes the UUIDs of the services and characteristics to look up, and returns a
        /// BtPeripheral.
        /// </summary>
        Task<BtPeripheral> ConnectToPeripheralAsync(BtPeripheral peripheral, string[] serviceUuids, string[] characteristicUuids);

        void DisconnectFromPeripheral();

        Task<BtValue> ReadCharacteristicValueAsync(BtCharacteristic characteristic);

        Task<int> ReadRssiAsync();

        void StartScan(string[] serviceUuids);

        void StopScan();

        /// <summary>
        /// Returns void and takes no separate value; the bytes to send travel in the
        /// characteristic's Value.
        /// </summary>
        void WriteCharacteristicValue(BtCharacteristic characteristic);

        #endregion
    }
}
