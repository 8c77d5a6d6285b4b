// Stand-in for Android's Mono.Android API, with a simulated Bluetooth radio and peripheral; not Android.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Bluetooth;
using Android.Content;
using Java.Util;

namespace Android.App
{
    public static class Application
    {
        /// <summary>
        /// The one context of the process.
        /// </summary>
        public static Context Context { get; } = new Context();
    }
}

namespace Android.Content
{
    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class Context
    {
        public const string BluetoothService = "bluetooth";

        readonly BluetoothManager bluetoothManager = new BluetoothManager();
        readonly Dictionary<BroadcastReceiver, IntentFilter> receivers = new Dictionary<BroadcastReceiver, IntentFilter>();

        public string PackageName => "com.example.app";

        public object GetSystemService(string name)
        {
            // Every name other than bluetooth gives null here, while Android returns its matching
            // system service for other known names.
            return name == BluetoothService ? bluetoothManager : null;
        }

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            receivers[receiver] = filter;
        }

        /// <summary>
        /// Reaches each registered receiver whose filter holds the intent's action.
        /// </summary>
        public void SendBroadcast(Intent intent)
        {
            // Receivers run synchronously inside SendBroadcast in this stub; Android delivers
            // broadcasts asynchronously, on the main thread by default.
            foreach (var registered in receivers.Where(i => i.Value.Action == intent.Action).ToList())
            {
                registered.Key.OnReceive(this, intent);
            }
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            receivers.Remove(receiver);
        }
    }

    public class Intent
    {
        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }
    }

    public class IntentFilter
    {
        public IntentFilter(string action)
        {
            Action = action;
        }

        public string Action { get; }
    }
}

namespace Android.OS
{
    public class ParcelUuid
    {
        public ParcelUuid(UUID uuid)
        {
            Uuid = uuid;
        }

        public UUID Uuid { get; }

        public static ParcelUuid FromString(string uuid)
        {
            return new ParcelUuid(UUID.FromString(uuid));
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static void Info(string tag, string message)
        {
            Console.WriteLine("{0}: {1}", tag, message);
        }
    }
}

namespace Java.Util
{
    public class UUID
    {
        readonly Guid value;

        UUID(Guid value)
        {
            this.value = value;
        }

        public static UUID FromString(string uuid)
        {
            return new UUID(Guid.Parse(uuid));
        }

        public override bool Equals(object obj)
        {
            return obj is UUID other && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        /// <summary>
        /// The lower-case form, e.g. 00002902-0000-1000-8000-00805f9b34fb.
        /// </summary>
        public override string ToString()
        {
            return value.ToString();
        }
    }
}
