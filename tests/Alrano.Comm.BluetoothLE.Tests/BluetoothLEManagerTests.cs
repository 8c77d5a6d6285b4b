using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alrano.Comm.BluetoothLE.Abstractions;
using Android.Bluetooth;
using Java.Util;
using Xunit;

// The stand-in's adapter and devices, and CrossBluetoothLE.Current, are shared by the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alrano.Comm.BluetoothLE.Tests
{
    /// <summary>
    /// Each job through CrossBluetoothLE.Current, on a peripheral of each test's own in range of
    /// the Android stand-in.
    /// </summary>
    public class BluetoothLEManagerTests : IDisposable
    {
        const string ServiceUuid = "0000ff00-0000-1000-8000-00805f9b34fb";
        const string NotifyUuid = "0000ff01-0000-1000-8000-00805f9b34fb";
        const string WriteUuid = "0000ff02-0000-1000-8000-00805f9b34fb";
        const string OtherServiceUuid = "0000ee00-0000-1000-8000-00805f9b34fb";
        const string CommandUuid = "0000ee01-0000-1000-8000-00805f9b34fb";

        /// <summary>
        /// Static, so addresses keep rising across every test instance; devices from earlier tests
        /// stay in range on the shared adapter, and reusing an address would clash with them.
        /// </summary>
        static int lastAddress;

        readonly IBluetoothLE ble = CrossBluetoothLE.Current;
        /// <summary>
        /// Instance fields, so each test gets new characteristic objects and values written in one
        /// test can't leak into another. Notifying starts at 1, writable at 2, and command at 3.
        /// Command has no Read flag, which the unreadable-characteristic test relies on.
        /// </summary>
        readonly BluetoothGattCharacteristic notifying = new BluetoothGattCharacteristic(UUID.FromString(NotifyUuid), GattProperty.Read | GattProperty.Notify, new byte[] { 1 });
        readonly BluetoothGattCharacteristic writable = new BluetoothGattCharacteristic(UUID.FromString(WriteUuid), GattProperty.Read | GattProperty.WriteNoResponse, new byte[] { 2 });
        readonly BluetoothGattCharacteristic command = new BluetoothGattCharacteristic(UUID.FromString(CommandUuid), GattProperty.WriteNoResponse, new byte[] { 3 });

        public void Dispose()
        {
            // xUnit calls this after every test, including failed ones.
            ble.DisconnectFromPeripheral();
        }

        [Fact]
        public void Current_IsOneManagerThatTurnsTheAdapterOn()
        {
            Assert.IsType<BluetoothLEManager>(ble);
            Assert.Same(ble, CrossBluetoothLE.Current);
            Assert.True(BluetoothAdapter.DefaultAdapter.IsEnabled);
        }

        [Fact]
        public void CheckBluetoothState_IsPoweredOnUnlessTheAdapterIsDisabled()
        {
            Assert.Equal(BtCentralState.PoweredOn, ble.CheckBluetoothState());
            BluetoothAdapter.DefaultAdapter.Disable();
            BtCentralState disabled = ble.CheckBluetoothState();
            // The adapter is turned back on before the assert, so a failing check still leaves it
            // enabled for later tests.
            BluetoothAdapter.DefaultAdapter.Enable();
            Assert.Equal(BtCentralState.Unavailable, disabled);
        }

        [Fact]
        public void StartScan_ReportsOnlyPeripheralsWithTheService()
        {
            BluetoothDevice robot = PutInRange();
            BluetoothDevice other = PutOtherInRange();
            List<string> found = Discovered(() =>
            {
                ble.StartScan(new[] { ServiceUuid });
                ble.StopScan();
            });
            // Contains rather than Equal, because devices from earlier tests are still in range
            // and may be reported too. The robot also offers the other service, but the filter
            // only asks for ServiceUuid, which the other device lacks.
            Assert.Contains(robot.Address, found);
            Assert.DoesNotContain(other.Address, found);
        }

        [Fact]
        public void StopScan_EndsAScanThatReportedEveryPeripheral()
        {
            BluetoothDevice during = null, after = null;
            List<string> found = Discovered(() =>
            {
                ble.StartScan(new string[0]);
                // Brought in range while the scan runs, so it must still be reported; after is
                // added once StopScan has ended the scan.
                during = PutOtherInRange();
                ble.StopScan();
                after = PutInRange();
            });
            Assert.Contains(during.Address, found);
            Assert.DoesNotContain(after.Address, found);
        }

        [Fact]
        public async Task ConnectToPeripheralAsync_BondsAndReturnsEveryServiceForEmptyArrays()
        {
            BluetoothDevice robot = PutInRange();
            BtPeripheral peripheral = await ConnectAsync(robot, new string[0], new string[0]);
            Assert.Equal(robot.Address, peripheral.Id);
            // Empty arrays keep every service and characteristic, in the order PutInRange gave
            // them.
            Assert.Equal(new[] { ServiceUuid, OtherServiceUuid }, peripheral.Services.Select(i => i.Uuid));
            Assert.Equal(new[] { NotifyUuid, WriteUuid }, peripheral.Services[0].Characteristics.Select(i => i.Uuid));
            Assert.Equal(Bond.Bonded, robot.BondState);
        }

        [Fact]
        public async Task ConnectToPeripheralAsync_GoesOnUnbondedWhenPairingIsRefused()
        {
            BluetoothDevice robot = PutInRange();
            robot.RefusesBonding = true;
            Task<BtPeripheral> connecting = ConnectAsync(robot, new string[0], new string[0]);
            // The stand-in answers at once, so a connect still waiting for a bond has not completed.
            Assert.True(connecting.IsCompleted);
            Assert.Equal(robot.Address, (await connecting).Id);
            Assert.Equal(Bond.None, robot.BondState);
        }

        [Fact]
        public async Task ConnectToPeripheralAsync_ClosesThePreviousConnection()
        {
            BluetoothDevice first = PutInRange();
            await ConnectAsync(first, new string[0], new string[0]);
            await ConnectAsync(PutInRange(), new string[0], new string[0]);
            BtCharacteristic updated = null;
            EventHandler<BtCharacteristicEventArgs> handler = (s, e) => updated = e.Characteristic;
            ble.BtCharacteristicUpdated += handler;
            // The first device is no longer connected, so its notification must not reach the
            // handler.
            first.Notify(notifying, new byte[] { 9 });
            ble.BtCharacteristicUpdated -= handler;
            Assert.Null(updated);
        }

        [Fact]
        public async Task ConnectToPeripheralAsync_KeepsOnlyTheGivenUuids()
        {
            // The service is given in upper case, so it only matches if UUID comparison ignores
            // case. WriteUuid is left out, so reading it below gives null.
            BtPeripheral peripheral = await ConnectAsync(PutInRange(), new[] { ServiceUuid.ToUpperInvariant() }, new[] { NotifyUuid });
            BtService service = Assert.Single(peripheral.Services);
            Assert.Equal(NotifyUuid, Assert.Single(service.Characteristics).Uuid);
            Assert.Null(await ble.ReadCharacteristicValueAsync(new BtCharacteristic { Uuid = WriteUuid }));
        }

        [Fact]
        public async Task ConnectToPeripheralAsync_GivesNullForAnInvalidAddress()
        {
            // The lower-case letters make this address invalid for the manager.
            BluetoothDevice lowerCase = BluetoothAdapter.DefaultAdapter.PutInRange("aa:00:00:00:00:01", -60);
            Assert.Null(await ConnectAsync(lowerCase, new string[0], new string[0]));
        }

        [Fact]
        public async Task ReadCharacteristicValueAsync_GivesThePeripheralsValue()
        {
            await ConnectAsync(PutInRange(), new string[0], new string[0]);
            // 2 is writable's starting value.
            Assert.Equal(new byte[] { 2 }, (await ble.ReadCharacteristicValueAsync(new BtCharacteristic { Uuid = WriteUuid })).Bytes);
        }

        [Fact]
        public async Task ReadCharacteristicValueAsync_GivesNullWhenNotReadable()
        {
            await ConnectAsync(PutInRange(), new string[0], new string[0]);
            Assert.Null(await ble.ReadCharacteristicValueAsync(new BtCharacteristic { Uuid = CommandUuid }));
        }

        [Fact]
        public async Task WriteCharacteristicValue_ReachesThePeripheral()
        {
            await ConnectAsync(PutInRange(), new string[0], new string[0]);
            ble.WriteCharacteristicValue(new BtCharacteristic { Uuid = WriteUuid, Value = new BtValue { Bytes = new byte[] { 42 } } });
            Assert.Equal(new byte[] { 42 }, writable.GetValue());
        }

        [Fact]
        public async Task WriteCharacteristicValue_SkipsACharacteristicWithoutWriteNoResponse()
        {
            await ConnectAsync(PutInRange(), new string[0], new string[0]);
            ble.WriteCharacteristicValue(new BtCharacteristic { Uuid = NotifyUuid, Value = new BtValue { Bytes = new byte[] { 42 } } });
            // Notifying lacks WriteNoResponse, so its starting 1 stays.
            Assert.Equal(new byte[] { 1 }, notifying.GetValue());
        }

        [Fact]
        public async Task BtCharacteristicUpdated_BringsANotifiedValue()
        {
            BluetoothDevice robot = PutInRange();
            await ConnectAsync(robot, new string[0], new string[0]);
            BtCharacteristic updated = null;
            EventHandler<BtCharacteristicEventArgs> handler = (s, e) => updated = e.Characteristic;
            ble.BtCharacteristicUpdated += handler;
            robot.Notify(notifying, new byte[] { 9 });
            ble.BtCharacteristicUpdated -= handler;
            Assert.Equal(NotifyUuid, updated.Uuid);
            Assert.Equal(new byte[] { 9 }, updated.Value.Bytes);
        }

        [Fact]
        public async Task ReadRssiAsync_GivesThePeripheralsSignal()
        {
            await ConnectAsync(PutInRange(), new string[0], new string[0]);
            // -60 is the signal PutInRange gave this device.
            Assert.Equal(-60, await ble.ReadRssiAsync());
        }

        [Fact]
        public async Task DisconnectFromPeripheral_RaisesBtPeripheralDisconnectedWithItsId()
        {
            BluetoothDevice robot = PutInRange();
            await ConnectAsync(robot, new string[0], new string[0]);
            string id = null;
            EventHandler<BtPeripheralEventArgs> handler = (s, e) => id = e.Peripheral.Id;
            ble.BtPeripheralDisconnected += handler;
            ble.DisconnectFromPeripheral();
            ble.BtPeripheralDisconnected -= handler;
            // The Id is the device address, the same one ConnectAsync passed in.
            Assert.Equal(robot.Address, id);
        }

        Task<BtPeripheral> ConnectAsync(BluetoothDevice device, string[] serviceUuids, string[] characteristicUuids)
        {
            return ble.ConnectToPeripheralAsync(new BtPeripheral { Id = device.Address }, serviceUuids, characteristicUuids);
        }

        List<string> Discovered(Action scan)
        {
            var found = new List<string>();
            // Collects the Id of each peripheral reported while scan runs; the handler is removed
            // before returning.
            EventHandler<BtPeripheralEventArgs> handler = (s, e) => found.Add(e.Peripheral.Id);
            ble.BtPeripheralDiscovered += handler;
            scan();
            ble.BtPeripheralDiscovered -= handler;
            return found;
        }

        static string NextAddress()
        {
            // X2 gives two upper-case hex digits. With lastAddress at 11, this gives
            // 00:00:00:00:00:0C.
            return $"00:00:00:00:00:{++lastAddress:X2}";
        }

        /// <summary>
        /// A peripheral of the other service alone.
        /// </summary>
        BluetoothDevice PutOtherInRange()
        {
            // Has a signal of -70 and one service with no characteristics, so a filter for
            // ServiceUuid never matches it.
            return BluetoothAdapter.DefaultAdapter.PutInRange(NextAddress(), -70, new BluetoothGattService(UUID.FromString(OtherServiceUuid)));
        }

        BluetoothDevice PutInRange()
        {
            // Reuses this instance's characteristic objects, so tests can check or push values
            // through them directly.
            return BluetoothAdapter.DefaultAdapter.PutInRange(NextAddress(), -60,
                new BluetoothGattService(UUID.FromString(ServiceUuid), notifying, writable),
                new BluetoothGattService(UUID.FromString(OtherServiceUuid), command));
        }
    }
}
