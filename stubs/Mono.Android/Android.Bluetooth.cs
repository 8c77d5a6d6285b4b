// Stand-in for Android's Mono.Android API, with a simulated Bluetooth radio and peripheral; not Android.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Java.Util;

namespace Android.Bluetooth
{
    /// <summary>
    /// Imitates Android's Bluetooth classes with an in-memory radio and peripherals. PutInRange
    /// adds a device, and ConnectGatt links a client BluetoothGatt to it. Each GATT operation runs
    /// only while that client is still in the device's Gatts list. Clients work on copies of the
    /// peripheral's services, so reads, writes and notifications carry values between each copy and
    /// its Remote original.
    /// </summary>
    public enum Bond
    {
        None = 10,
        Bonding = 11,
        Bonded = 12
    }

    [Flags]
    public enum GattProperty
    {
        Read = 2,
        WriteNoResponse = 4,
        Notify = 16
    }

    public enum GattStatus
    {
        Success = 0
    }

    public enum ProfileState
    {
        Disconnected = 0,
        Connected = 2
    }

    public enum State
    {
        Off = 10,
        On = 12,
        TurningOff = 13
    }

    /// <summary>
    /// The simulated radio: off until Enable, and the peripherals in range.
    /// </summary>
    public class BluetoothAdapter
    {
        bool enabled;

        /// <summary>
        /// Never null in this stub, while Android gives null on a device without Bluetooth.
        /// </summary>
        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        public LE.BluetoothLeScanner BluetoothLeScanner { get; } = new LE.BluetoothLeScanner();

        public bool IsEnabled => enabled;

        public State State => enabled ? State.On : State.Off;

        internal List<BluetoothDevice> Devices { get; } = new List<BluetoothDevice>();

        /// <summary>
        /// Six pairs of upper-case hex digits separated by colons.
        /// </summary>
        public static bool CheckBluetoothAddress(string address)
        {
            return address != null && Regex.IsMatch(address, @"^[0-9A-F]{2}(:[0-9A-F]{2}){5}\z");
        }

        public bool Disable()
        {
            enabled = false;
            return true;
        }

        /// <summary>
        /// The radio turns on at once here, while Android enables asynchronously and passes through
        /// TurningOn, a State value this stub does not define.
        /// </summary>
        public bool Enable()
        {
            enabled = true;
            return true;
        }

        /// <summary>
        /// The device in range with that address; any other address gives a device that never
        /// connects.
        /// </summary>
        public BluetoothDevice GetRemoteDevice(string address)
        {
            // This stub makes no address check, while Android throws for an address that
            // CheckBluetoothAddress rejects.
            return Devices.FirstOrDefault(i => i.Address == address) ?? new BluetoothDevice(address, 0, new BluetoothGattService[0]);
        }

        /// <summary>
        /// Simulated side: puts a peripheral in range, where running scans see it.
        /// </summary>
        public BluetoothDevice PutInRange(string address, int rssi, params BluetoothGattService[] services)
        {
            var device = new BluetoothDevice(address, rssi, services);
            Devices.Add(device);
            BluetoothLeScanner.Report(device);
            return device;
        }
    }

    public class BluetoothDevice
    {
        public const string ActionBondStateChanged = "android.bluetooth.device.action.BOND_STATE_CHANGED";

        internal BluetoothDevice(string address, int rssi, BluetoothGattService[] services)
        {
            Address = address;
            Rssi = rssi;
            Services = services;
        }

        public string Address { get; }

        public Bond BondState { get; internal set; } = Bond.None;

        /// <summary>
        /// The connected clients.
        /// </summary>
        internal List<BluetoothGatt> Gatts { get; } = new List<BluetoothGatt>();

        /// <summary>
        /// Simulated side: the peripheral refuses pairing, so CreateBond ends in Bond.None.
        /// </summary>
        public bool RefusesBonding { get; set; }

        internal int Rssi { get; }

        /// <summary>
        /// The peripheral's own services, whose values only a write or its own notify changes.
        /// </summary>
        internal BluetoothGattService[] Services { get; }

        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback)
        {
            var gatt = new BluetoothGatt(this, callback);
            if (BluetoothAdapter.DefaultAdapter.Devices.Contains(this))
            {
                Gatts.Add(gatt);
                // The callback runs before ConnectGatt returns, while Android reports connection
                // changes later on another thread.
                callback.OnConnectionStateChange(gatt, GattStatus.Success, ProfileState.Connected);
            }
            return gatt;
        }

        public bool CreateBond()
        {
            // This stub jumps straight to the final state and broadcasts an intent with no extras,
            // while Android passes through Bonding and puts the device and the bond states in the
            // broadcast.
            BondState = RefusesBonding ? Bond.None : Bond.Bonded;
            Application.Context.SendBroadcast(new Intent(ActionBondStateChanged));
            return true;
        }

        /// <summary>
        /// Simulated side: the peripheral sets its characteristic's value and notifies its clients.
        /// </summary>
        public void Notify(BluetoothGattCharacteristic characteristic, byte[] value)
        {
            characteristic.SetValue(value);
            foreach (BluetoothGatt gatt in Gatts.ToList())
            {
                gatt.Notify(characteristic);
            }
        }
    }

    /// <summary>
    /// A client's connection; once disconnected, nothing more reaches its callback.
    /// </summary>
    public class BluetoothGatt
    {
        readonly BluetoothGattCallback callback;
        readonly HashSet<BluetoothGattCharacteristic> notifying = new HashSet<BluetoothGattCharacteristic>();
        readonly List<BluetoothGattService> services = new List<BluetoothGattService>();
        readonly HashSet<BluetoothGattCharacteristic> subscribed = new HashSet<BluetoothGattCharacteristic>();

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            Device = device;
            this.callback = callback;
        }

        public BluetoothDevice Device { get; }

        /// <summary>
        /// Empty until DiscoverServices, then the client's own copies of the peripheral's services.
        /// </summary>
        public IList<BluetoothGattService> Services => services;

        /// <summary>
        /// Releases the client; unlike Disconnect, nothing reaches its callback.
        /// </summary>
        public void Close()
        {
            Device.Gatts.Remove(this);
        }

        public void Disconnect()
        {
            Run(() =>
            {
                Device.Gatts.Remove(this);
                callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected);
            });
        }

        public bool DiscoverServices()
        {
            return Run(() =>
            {
                services.Clear();
                services.AddRange(Device.Services.Select(i => i.Copy()));
                callback.OnServicesDiscovered(this, GattStatus.Success);
            });
        }

        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            return Run(() =>
            {
                characteristic.SetValue(characteristic.Remote.GetValue());
                callback.OnCharacteristicRead(this, characteristic, GattStatus.Success);
            });
        }

        public bool ReadRemoteRssi()
        {
            return Run(() => callback.OnReadRemoteRssi(this, Device.Rssi, GattStatus.Success));
        }

        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            if (enable)
            {
                notifying.Add(characteristic);
            }
            else
            {
                notifying.Remove(characteristic);
            }
            return true;
        }

        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            return Run(() =>
            {
                characteristic.Remote.SetValue(characteristic.GetValue());
                callback.OnCharacteristicWrite(this, characteristic, GattStatus.Success);
            });
        }

        /// <summary>
        /// Writing EnableNotificationValue to the 0x2902 descriptor asks the peripheral to notify
        /// this client; any other value stops it.
        /// </summary>
        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            return Run(() =>
            {
                if (descriptor.GetValue().SequenceEqual(BluetoothGattDescriptor.EnableNotificationValue))
                {
                    subscribed.Add(descriptor.Characteristic);
                }
                else
                {
                    subscribed.Remove(descriptor.Characteristic);
                }
                callback.OnDescriptorWrite(this, descriptor, GattStatus.Success);
            });
        }

        /// <summary>
        /// Reaches the callback for the client's copy of the peripheral's characteristic when both
        /// SetCharacteristicNotification and the descriptor write turned notifications on.
        /// </summary>
        internal void Notify(BluetoothGattCharacteristic remote)
        {
            foreach (BluetoothGattCharacteristic characteristic in subscribed.Where(i => i.Remote == remote && notifying.Contains(i)).ToList())
            {
                characteristic.SetValue(remote.GetValue());
                callback.OnCharacteristicChanged(this, characteristic);
            }
        }

        /// <summary>
        /// Every callback runs inside the calling method here, while Android delivers GATT
        /// callbacks asynchronously after the call has returned.
        /// </summary>
        bool Run(Action operation)
        {
            bool connected = Device.Gatts.Contains(this);
            if (connected)
            {
                operation();
            }
            return connected;
        }
    }

    public abstract class BluetoothGattCallback
    {
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
        }

        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
        }

        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
        }

        public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
        }

        public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
        {
        }

        public virtual void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, GattStatus status)
        {
        }

        public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
        }
    }

    public class BluetoothGattCharacteristic
    {
        readonly BluetoothGattDescriptor configuration;
        byte[] value;

        /// <summary>
        /// A Notify characteristic carries the 0x2902 descriptor.
        /// </summary>
        public BluetoothGattCharacteristic(UUID uuid, GattProperty properties, byte[] value)
        {
            Uuid = uuid;
            Properties = properties;
            this.value = value;
            if (properties.HasFlag(GattProperty.Notify))
            {
                configuration = new BluetoothGattDescriptor(this);
            }
        }

        public GattProperty Properties { get; }

        public UUID Uuid { get; }

        /// <summary>
        /// For a client's copy, the peripheral's own characteristic.
        /// </summary>
        internal BluetoothGattCharacteristic Remote { get; set; }

        public BluetoothGattDescriptor GetDescriptor(UUID uuid)
        {
            return configuration?.Uuid.Equals(uuid) == true ? configuration : null;
        }

        public byte[] GetValue()
        {
            return value;
        }

        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }

        /// <summary>
        /// The client's copy holds no value until a read or a notification.
        /// </summary>
        internal BluetoothGattCharacteristic Copy()
        {
            return new BluetoothGattCharacteristic(Uuid, Properties, null) { Remote = this };
        }
    }

    public class BluetoothGattDescriptor
    {
        public static readonly byte[] EnableNotificationValue = { 1, 0 };

        byte[] value;

        internal BluetoothGattDescriptor(BluetoothGattCharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public BluetoothGattCharacteristic Characteristic { get; }

        public UUID Uuid { get; } = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");

        public byte[] GetValue()
        {
            return value;
        }

        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }
    }

    public class BluetoothGattService
    {
        public BluetoothGattService(UUID uuid, params BluetoothGattCharacteristic[] characteristics)
        {
            Uuid = uuid;
            Characteristics = characteristics;
        }

        public IList<BluetoothGattCharacteristic> Characteristics { get; }

        public UUID Uuid { get; }

        internal BluetoothGattService Copy()
        {
            return new BluetoothGattService(Uuid, Characteristics.Select(i => i.Copy()).ToArray());
        }
    }

    public class BluetoothManager
    {
        public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;
    }
}
