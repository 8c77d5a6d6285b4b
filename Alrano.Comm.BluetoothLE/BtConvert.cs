/*
 * Converts Android Bluetooth objects into the library's own platform-neutral types, with a GATT
 * connection turned into a peripheral whose services and characteristics are converted in turn by
 * the other methods.
 */
using System.Linq;
using Android.Bluetooth;
using Alrano.Comm.BluetoothLE.Abstractions;

namespace Alrano.Comm.BluetoothLE
{
  internal static class BtConvert
  {
    #region Internals

    internal static BtCentralState ToBtCentralState(State state)
    {
      // Only Off and TurningOff count as powered off; TurningOn and any other state map to
      // Unknown.
      switch (state)
      {
        case State.Off:
        case State.TurningOff:
          return BtCentralState.PoweredOff;

        case State.On:
          return BtCentralState.PoweredOn;

        default:
          return BtCentralState.Unknown;
      }
    }

    internal static BtCharacteristic ToBtCharacteristic(this BluetoothGattCharacteristic characteristic)
    {
      // Never returns null: a null characteristic still yields an object whose Uuid and bytes are
      // null.
      return new BtCharacteristic
      {
        Uuid = characteristic?.Uuid?.ToString(),
        Value = new BtValue
        {
          Bytes = characteristic?.GetValue()
        }
      };
    }

    internal static BtPeripheral ToBtPeripheral(this BluetoothDevice peripheral)
    {
      if (peripheral == null)
      {
        return null;
      }

      return new BtPeripheral
      {
        Id = peripheral.Address
      };
    }

    internal static BtPeripheral ToBtPeripheral(BluetoothGatt gatt)
    {
      if (gatt?.Device == null)
      {
        return null;
      }

      var peripheral = new BtPeripheral
      {
        Id = gatt.Device.Address
      };

      // Services stays null when the GATT lists none, and a service without a Uuid becomes a null
      // entry in the array.
      peripheral.Services = gatt.Services?.Select(ToBtService).ToArray();

      return peripheral;
    }

    internal static BtService ToBtService(BluetoothGattService service)
    {
      if (service?.Uuid == null)
      {
        return null;
      }

      var btService = new BtService
      {
        Uuid = service.Uuid.ToString()
      };

      btService.Characteristics = service.Characteristics?.Select(ToBtCharacteristic).ToArray();

      return btService;
    }

    #endregion Internals
  }
}
