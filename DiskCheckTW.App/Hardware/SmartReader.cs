/*
 * Reads drive health data for one disk and returns a copy of its PhysicalDiskInfo carrying ATA
 * SMART data, an NVMe health log or a localized reason why neither is available. Read picks the
 * path from BusType: ATA and SATA go through ReadAta, which gathers the attribute page, thresholds
 * and the drive's own pass/fail status through AtaCommand, with the legacy SMART IOCTLs as
 * fallbacks; NVMe goes through ReadNvme's storage protocol query. AtaCommand sends only three
 * SMART feature codes, and exceptions raised during the reads become a reason instead of escaping.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using DiskCheckTW.Core.Models;
using Microsoft.Win32.SafeHandles;
using static DiskCheckTW.App.Hardware.NativeDisk;

namespace DiskCheckTW.App.Hardware;

public static class SmartReader
{
    /// <summary>
    /// Size of one SMART data page and of the data buffer for both read commands.
    /// </summary>
    private const int Sector = 512;

    /// <summary>
    /// At most one of the two health results is set, and the reason is set whenever both are null.
    /// </summary>
    public static PhysicalDiskInfo Read(PhysicalDiskInfo disk)
    {
        AtaSmartData? ata = null;
        NvmeHealthLog? nvme = null;
        string? unavailableReason = null;

        try
        {
            // USB, RAID and any other bus type get a reason without opening the device.
            if (disk.BusType is not ("ATA" or "SATA" or "NVMe"))
            {
                unavailableReason = disk.BusType switch
                {
                    "USB" => L.T("U128"),
                    "RAID" => L.T("U129"),
                    _ => L.T("U130"),
                };
            }
            else
            {
                // When the query handle fails, only NVMe disks retry with Open; the first
                // failure's error code is saved before the second open can overwrite it.
                using var metadata = OpenForSmartQuery(disk.DevicePath);
                int metadataError = metadata.IsInvalid ? Marshal.GetLastWin32Error() : 0;
                using SafeFileHandle? legacy = metadata.IsInvalid && disk.BusType == "NVMe" ? Open(disk.DevicePath, true) : null;
                var handle = metadata.IsInvalid ? legacy : metadata;
                if (handle is null || handle.IsInvalid)
                {
                    // The error comes from whichever open ran last; code 5 picks a distinct
                    // message.
                    int error = legacy is null ? metadataError : Marshal.GetLastWin32Error();
                    unavailableReason = error == 5 ? L.T("U123") : L.T("U124");
                }
                else if (disk.BusType == "NVMe")
                {
                    nvme = ReadNvme(handle);
                    if (nvme is null)
                        unavailableReason = L.T("U125");
                }
                else
                {
                    ata = ReadAta(handle, disk);
                    if (ata is null)
                        unavailableReason = Marshal.GetLastWin32Error() == 5 ? L.T("U126") : L.T("U127");
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions become a reason, so callers get a result for every disk.
            unavailableReason = ex is UnauthorizedAccessException ? L.T("U131") : L.F("U132", ex.Message);
        }

        // A new instance is built field by field; the input disk is left unchanged.
        return new PhysicalDiskInfo
        {
            Index = disk.Index,
            Model = disk.Model,
            Vendor = disk.Vendor,
            Serial = disk.Serial,
            Firmware = disk.Firmware,
            SizeBytes = disk.SizeBytes,
            LogicalSectorSize = disk.LogicalSectorSize,
            Kind = disk.Kind,
            BusType = disk.BusType,
            DriveLetters = disk.DriveLetters,
            IsSystemDisk = disk.IsSystemDisk,
            AtaSmart = ata,
            NvmeHealth = nvme,
            HealthUnavailableReason = unavailableReason,
        };
    }

    private static AtaSmartData? ReadAta(SafeFileHandle handle, PhysicalDiskInfo disk)
    {
        int driveIndex = disk.Index;
        byte[]? page = ReadAtaPage(handle, 0xD0 /* SMART READ DATA */, driveIndex);
        if (page is null)
            return null;

        // Threshold reads can be rejected by some bridges even when SMART READ DATA works, so its
        // absence must not discard raw values.
        byte[]? thresholdPage = ReadAtaPage(handle, 0xD1 /* SMART READ THRESHOLDS */, driveIndex);

        // SMART RETURN STATUS is the drive's own prediction. Prefer the ATA pass-through task-file path;
        // if a bridge rejects it, the legacy SMART IOCTL status fills in.
        bool? returnStatus = null;
        // No data phase, so a successful reply is only the 48-byte header.
        byte[]? status = AtaCommand(handle, 0xDA /* SMART RETURN STATUS */, 0);
        if (status is { Length: >= 48 })
        {
            // 9 + 28 + 6 = 43 and 44 are bytes 40+3 and 40+4 of the reply, the same positions
            // where AtaCommand wrote 4Fh and C2h in the request.
            byte cylLow = status[9 + 28 + 6];
            byte cylHigh = status[9 + 28 + 7];
            if (cylLow == 0x4F && cylHigh == 0xC2)
                returnStatus = false;
            else if (cylLow == 0xF4 && cylHigh == 0x2C)
                returnStatus = true;
        }
        else
        {
            returnStatus = ReadLegacyStatus(handle, driveIndex);
        }

        // Entries with ID zero are empty slots; a missing threshold page leaves every Threshold
        // null.
        var thresholds = new Dictionary<byte, byte>();
        if (thresholdPage is not null)
        {
            // Thirty 12-byte entries from offset 2 end at byte 362, inside the 512-byte page.
            for (int j = 0; j < 30; j++)
            {
                int thrEntry = 2 + j * 12;
                if (thresholdPage[thrEntry] != 0)
                    thresholds[thresholdPage[thrEntry]] = thresholdPage[thrEntry + 1];
            }
        }

        var attributes = new List<SmartAttribute>();
        for (int i = 0; i < 30; i++)
        {
            int entry = 2 + i * 12;
            byte id = page[entry];
            if (id == 0)
                continue;

            ulong raw = 0;
            // Six raw bytes, little-endian from entry+5: bytes 01 02 00 00 00 00 give 0x0201 =
            // 513.
            for (int j = 0; j < 6; j++)
                raw |= (ulong)page[entry + 5 + j] << (8 * j);

            attributes.Add(new SmartAttribute
            {
                Id = id,
                Flags = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(entry + 1, 2)),
                Current = page[entry + 3],
                Worst = page[entry + 4],
                Threshold = thresholds.TryGetValue(id, out byte t) ? t : null,
                Raw = raw,
            });
        }

        // A page with no non-empty entries counts as unreadable.
        if (attributes.Count == 0)
            return null;

        // The profile is detected from the unnamed attributes and then names each one, so the
        // attributes are rebuilt rather than altered.
        string profile = Core.Analysis.SmartProfiles.Detect(disk, attributes);
        var localized = attributes.Select(a => new SmartAttribute
        {
            Id = a.Id,
            Name = Core.Analysis.SmartProfiles.NameOf(profile, a.Id),
            Flags = a.Flags,
            Current = a.Current,
            Worst = a.Worst,
            Threshold = a.Threshold,
            Raw = a.Raw,
        }).ToArray();

        return new AtaSmartData
        {
            Attributes = localized,
            VendorProfile = profile,
            SmartReturnStatusFailing = returnStatus,
        };
    }

    /// <summary>Legacy SMART_SEND_DRIVE_COMMAND path for bridges that reject the ATA pass-through command. INPUT-ONLY.</summary>
    private static bool? ReadLegacyStatus(SafeFileHandle handle, int driveIndex)
    {
        // Same shape as the page fallback in ReadAtaPage but with the RETURN STATUS feature and
        // buffer size 8 in the first four bytes; byte 9 sets bit 4 for odd indices, so index 1
        // gives 0xB0, and byte 12 keeps only the index's low byte.
        var request = new byte[33]; // SENDCMDINPARAMS
        request[4] = 0xDA;
        request[5] = 1;
        request[6] = 1;
        request[7] = 0x4F;
        request[8] = 0xC2;
        request[9] = (byte)(0xA0 | ((driveIndex & 1) << 4));
        request[10] = 0xB0;
        request[12] = (byte)driveIndex;
        var output = new byte[24];
        BinaryPrimitives.WriteUInt32LittleEndian(request, 8);

        // An IOCTL failure, a short reply or a nonzero byte 4 gives null; bytes 19 and 20 are then
        // matched against the same two signatures as the pass-through path.
        if (!Ioctl(handle, 0x0007C084 /* SMART_SEND_DRIVE_COMMAND */, request, output, out int returned)
            || returned < output.Length || output[4] != 0)
            return null;
        if (output[19] == 0x4F && output[20] == 0xC2)
            return false;
        if (output[19] == 0xF4 && output[20] == 0x2C)
            return true;
        return null;
    }

    /// <summary>One fixed, input-only ATA SMART page. The legacy SMART IOCTL is only a fallback.</summary>
    private static byte[]? ReadAtaPage(SafeFileHandle handle, byte feature, int driveIndex)
    {
        // Pass-through first: the reply is the 48-byte header followed by the 512-byte page, which
        // is sliced out.
        byte[]? page = AtaCommand(handle, feature, Sector);
        if (page is { Length: >= 48 + Sector })
            return page.AsSpan(48, Sector).ToArray();

        var request = new byte[33]; // SENDCMDINPARAMS
        BinaryPrimitives.WriteUInt32LittleEndian(request, Sector);
        request[4] = feature;
        request[5] = 1;
        request[6] = 1;
        request[7] = 0x4F;
        request[8] = 0xC2;
        request[9] = (byte)(0xA0 | ((driveIndex & 1) << 4));
        request[10] = 0xB0;
        request[12] = (byte)driveIndex;
        // The legacy reply has a 16-byte prefix before the page; a short reply or a nonzero byte 4
        // rejects it.
        var output = new byte[16 + Sector];
        if (!Ioctl(handle, SmartReceive, request, output, out int returned)
            || returned < 16 + Sector || output[4] != 0)
            return null;
        return output.AsSpan(16, Sector).ToArray();
    }

    // Only these three are permitted: two reads and the fixed RETURN STATUS query.
    private static byte[]? AtaCommand(SafeFileHandle handle, byte feature, int size)
    {
        // READ DATA and READ THRESHOLDS need exactly 512 bytes and RETURN STATUS exactly zero;
        // anything else throws.
        if (feature is not (0xD0 or 0xD1 or 0xDA) || (feature == 0xDA ? size != 0 : size != Sector))
            throw new ArgumentOutOfRangeException(nameof(feature), "Only SMART READ DATA, READ THRESHOLDS and RETURN STATUS are allowed.");

        // ATA_PASS_THROUGH_EX header (48 bytes) followed by the data buffer.
        var header = new byte[48 + size];
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(0, 2), 48);
        // ATA_FLAGS_DRDY_REQUIRED, plus ATA_FLAGS_DATA_IN when data comes back.
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(2, 2), (ushort)(1 | (size > 0 ? 2 : 0)));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8, 4), (uint)size);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12, 4), 5); // timeout in seconds
        // DataBufferOffset points just past the header.
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(24, 8), 48);

        // Every SMART command carries the 4Fh / C2h signature in Cylinder Low / High. RETURN STATUS
        // answers with it unchanged when healthy and with F4h / 2Ch when a threshold is exceeded.
        header[40 + 0] = feature;
        // Sector count is 1 only when a page comes back.
        header[40 + 1] = (byte)(size > 0 ? 1 : 0);
        header[40 + 2] = 1;
        header[40 + 3] = 0x4F;
        header[40 + 4] = 0xC2;
        header[40 + 5] = 0xA0;
        header[40 + 6] = 0xB0;

        // The reply must fill the whole buffer, and its status byte at 46 must have neither ERR
        // nor DF set.
        var output = new byte[header.Length];
        if (!Ioctl(handle, AtaPassThrough, header, output, out int returned)
            || returned < output.Length
            || (output[40 + 6] & (0x01 /* ERR */ | 0x20 /* DF */)) != 0)
        {
            return null;
        }

        return output;
    }

    private static NvmeHealthLog? ReadNvme(SafeFileHandle handle)
    {
        // Health information log through the protocol-specific storage property, asked of the device
        // first and then of the adapter.
        // The adapter property is asked only when the device property gives no usable log.
        foreach (uint property in new[] { 0x32u, 0x31u }) // device, then adapter protocol-specific property
        {
            // 560 bytes: the 8-byte query header, the 40-byte descriptor the offset points past,
            // and the 512-byte log.
            var request = new byte[560];
            BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(0, 4), property);
            BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(8, 4), 3); // ProtocolTypeNvme
            BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(12, 4), 2); // NVMeDataTypeLogPage
            BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(16, 4), 2); // health information log
            BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(24, 4), 40); // protocol data offset
            BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(28, 4), 512); // protocol data length
            var response = new byte[request.Length];
            // The reply must hold 48, 3 and 2 at offsets 0, 8 and 12, the last two echoing the
            // protocol and data type asked for; otherwise the next property is tried.
            if (!Ioctl(handle, StorageQuery, request, response, out int returned)
                || returned < 560
                || U32(response, 0) != 48
                || U32(response, 8) != 3
                || U32(response, 12) != 2)
            {
                continue;
            }

            uint protocolDataOffset = U32(response, 24);
            uint protocolDataLength = U32(response, 28);
            // The reported offset and length must leave a full 512-byte log inside the bytes
            // returned; offset 40 gives 8 + 40 + 512 = 560, the whole buffer. ulong arithmetic
            // keeps a huge offset from wrapping.
            if (protocolDataOffset < 40 || protocolDataLength < 512 || 8ul + protocolDataOffset + 512ul > (ulong)returned)
                continue;

            // The offset counts from the descriptor at byte 8, so an offset of 40 puts the log at
            // 48.
            int log = (int)(8 + protocolDataOffset);
            return new NvmeHealthLog
            {
                CriticalWarning = response[log + 0],
                TemperatureKelvin = BinaryPrimitives.ReadUInt16LittleEndian(response.AsSpan(log + 1, 2)),
                AvailableSpare = response[log + 3],
                AvailableSpareThreshold = response[log + 4],
                PercentageUsed = response[log + 5],
                DataUnitsRead = U64(response, log + 32),
                DataUnitsWritten = U64(response, log + 48),
                PowerCycles = U64(response, log + 112),
                PowerOnHours = U64(response, log + 128),
                UnsafeShutdowns = U64(response, log + 144),
                MediaErrors = U64(response, log + 160),
                ErrorLogEntries = U64(response, log + 176),
            };
        }

        // Neither property gave a usable log.
        return null;
    }
}
