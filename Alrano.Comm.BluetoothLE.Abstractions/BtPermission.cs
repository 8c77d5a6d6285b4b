/*
 * Marked with Flags, and each value is a distinct power of two, so they combine with OR; for
 * example, Readable | Writable is 3.
 */
using System;

namespace Alrano.Comm.BluetoothLE.Abstractions
{
    [Flags]
    public enum BtPermission
    {
        None = 0,
        Readable = 1,
        Writable = 2,
        ReadEncryptionRequired = 4,
        WriteEncryptionRequired = 8
    }
}
