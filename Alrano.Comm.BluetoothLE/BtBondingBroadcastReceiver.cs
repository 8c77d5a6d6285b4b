/*
 * Raises ActionBondStateChanged for every broadcast it receives, without reading the intent;
 * BondWithPeripheralAsync checks the bond state itself.
 */
using System;
using Android.App;
using Android.Bluetooth;
using Android.Content;

namespace Alrano.Comm.BluetoothLE
{
    class BtBondingBroadcastReceiver : BroadcastReceiver
    {
        public event EventHandler ActionBondStateChanged;

        public override void OnReceive(Context context, Intent intent)
        {
            ActionBondStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
