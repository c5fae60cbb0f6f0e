/*
 * Builds a list of PhysicalDiskInfo records by probing drive numbers 0 to 31 through NativeDisk.
 * GetLetters runs first and maps each volume letter to the disk numbers its extents lie on.
 * Discover then reads each drive's descriptor, length, seek penalty and alignment properties, and
 * joins the letter map by disk number. A disk counts as the system disk when one of its letters
 * equals the Windows folder root.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DiskCheckTW.Core.Models;

namespace DiskCheckTW.App.Hardware;

/// <summary>
/// Enumerates the machine's physical drives via raw IOCTLs (no WMI, no DiskPart).
/// Queries STORAGE_DEVICE_DESCRIPTOR and IOCTL_DISK_GET_LENGTH_INFO for each
/// \\.\PhysicalDrive{N}, and maps drive letters via each volume's
/// IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS. Disks that cannot be opened
/// (removed in the meantime) are silently skipped.
/// </summary>
public static class DiskDiscovery
{
    /// <summary>
    /// Starting output size for the volume extent query; GetLetters doubles it on each too-small
    /// reply (4096, 8192, and so on), and 1048576 is the last size tried.
    /// </summary>
    private const int VolumeExtentBufferLen = 4096;
    private const int VolumeExtentMaxLen = 1048576;

    public static IReadOnlyList<PhysicalDiskInfo> Discover()
    {
        var letters = GetLetters();
        // The root loses its trailing backslash, so "C:\" becomes "C:" and can match the "X:" keys
        // from GetLetters; a null root leaves every IsSystemDisk false.
        var systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))?.TrimEnd('\\');

        var disks = new List<PhysicalDiskInfo>();
        for (int index = 0; index < 32; index++)
        {
            // Read access is tried first; if that fails, a second handle with no access rights is
            // opened, which still permits the query IOCTLs below.
            using var handle = NativeDisk.Open($@"\\.\PhysicalDrive{index}", read: true);
            using var queryHandle = handle.IsInvalid ? NativeDisk.Open($@"\\.\PhysicalDrive{index}") : null;
            var h = handle.IsInvalid ? queryHandle : handle;
            if (h is null || h.IsInvalid)
                continue; // never opened even for query rights: disk not present, ignore.

            // Descriptor (bus, model, firmware).
            byte[]? descriptor = NativeDisk.Query(h, 0);

            // Total size.
            byte[] length = new byte[8];
            // The reply must fill all 8 bytes of the size; otherwise SizeBytes becomes 0.
            bool sizeOk = NativeDisk.Ioctl(h, NativeDisk.DiskLength, null, length, out int sizeReturned) && sizeReturned >= 8;

            if (descriptor is null && !sizeOk)
                continue;

            // The bus type is the 32-bit value at offset 28; a missing descriptor, or one shorter
            // than 32 bytes, yields "Unknown".
            string busName = descriptor is { Length: >= 32 } ? BusName(NativeDisk.U32(descriptor, 28)) : "Unknown";

            // Seek penalty: set for spinning disks, clear for flash.
            byte[]? seekPenalty = NativeDisk.Query(h, 7);
            // An NVMe bus decides on its own; otherwise a nonzero byte 8 of the seek penalty reply
            // means Hdd and zero means SataSsd, and no reply gives Unknown.
            var kind = busName == "NVMe" ? DriveKind.NvmeSsd
                : seekPenalty is { Length: >= 9 }
                ? seekPenalty[8] != 0 ? DriveKind.Hdd : DriveKind.SataSsd
                : DriveKind.Unknown;
            if (kind == DriveKind.SataSsd && (busName == "USB" || busName == "RAID"))
                kind = DriveKind.Unknown; // A missing seek penalty behind USB/RAID does not prove flash.

            // Logical sector size from the access alignment descriptor.
            byte[]? alignment = NativeDisk.Query(h, 6);
            // The value at offset 16 is kept only if the reply has at least 20 bytes and the value
            // lies between 1 and int.MaxValue; a reported 0 gives null.
            var logicalSectorSize = alignment is { Length: >= 20 } && NativeDisk.U32(alignment, 16) is > 0 and var raw && raw <= int.MaxValue
                ? (int?)NativeDisk.U32(alignment, 16) : null;

            var driveLetters = letters.Where(x => x.Value.Contains(index)).Select(x => x.Key).ToArray();
            var model = DescriptorString(descriptor, 16) ?? "";
            disks.Add(new PhysicalDiskInfo
            {
                Index = index,
                Vendor = DescriptorString(descriptor, 12) ?? InferVendor(model),
                Model = model,
                Firmware = DescriptorString(descriptor, 20),
                Serial = DescriptorString(descriptor, 24),
                SizeBytes = sizeOk ? (long)NativeDisk.U64(length, 0) : 0,
                LogicalSectorSize = logicalSectorSize,
                Kind = kind,
                BusType = busName,
                DriveLetters = driveLetters,
                IsSystemDisk = systemRoot is not null && driveLetters.Contains(systemRoot, StringComparer.OrdinalIgnoreCase)
            });
        }
        return disks;
    }

    /// <summary>
    /// Opens each volume from A: to Z: with no access rights and records the disk number of every
    /// extent. Letters that cannot be opened, whose query fails, or whose reply is inconsistent are
    /// left out.
    /// </summary>
    private static Dictionary<string, HashSet<int>> GetLetters()
    {
        var letters = new Dictionary<string, HashSet<int>>();
        for (char letter = 'A'; letter <= 'Z'; letter++)
        {
            using var handle = NativeDisk.Open($@"\\.\{letter}:");
            if (handle.IsInvalid)
                continue;

            var buffer = new byte[VolumeExtentBufferLen];
            bool ok = NativeDisk.Ioctl(handle, NativeDisk.VolumeExtents, null, buffer, out int returned);
            // Win32 errors 122 and 234 signal a too-small buffer; only they trigger a retry with
            // double the size, and any other error ends the loop with ok false.
            while (!ok && (Marshal.GetLastWin32Error() is 122 or 234) && buffer.Length < VolumeExtentMaxLen)
            {
                buffer = new byte[buffer.Length * 2];
                ok = NativeDisk.Ioctl(handle, NativeDisk.VolumeExtents, null, buffer, out returned);
            }
            // 32 bytes is the 8-byte header plus one 24-byte extent, so a reply without a full
            // extent is skipped.
            if (!ok || returned < 32)
                continue;

            uint extentCount = NativeDisk.U32(buffer, 0);
            // Rejects counts the returned bytes cannot hold: with returned 56, (56 - 8) / 24 = 2,
            // so a count of 3 skips the letter.
            if (extentCount > (returned - 8) / 24)
                continue;

            var set = new HashSet<int>();
            for (int i = 0; i < extentCount; i++)
                set.Add((int)NativeDisk.U32(buffer, 8 + i * 24)); // DiskNumber of extent i
            letters[$"{letter}:"] = set;
        }
        return letters;
    }

    /// <summary>STORAGE_DEVICE_DESCRIPTOR stores strings as offset to an ASCII NUL string.</summary>
    private static string? DescriptorString(byte[]? descriptor, int offset)
    {
        // The offset field is the byte position of the string, and 0 means absent.
        if (descriptor is null || descriptor.Length < offset + 4)
            return null;
        uint position = NativeDisk.U32(descriptor, offset);
        if (position == 0 || position >= descriptor.Length)
            return null;
        // The string ends at the first zero byte or at the buffer end, and is trimmed. An empty
        // result becomes null, so an offset of 64 pointing at "ABC" followed by a zero gives
        // "ABC".
        int end = Array.IndexOf(descriptor, (byte)0, (int)position);
        if (end < 0)
            end = descriptor.Length;
        string value = Encoding.ASCII.GetString(descriptor, (int)position, end - (int)position).Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>Fallback when the device does not report VendorId.</summary>
    private static string? InferVendor(string model)
    {
        // Prefixes are tested in order and the first match wins, so "WDC" comes before "WD"; no
        // match, including an empty model, yields null.
        string m = model.TrimStart();
        return m.StartsWith("Samsung", StringComparison.OrdinalIgnoreCase) ? "Samsung"
            : m.StartsWith("WDC", StringComparison.OrdinalIgnoreCase) || m.StartsWith("WD", StringComparison.OrdinalIgnoreCase) ? "Western Digital"
            : m.StartsWith("Seagate", StringComparison.OrdinalIgnoreCase) || m.StartsWith("ST", StringComparison.OrdinalIgnoreCase) ? "Seagate"
            : m.StartsWith("TOSHIBA", StringComparison.OrdinalIgnoreCase) ? "TOSHIBA"
            : m.StartsWith("Crucial", StringComparison.OrdinalIgnoreCase) || m.StartsWith("CT", StringComparison.OrdinalIgnoreCase) ? "Crucial"
            : m.StartsWith("Kingston", StringComparison.OrdinalIgnoreCase) ? "Kingston"
            : m.StartsWith("Intel", StringComparison.OrdinalIgnoreCase) ? "Intel"
            : m.StartsWith("SanDisk", StringComparison.OrdinalIgnoreCase) ? "SanDisk"
            : m.StartsWith("HGST", StringComparison.OrdinalIgnoreCase) ? "HGST"
            : m.StartsWith("Micron", StringComparison.OrdinalIgnoreCase) ? "Micron"
            : m.StartsWith("SK hynix", StringComparison.OrdinalIgnoreCase) ? "SK hynix"
            : m.StartsWith("ADATA", StringComparison.OrdinalIgnoreCase) ? "ADATA"
            : m.StartsWith("Transcend", StringComparison.OrdinalIgnoreCase) ? "Transcend"
            : m.StartsWith("Lexar", StringComparison.OrdinalIgnoreCase) ? "Lexar"
            : m.StartsWith("Phison", StringComparison.OrdinalIgnoreCase) ? "Phison"
            : null;
    }

    /// <summary>Maps STORAGE_BUS_TYPE to a display name.</summary>
    private static string BusName(uint bus) => bus switch
    {
        3 => "ATA",
        7 => "USB",
        8 => "RAID",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        14 => "Virtual",
        17 => "NVMe",
        18 => "SCM",
        19 => "UFS",
        _ => "Unknown"
    };
}
