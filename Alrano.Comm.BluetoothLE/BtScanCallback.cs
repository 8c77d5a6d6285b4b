/*
 * Relays each Android BLE scan result as a PeripheralDiscovered call carrying the result's device
 * converted by ToBtPeripheral.
 */
namespace Alrano.Comm.BluetoothLE
{
    using System;
    using Abstractions;
    using Android.Bluetooth;
    using Android.Bluetooth.LE;
    using Android.Runtime;

    class BtScanCallback : ScanCallback
    {
        public EventHandler<BtPeripheralEventArgs> PeripheralDiscovered;

        public override void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result)
        {
            Console.WriteLine("ScanCallback : OnScanResult");
            base.OnScanResult(callbackType, result);
            // No filtering or deduplication happens here, so a device reported repeatedly invokes
            // the handler each time.
            PeripheralDiscovered?.Invoke(this, new BtPeripheralEventArgs
            {
                Peripheral = result.Device.ToBtPeripheral()
            });
        }
    }
}
