/*
 * Turns Android GATT callbacks into .NET events for the rest of the library. Every override that
 * receives a status logs a non-success value under the app's package name, calls the base
 * implementation, and then carries on as if it had succeeded, so the events it raises do not
 * reflect that status. Notifications and reads both surface as CharacteristicUpdated, connection
 * changes split into connected and disconnected events, and characteristic writes raise nothing.
 */
namespace Alrano.Comm.BluetoothLE
{
    using System;
    using Abstractions;
    using Android.Bluetooth;
    using Android.Bluetooth.LE;
    using Android.OS;
    using Android.Util;

    class BtGattCallback : BluetoothGattCallback
    {
        public event EventHandler<BtCharacteristicEventArgs> CharacteristicUpdated;

        public event EventHandler DescriptorUpdated;

        public event EventHandler<BluetoothGattEventArgs> PeripheralConnected;

        public event EventHandler<BluetoothGattEventArgs> PeripheralDisconnected;

        public event EventHandler<BluetoothGattEventArgs> ServicesDiscovered;

        public event EventHandler<BtRssiEventArgs> UpdatedRssi;

        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            base.OnCharacteristicChanged(gatt, characteristic);
            // Fires for a value pushed by the peripheral, and it shares CharacteristicUpdated with
            // reads, so subscribers cannot tell the two apart.
            CharacteristicUpdated?.Invoke(this, new BtCharacteristicEventArgs
            {
                Characteristic = characteristic.ToBtCharacteristic()
            });

            return;
        }

        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            if (status != GattStatus.Success)
            {
                Log.Info(Android.App.Application.Context.PackageName, string.Format("OnCharacteristicRead : {0}", status));
            }
            base.OnCharacteristicRead(gatt, characteristic, status);

            // Raised even after a failed read, carrying whatever value the characteristic object
            // holds at that point.
            CharacteristicUpdated?.Invoke(this, new BtCharacteristicEventArgs
            {
                Characteristic = characteristic.ToBtCharacteristic()
            });
        }

        public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            if (status != GattStatus.Success)
            {
                Log.Info(Android.App.Application.Context.PackageName, string.Format("OnCharacteristicWrite : {0}", status));
            }
            // Write completion only logs and raises no event, so callers cannot learn through this
            // class when a write has finished.
            base.OnCharacteristicWrite(gatt, characteristic, status);

        }

        public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
            if (status != GattStatus.Success)
            {
                Log.Info(Android.App.Application.Context.PackageName, string.Format("OnConnectionStateChange : {0}", status));
            }
            base.OnConnectionStateChange(gatt, status, newState);

            // Only Connected and Disconnected raise events, while Connecting and Disconnecting
            // fall to the default branch and are dropped. Because status is not checked, a
            // Disconnected state raises the disconnect event even when it arrives with an error
            // status.
            switch (newState)
            {
                case ProfileState.Connected:
                    PeripheralConnected?.Invoke(this, new BluetoothGattEventArgs
                    {
                        Gatt = gatt
                    });
                break;
                case ProfileState.Disconnected:
                    PeripheralDisconnected?.Invoke(this, new BluetoothGattEventArgs
                    {
                        Gatt = gatt
                    });
                break;
                default:break;
            }

            return;
        }

        public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
        {
            if (status != GattStatus.Success)
            {
                Log.Info(Android.App.Application.Context.PackageName, string.Format("OnDescriptorWrite : {0}", status));
            }
            base.OnDescriptorWrite(gatt, descriptor, status);

            // The event carries no descriptor or status, so subscribers cannot tell which
            // descriptor was written or whether the write succeeded.
            DescriptorUpdated?.Invoke(this, EventArgs.Empty);
        }

        public override void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, GattStatus status)
        {
            if (status != GattStatus.Success)
            {
                Log.Info(Android.App.Application.Context.PackageName, string.Format("OnReadRemoteRssi : {0}", status));
            }
            base.OnReadRemoteRssi(gatt, rssi, status);

            // Signal is the raw RSSI value Android reports in dBm, and after a failed read it is
            // passed on unchecked.
            UpdatedRssi?.Invoke(this, new BtRssiEventArgs
            {
                Signal = rssi
            });
        }

        public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
            if (status != GattStatus.Success)
            {
                Log.Info(Android.App.Application.Context.PackageName, string.Format("OnServicesDiscovered : {0}", status));
            }
            base.OnServicesDiscovered(gatt, status);

            // Subscribers receive the gatt object even when discovery failed and must inspect its
            // services themselves.
            ServicesDiscovered?.Invoke(this, new BluetoothGattEventArgs
            {
                Gatt = gatt
            });
        }
    }
}
