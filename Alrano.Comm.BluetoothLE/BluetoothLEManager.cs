/*
 * Wraps the Android Bluetooth LE central APIs in async methods and relay events behind
 * IBluetoothLE. Each async operation follows the same pattern: attach a local handler to one event
 * on the shared btGattCallback, or on a bond receiver, start the platform request, await a
 * TaskCompletionSource that the handler completes, and detach in a finally block.
 * ConnectToPeripheralAsync fills btGatt and btCharacteristics, and reads, writes, RSSI reads and
 * disconnects act on them, so it must complete first. Scan results, characteristic updates and
 * disconnects reach callers through the three public events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.OS;
using Android.Util;
using Java.Util;
using Alrano.Comm.BluetoothLE.Abstractions;

namespace Alrano.Comm.BluetoothLE
{
    /// <summary>
    /// Event data for the connect, service discovery and disconnect events handled below; those
    /// handlers take the GATT object from Gatt.
    /// </summary>
    class BluetoothGattEventArgs : EventArgs
    {
        public BluetoothGatt Gatt { get; set; }
    }

    /// <summary>
    /// Holds one connection at a time: each ConnectToPeripheralAsync call closes the previous
    /// btGatt and replaces btPeripheral, btGatt and btCharacteristics.
    /// </summary>
    public class BluetoothLEManager : IBluetoothLE
    {
        /// <summary>
        /// Characteristics of the current connection, filtered by the service and characteristic
        /// UUIDs passed to ConnectToPeripheralAsync; reads and writes find their target here by
        /// UUID.
        /// </summary>
        BluetoothGattCharacteristic[] btCharacteristics;
        BluetoothGatt btGatt;
        /// <summary>
        /// One instance serves every connection and every pending request; each async method
        /// attaches its handler only for the length of one request.
        /// </summary>
        readonly BtGattCallback btGattCallback;
        readonly BluetoothManager btManager;
        BluetoothDevice btPeripheral;
        /// <summary>
        /// One callback instance for all scans, so StopScan can pass the same object that StartScan
        /// registered.
        /// </summary>
        readonly BtScanCallback btScanCallback;

        /// <summary>
        /// Creating the manager asks the default adapter to turn on.
        /// </summary>
        public BluetoothLEManager()
        {
            btManager = (BluetoothManager)Application.Context.GetSystemService(Context.BluetoothService);
            BluetoothAdapter.DefaultAdapter.Enable();
            btScanCallback = new BtScanCallback();
            btGattCallback = new BtGattCallback();
        }

        public event EventHandler<BtCharacteristicEventArgs> BtCharacteristicUpdated;
        public event EventHandler<BtPeripheralEventArgs> BtPeripheralDisconnected;
        public event EventHandler<BtPeripheralEventArgs> BtPeripheralDiscovered;

        public BtCentralState CheckBluetoothState()
        {
            // A missing adapter and a disabled adapter both map to Unavailable before any state
            // conversion.
            if (btManager?.Adapter == null || !btManager.Adapter.IsEnabled)
            {
                return BtCentralState.Unavailable;
            }

            return BtConvert.ToBtCentralState(btManager.Adapter.State);
        }

        /// <summary>
        /// Runs the steps in order: validate the address, connect GATT, discover services, bond if
        /// not bonded, filter characteristics, enable notifications, then attach relay handlers;
        /// returns null when the Id is not a valid Bluetooth address.
        /// </summary>
        public async Task<BtPeripheral> ConnectToPeripheralAsync(BtPeripheral peripheral, string[] serviceUuids, string[] characteristicUuids)
        {
            // Check for the valid peripheral
            if (!BluetoothAdapter.CheckBluetoothAddress(peripheral?.Id))
            {
                Log.Info(Application.Context.PackageName, "Canceling Connection : Unknown peripheral.");
                return null;
            }

            // Get peripheral from Id and connect with gatt
            btPeripheral = btManager?.Adapter?.GetRemoteDevice(peripheral.Id);
            // The previous GATT is closed before the field is replaced so the old connection is
            // not left open.
            btGatt?.Close();
            btGatt = await ConnectToGattAsync(btPeripheral);

            // Find peripheral services.
            btGatt = await FindServicesAsync(btGatt);

            // Enable peripheral to peripheral bond
            if (btGatt?.Device?.BondState == Bond.Bonded)
            {
                Log.Info(Application.Context.PackageName, "Bonded with Device Already");
            }
            else
            {
                // The connection waits here until the bond broadcast reports a state other than
                // Bonding.
                await BondWithPeripheralAsync(btGatt.Device);
            }

            // Store characteristics and set notifications, limited to the given UUIDs
            btCharacteristics = btGatt?.Services?.Where(service => IsListed(serviceUuids, service.Uuid.ToString()))
                .SelectMany(service => service?.Characteristics).Where(i => IsListed(characteristicUuids, i.Uuid.ToString())).ToArray();
            // Example: with serviceUuids empty and characteristicUuids holding one UUID,
            // btCharacteristics keeps that characteristic from every service.
            IEnumerable<BluetoothGattCharacteristic> notificationCharacteristics = btCharacteristics
                ?.Where(i => i.Properties.HasFlag(GattProperty.Notify));
            // Each descriptor write is awaited before the next starts, because
            // SetupNotificationAsync completes on any DescriptorUpdated event and overlapping
            // writes could not be told apart.
            foreach (BluetoothGattCharacteristic characteristic in notificationCharacteristics)
            {
                await SetupNotificationAsync(characteristic);
            }

            // Setup event handlers to relay updates, removing those of a connection that was
            // replaced before its disconnect event arrived
            btGattCallback.CharacteristicUpdated -= CharacteristicUpdatedHandler;
            btGattCallback.PeripheralDisconnected -= PeripheralDisconnectedHandler;
            // Removing before adding leaves exactly one subscription, so each update is relayed
            // once.
            btGattCallback.CharacteristicUpdated += CharacteristicUpdatedHandler;
            btGattCallback.PeripheralDisconnected += PeripheralDisconnectedHandler;

            // The returned peripheral lists the same services and characteristics
            BtPeripheral connectedPeripheral = BtConvert.ToBtPeripheral(btGatt);
            // Applies the same filter as btCharacteristics so callers see only the characteristics
            // they can read or write.
            connectedPeripheral.Services = connectedPeripheral.Services.Where(service => IsListed(serviceUuids, service.Uuid)).ToArray();
            foreach (BtService service in connectedPeripheral.Services)
            {
                service.Characteristics = service.Characteristics.Where(i => IsListed(characteristicUuids, i.Uuid)).ToArray();
            }

            return connectedPeripheral;
        }

        public void DisconnectFromPeripheral()
        {
            // The resulting disconnect event is handled by PeripheralDisconnectedHandler, which
            // detaches the relays and raises BtPeripheralDisconnected.
            btGatt?.Disconnect();
        }

        /// <summary>
        /// Requests a read and completes with the first CharacteristicUpdated event whose UUID
        /// matches ignoring case; a notification for that UUID arriving first also completes it.
        /// </summary>
        public async Task<BtValue> ReadCharacteristicValueAsync(BtCharacteristic characteristic)
        {
            // Cancel read if characteristic is unavailable or unreadable
            Java.Util.UUID uuid = Java.Util.UUID.FromString(characteristic.Uuid);
            // SingleOrDefault throws if two listed characteristics share the UUID.
            BluetoothGattCharacteristic btCharacteristic = btCharacteristics
                ?.SingleOrDefault(i => i.Uuid.Equals(uuid));
            if (btCharacteristic == null || !btCharacteristic.Properties.HasFlag(GattProperty.Read))
            {
                Log.Info(Application.Context.PackageName, "Canceling Read : Characteristic does not allow read.");
                return null;
            }

            var tcs = new TaskCompletionSource<BtValue>();
            void CharacteristicUpdatedHandler(object s, BtCharacteristicEventArgs e)
            {
                if (string.Equals(e.Characteristic.Uuid, characteristic.Uuid, StringComparison.OrdinalIgnoreCase))
                {
                    tcs.TrySetResult(e.Characteristic.Value);
                }
            }

            try
            {
                btGattCallback.CharacteristicUpdated += CharacteristicUpdatedHandler;

                btGatt?.ReadCharacteristic(btCharacteristic);

                await tcs.Task;
            }
            finally
            {
                btGattCallback.CharacteristicUpdated -= CharacteristicUpdatedHandler;
            }

            // The await above has completed the task, so Result returns at once.
            return tcs.Task.Result;
        }

        /// <summary>
        /// Completes with the signal of the first UpdatedRssi event after the request.
        /// </summary>
        public async Task<int> ReadRssiAsync()
        {
            var tcs = new TaskCompletionSource<int>();

            void UpdatedHandler(object s, BtRssiEventArgs e)
            {
                tcs.TrySetResult(e.Signal);
            }

            try
            {
                btGattCallback.UpdatedRssi += UpdatedHandler;

                btGatt?.ReadRemoteRssi();

                await tcs.Task;
            }
            finally 
            {
                btGattCallback.UpdatedRssi -= UpdatedHandler;
            }

            return tcs.Task.Result;
        }

        /// <summary>
        /// StopScan detaches the relay handler attached here.
        /// </summary>
        public void StartScan(string[] serviceUuids)
        {
            btScanCallback.PeripheralDiscovered += PeripheralDiscoveredHandler;
            btManager?.Adapter?.BluetoothLeScanner?.StartScan(BuildScanFilter(serviceUuids), new ScanSettings.Builder().Build(), btScanCallback);
        }

        public void StopScan()
        {
            btScanCallback.PeripheralDiscovered -= PeripheralDiscoveredHandler;
            btManager?.Adapter?.BluetoothLeScanner?.StopScan(btScanCallback);
        }

        /// <summary>
        /// Writes only to characteristics with WriteNoResponse; the call does not wait for the
        /// write to finish.
        /// </summary>
        public void WriteCharacteristicValue(BtCharacteristic characteristic)
        {
            // Cancel write if value, characteristic, or characteristic uuid are null
            if (characteristic?.Uuid == null || characteristic.Value == null)
            {
                return;
            }

            Java.Util.UUID targetUuid = Java.Util.UUID.FromString(characteristic.Uuid);
            // Precondition: a connection must hold a characteristic with this UUID, otherwise
            // First throws.
            BluetoothGattCharacteristic btCharacteristic = btCharacteristics.First(i => i.Uuid.Equals(targetUuid));
            if (btCharacteristic.Properties.HasFlag(GattProperty.WriteNoResponse))
            {
                btCharacteristic.SetValue(characteristic.Value.Bytes);
                btGatt.WriteCharacteristic(btCharacteristic);
            }
            else
            {
                Log.Info(Application.Context.PackageName, "Canceling Write : Characteristic does not allow write without response.");
                return;
            }
        }

        /// <summary>
        /// Completes when a bond broadcast arrives and btGatt's device is no longer Bonding: Bonded,
        /// or None when pairing was refused, and the connection then goes on unbonded.
        /// </summary>
        async Task BondWithPeripheralAsync(BluetoothDevice peripheral)
        {
            // A fresh receiver per bond attempt, unregistered in the finally block even when
            // bonding throws.
            var bondReceiver = new BtBondingBroadcastReceiver();
            var tcs = new TaskCompletionSource<object>();

            void BondStateChangedHandler(object s, EventArgs e)
            {
                // Every bond broadcast runs this check, and the check reads btGatt's device;
                // example: Bonding then None completes the task and the connection goes on
                // unbonded.
                if (btGatt?.Device?.BondState != Bond.Bonding)
                {
                    tcs.TrySetResult(null);
                }
            }

            try
            {
                // Registering before CreateBond ensures the first state change is not missed.
                Application.Context.RegisterReceiver(bondReceiver, new IntentFilter(BluetoothDevice.ActionBondStateChanged));
                bondReceiver.ActionBondStateChanged += BondStateChangedHandler;

                peripheral.CreateBond();

                await tcs.Task;
            }
            finally
            {
                Application.Context.UnregisterReceiver(bondReceiver);
                bondReceiver.ActionBondStateChanged -= BondStateChangedHandler;
            }
        }

        /// <summary>
        /// One builder is reused, and each Build captures the UUID set just before it; example: two
        /// UUIDs give two filters, each with one UUID.
        /// </summary>
        List<ScanFilter> BuildScanFilter(string[] serviceUuids)
        {
            var scanFilters = new List<ScanFilter>();
            var scanFilter = new ScanFilter.Builder();
            foreach (string serviceUuid in serviceUuids)
            {
                scanFilter.SetServiceUuid(ParcelUuid.FromString(serviceUuid));
                scanFilters.Add(scanFilter.Build());
            }

            return scanFilters;
        }

        void CharacteristicUpdatedHandler(object s, BtCharacteristicEventArgs e)
        {
            BtCharacteristicUpdated?.Invoke(s, e);
        }

        /// <summary>
        /// autoConnect is false; the result comes from the PeripheralConnected event rather than
        /// from ConnectGatt's return value.
        /// </summary>
        async Task<BluetoothGatt> ConnectToGattAsync(BluetoothDevice peripheral)
        {
            var tcs = new TaskCompletionSource<BluetoothGatt>();

            void PeripheralConnectedHandler(object s, BluetoothGattEventArgs e)
            {
                tcs.TrySetResult(e.Gatt);
            }

            try
            {
                btGattCallback.PeripheralConnected += PeripheralConnectedHandler;

                peripheral.ConnectGatt(Application.Context, false, btGattCallback);

                await tcs.Task;
            }
            finally 
            {
                btGattCallback.PeripheralConnected -= PeripheralConnectedHandler;
            }

            return tcs.Task.Result;
        }

        /// <summary>
        /// Returns the GATT carried by the ServicesDiscovered event, which ConnectToPeripheralAsync
        /// stores in btGatt.
        /// </summary>
        async Task<BluetoothGatt> FindServicesAsync(BluetoothGatt gatt)
        {
            var tcs = new TaskCompletionSource<BluetoothGatt>();

            void ServicesDiscoveredHandler(object s, BluetoothGattEventArgs e)
            {
                tcs.TrySetResult(e.Gatt);
            }

            try
            {
                btGattCallback.ServicesDiscovered += ServicesDiscoveredHandler;

                gatt.DiscoverServices();

                await tcs.Task;
            }
            finally 
            {
                btGattCallback.ServicesDiscovered -= ServicesDiscoveredHandler;
            }

            return tcs.Task.Result;
        }

        /// <summary>
        /// UUID strings are compared ignoring case, as ReadCharacteristicValueAsync compares them.
        /// An empty array lists every UUID, as StartScan's empty array filters nothing.
        /// </summary>
        static bool IsListed(string[] uuids, string uuid)
        {
            return uuids.Length == 0 || uuids.Contains(uuid, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Detaching here stops updates relaying after a disconnect; the next
        /// ConnectToPeripheralAsync attaches them again.
        /// </summary>
        void PeripheralDisconnectedHandler(object s, BluetoothGattEventArgs e)
        {
            btGattCallback.CharacteristicUpdated -= CharacteristicUpdatedHandler;
            btGattCallback.PeripheralDisconnected -= PeripheralDisconnectedHandler;

            // Reports the device of the GATT that disconnected, which can differ from btPeripheral
            // after a reconnect.
            BtPeripheralDisconnected?.Invoke(s, new BtPeripheralEventArgs { Peripheral = BtConvert.ToBtPeripheral(e.Gatt.Device) });
        }

        void PeripheralDiscoveredHandler(object s, BtPeripheralEventArgs e)
        {
            BtPeripheralDiscovered?.Invoke(s, e);
        }

        /// <summary>
        /// Enables notifications locally, then writes the enable value to the client configuration
        /// descriptor; completes on the next DescriptorUpdated event.
        /// </summary>
        async Task SetupNotificationAsync(BluetoothGattCharacteristic characteristic)
        {
            var tcs = new TaskCompletionSource<Object>();
            void DescriptorUpdatedHandler(object s, EventArgs e)
            {
                tcs.TrySetResult(null);
            }

            try
            {
                btGattCallback.DescriptorUpdated += DescriptorUpdatedHandler;

                // This is needed to enable notifications/indications from the peripheral.
                btGatt.SetCharacteristicNotification(characteristic, true);
                BluetoothGattDescriptor descriptor = characteristic.GetDescriptor(UUID.FromString(BtStatics.CLIENT_CHARACTERISTIC_DESCRIPTOR_CONFIGURATION));
                descriptor.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());

                btGatt.WriteDescriptor(descriptor);

                await tcs.Task;
            }
            finally
            {
                btGattCallback.DescriptorUpdated -= DescriptorUpdatedHandler;
            }
        }
    }

}
