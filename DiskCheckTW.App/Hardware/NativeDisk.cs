/*
 * Wraps kernel32's CreateFileW and DeviceIoControl for DiskDiscovery. Open returns a
 * SafeFileHandle, and Ioctl sends a control code with byte-array buffers. Query builds a storage
 * property request on top of Ioctl, and U32 and U64 decode little-endian fields from the replies.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskCheckTW.App.Hardware;

/// <summary>Low-level kernel32 interop for physical-disk enumeration.</summary>
internal static class NativeDisk
{
    /// <summary>
    /// Control codes passed to DeviceIoControl through Ioctl.
    /// </summary>
    internal const uint StorageQuery = 0x002D1400;
    internal const uint DiskLength = 0x0007405C;
    internal const uint VolumeExtents = 0x00560000;
    internal const uint AtaPassThrough = 0x0004D02C;
    internal const uint SmartReceive = 0x0007C088;

    internal const uint ShareReadWrite = 0x3;
    internal const uint OpenExisting = 3;

    /// <summary>
    /// SetLastError lets callers read the failure code with Marshal.GetLastWin32Error, which the
    /// retry loop in GetLetters relies on.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
                                                    nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle handle, uint code,
                                               byte[]? input, int inputLength,
                                               [Out] byte[]? output, int outputLength,
                                               out int returned, nint overlapped);

    /// <summary>
    /// Access 0 opens the device for queries only, while read true asks for GENERIC_READ; both
    /// modes share read and write with other openers.
    /// </summary>
    internal static SafeFileHandle Open(string path, bool read = false) =>
        CreateFileW(path, read ? 0x80000000 : 0, ShareReadWrite, nint.Zero, OpenExisting, 0, nint.Zero);

    internal static SafeFileHandle OpenForSmartQuery(string path) =>
        CreateFileW(path, 0x80000000 | 0x40000000, ShareReadWrite, nint.Zero, OpenExisting, 0, nint.Zero);

    internal static bool Ioctl(SafeFileHandle handle, uint code, byte[]? input, byte[] output, out int returned) =>
        DeviceIoControl(handle, code, input, input?.Length ?? 0, output, output.Length, out returned, nint.Zero);

    /// <summary>Issues STORAGE_PROPERTY_QUERY with <paramref name="property"/>.
    /// Returns the descriptor bytes, or null if unsupported (no seek penalty, USB adapter, etc.).</summary>
    internal static byte[]? Query(SafeFileHandle handle, uint property, int size = 1024)
    {
        var input = new byte[12]; // PropertyId, QueryType=0(PropertyStandardQuery), AdditionalParameters=0
        BinaryPrimitives.WriteUInt32LittleEndian(input, property);
        var output = new byte[size];
        // Replies shorter than 8 bytes count as unsupported. On success the result is a copy
        // trimmed to the returned length, so callers check its Length before reading fields.
        return Ioctl(handle, StorageQuery, input, output, out int returned) && returned >= 8
            ? output.AsSpan(0, returned).ToArray()
            : null;
    }

    /// <summary>
    /// AsSpan throws when offset plus width runs past the array, which is why callers check lengths
    /// first.
    /// </summary>
    internal static uint U32(byte[] data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset, 4));

    internal static ulong U64(byte[] data, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset, 8));
}
