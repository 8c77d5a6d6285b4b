// Stand-in for Android's Mono.Android API, with a simulated Bluetooth radio and peripheral; not Android.
using System.Collections.Generic;
using System.Linq;
using Android.OS;

namespace Android.Bluetooth.LE
{
    public enum ScanCallbackType
    {
        AllMatches = 1
    }

    public class BluetoothLeScanner
    {
        readonly Dictionary<ScanCallback, IList<ScanFilter>> scans = new Dictionary<ScanCallback, IList<ScanFilter>>();

        /// <summary>
        /// Reports each matching device in range now, and each that comes in range until StopScan.
        /// </summary>
        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
        {
            scans[callback] = filters;
            foreach (BluetoothDevice device in BluetoothAdapter.DefaultAdapter.Devices.ToList())
            {
                // Results arrive inside StartScan in this stub, unlike Android, which delivers
                // them later on another thread.
                Report(callback, device);
            }
        }

        public void StopScan(ScanCallback callback)
        {
            scans.Remove(callback);
        }

        internal void Report(BluetoothDevice device)
        {
            foreach (ScanCallback callback in scans.Keys.ToList())
            {
                Report(callback, device);
            }
        }

        /// <summary>
        /// No filters match every device; a filter's service UUID matches a device that offers
        /// that service.
        /// </summary>
        void Report(ScanCallback callback, BluetoothDevice device)
        {
            if (scans.TryGetValue(callback, out IList<ScanFilter> filters)
                && (filters.Count == 0 || filters.Any(i => device.Services.Any(service => service.Uuid.Equals(i.ServiceUuid.Uuid)))))
            {
                callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult(device));
            }
        }
    }

    public abstract class ScanCallback
    {
        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result)
        {
        }
    }

    public class ScanFilter
    {
        ScanFilter(ParcelUuid serviceUuid)
        {
            ServiceUuid = serviceUuid;
        }

        public ParcelUuid ServiceUuid { get; }

        public class Builder
        {
            ParcelUuid serviceUuid;

            public ScanFilter Build()
            {
                return new ScanFilter(serviceUuid);
            }

            public Builder SetServiceUuid(ParcelUuid serviceUuid)
            {
                this.serviceUuid = serviceUuid;
                return this;
            }
        }
    }

    public class ScanResult
    {
        internal ScanResult(BluetoothDevice device)
        {
            Device = device;
        }

        public BluetoothDevice Device { get; }
    }

    public class ScanSettings
    {
        public class Builder
        {
            public ScanSettings Build()
            {
                return new ScanSettings();
            }
        }
    }
}
