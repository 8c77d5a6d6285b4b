/*
 * Exposes one shared IBluetoothLE through Current, creating a BluetoothLEManager on first access.
 * With PublicationOnly, concurrent first calls may each run the factory, but every caller gets the
 * one instance that is stored, and a factory exception is not cached.
 */
using System;
using Alrano.Comm.BluetoothLE.Abstractions;

namespace Alrano.Comm.BluetoothLE
{
    public class CrossBluetoothLE
    {
        static Lazy<IBluetoothLE> Implementation = new Lazy<IBluetoothLE>(() => CreateBluetoothLE(), System.Threading.LazyThreadSafetyMode.PublicationOnly);
        
        public static IBluetoothLE Current
        {
            get
            {
                var ret = Implementation.Value;
                if (ret == null)
                {
                    // Reached only if the factory returns null.
                    throw NotImplementedInReferenceAssembly();
                }
                return ret;
            }
        }

        internal static Exception NotImplementedInReferenceAssembly()
        {
            return new NotImplementedException(
                "This functionality is not implemented in the portable version of this assembly.  You should reference the NuGet package from your main application project in order to reference the platform-specific implementation.");
        }

        static IBluetoothLE CreateBluetoothLE()
        {
            return new BluetoothLEManager();
        }
    }
}
