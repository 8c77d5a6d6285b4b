using System;
using System.Linq;
using System.Threading.Tasks;
using Alrano.Comm.BluetoothLE.Abstractions;
using Android.Bluetooth;
using Java.Util;

namespace Alrano.Comm.BluetoothLE.Example
{
    /// <summary>
    /// An app's part: puts a robot's controller in range on the Android stand-in, then runs each
    /// job through CrossBluetoothLE.Current.
    /// </summary>
    class Program
    {
        const string RobotService = "0000ff00-0000-1000-8000-00805f9b34fb";
        const string Battery = "0000ff01-0000-1000-8000-00805f9b34fb";
        const string Speed = "0000ff02-0000-1000-8000-00805f9b34fb";

        static async Task Main()
        {
            // Battery is readable and notifying and starts at 87, so the first read prints
            // Battery: 87%.
            var battery = new BluetoothGattCharacteristic(UUID.FromString(Battery), GattProperty.Read | GattProperty.Notify, new byte[] { 87 });
            var speed = new BluetoothGattCharacteristic(UUID.FromString(Speed), GattProperty.Read | GattProperty.WriteNoResponse, new byte[] { 0 });
            // The -58 is the signal that ReadRssiAsync reports later, as the tests show with -60.
            BluetoothDevice robot = BluetoothAdapter.DefaultAdapter.PutInRange("00:1A:7D:DA:71:13", -58,
                new BluetoothGattService(UUID.FromString(RobotService), battery, speed));

            IBluetoothLE ble = CrossBluetoothLE.Current;
            Console.WriteLine($"State: {ble.CheckBluetoothState()}");

            BtPeripheral found = null;
            // Only this handler sets found, so the connect below needs the scan to have reported
            // the robot before StopScan.
            ble.BtPeripheralDiscovered += (s, e) => Console.WriteLine($"Discovered: {(found = e.Peripheral).Id}");
            ble.StartScan(new[] { RobotService });
            ble.StopScan();
            Console.WriteLine("Scan stopped");

            // The ?. and ?? print null when the connect gives no peripheral, as the tests expect
            // for an invalid address.
            BtPeripheral invalid = await ble.ConnectToPeripheralAsync(new BtPeripheral { Id = "robot-1" }, new string[0], new string[0]);
            Console.WriteLine($"Connect to robot-1: {invalid?.Id ?? "null"}");

            BtPeripheral peripheral = await ble.ConnectToPeripheralAsync(found, new[] { RobotService }, new string[0]);
            foreach (BtService service in peripheral.Services)
            {
                Console.WriteLine($"Connected: {peripheral.Id} service {service.Uuid}: {string.Join(", ", service.Characteristics.Select(i => i.Uuid))}");
            }

            // A characteristic is named by its Uuid alone and is looked up on the connected
            // peripheral.
            BtValue level = await ble.ReadCharacteristicValueAsync(new BtCharacteristic { Uuid = Battery });
            Console.WriteLine($"Battery: {level.Bytes[0]}%");

            // Speed allows WriteNoResponse, so the write is kept and the read back prints 42.
            ble.WriteCharacteristicValue(new BtCharacteristic { Uuid = Speed, Value = new BtValue { Bytes = new byte[] { 42 } } });
            BtValue written = await ble.ReadCharacteristicValueAsync(new BtCharacteristic { Uuid = Speed });
            Console.WriteLine($"Speed written and read back: {written.Bytes[0]}");

            ble.BtCharacteristicUpdated += (s, e) => Console.WriteLine($"Updated: {e.Characteristic.Uuid} = {e.Characteristic.Value.Bytes[0]}");
            // The update handler is attached first, so this push prints the new value, 86.
            robot.Notify(battery, new byte[] { 86 });

            Console.WriteLine($"RSSI: {await ble.ReadRssiAsync()}");

            ble.BtPeripheralDisconnected += (s, e) => Console.WriteLine($"Disconnected: {e.Peripheral.Id}");
            ble.DisconnectFromPeripheral();
        }
    }
}
