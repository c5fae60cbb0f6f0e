/*
 * Runs a read-only surface scan of one physical disk on a worker thread and returns a ScanResult
 * whether the scan completes, is cancelled or aborts. Layout turns the disk size and logical
 * sector size into aligned request sizes and at most 2000 blocks. Run opens the raw device, walks
 * the blocks reading every request in full mode or only each block's middle request otherwise, and
 * classifies each block from read latency and failures. Read performs one overlapped, unbuffered
 * read bounded by a timeout and cancellable through the token. Progress goes out through
 * IProgress, with in-progress reports throttled to one per 100 ms.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using DiskCheckTW.Core.Models;
using Microsoft.Win32.SafeHandles;

namespace DiskCheckTW.App.Hardware;

/// <summary>
/// Read-only performance scanner. Opens the disk through CreateFileW directly
/// rather than FileStream's managed path wrapper. Reads are aligned, unbuffered
/// and overlapped so that a device which simply stops responding cannot hold
/// the scan forever: each request is bounded by a 10-second event wait, and on
/// expiry the request is cancelled and counted as a failed attempt.
/// </summary>
public sealed class ReadOnlyScanner
{
    /// <summary>
    /// Both the size of the aligned buffer and the upper bound for one request; Layout rounds it
    /// down to a multiple of the alignment, so a request never exceeds the buffer Run allocates.
    /// </summary>
    public const int ReadBytes = 1024 * 1024;
    public const int TimeoutSeconds = 10;
    /// <summary>
    /// Counts retries after the first attempt, so a request gets up to three reads unless a fatal
    /// error stops it sooner.
    /// </summary>
    public const int MaxRetries = 2;
    /// <summary>
    /// A successful read taking this many milliseconds or more marks its request slow.
    /// </summary>
    public const int SlowReadMs = 300;
    /// <summary>
    /// Caps the block count; larger disks get several requests per block.
    /// </summary>
    private const int MaxBlocks = 2000;
    /// <summary>
    /// Caps the stored error offsets; errorCount keeps counting past it.
    /// </summary>
    private const int MaxErrorOffsets = 1000;

    /// <summary>
    /// Runs the blocking scan on the thread pool so the caller's thread is not held by the native
    /// reads.
    /// </summary>
    public Task<ScanResult> RunAsync(PhysicalDiskInfo disk, ScanMode mode, IProgress<ScanProgress> progress, CancellationToken ct)
        => Task.Run(() => Run(disk, mode, progress, ct));

    /// <summary>
    /// Block geometry. Every read request covers a whole number of sectors sized
    /// to the disk's own logical sector, never more than 1 MiB (so a request
    /// completes within the stop deadline), and blocks are laid out so that even
    /// scatter reaches the end of the disk. Pure so that it can be tested without
    /// physical media.
    /// </summary>
    internal static (int AlignBytes, int IoSize, long TotalBytes, long Requests, int Blocks) Layout(long sizeBytes, int? sectorSize)
    {
        // A missing, zero or negative sector size falls back to 512.
        int logical = sectorSize is > 0 ? sectorSize.Value : 512;
        // Alignment is the least common multiple of the sector size and 4096: 512 gives
        // 512/512×4096 = 4096, while 520 gives gcd 8 and 65×4096 = 266240. checked makes an
        // overflowing multiple throw instead of wrapping.
        int align = checked(logical / Gcd(logical, 4096) * 4096);
        // Largest multiple of the alignment not above 1 MiB: 1048576 for 4096, but 3×266240 =
        // 798720 for a 520-byte sector, and zero when the alignment exceeds 1 MiB.
        int ioSize = ReadBytes / align * align;
        if (ioSize == 0 || sizeBytes <= 0)
            return (align, ioSize, 0, 0, 0);
        // A trailing partial alignment unit is dropped. A 500107862016-byte disk is already a
        // multiple of 4096; 476940 full MiB requests leave 24576 bytes, so requestCount is 476941
        // with a short last request.
        long total = sizeBytes / align * align;
        long requestCount = total / ioSize + (total % ioSize == 0 ? 0 : 1);
        // A disk with fewer than 2000 requests gets one request per block.
        return (align, ioSize, total, requestCount, (int)Math.Min(MaxBlocks, requestCount));
    }

    /// <summary>
    /// Euclid's algorithm; Gcd(520, 4096) runs through remainders 520, 456, 64, 8 and 0 and returns
    /// 8.
    /// </summary>
    private static int Gcd(int a, int b)
    {
        while (b != 0)
        {
            int t = b;
            b = a % b;
            a = t;
        }
        return a;
    }

    private static unsafe ScanResult Run(PhysicalDiskInfo disk, ScanMode mode, IProgress<ScanProgress> progress, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        DateTime started = DateTime.Now;
        (int align, int ioSize, long total, long requestCount, int blockCount) = Layout(disk.SizeBytes, disk.LogicalSectorSize);
        var result = new ScanResult { Mode = mode, StartedAt = started, BlocksTotal = blockCount };
        // Layout found nothing to read, so the scan aborts before opening the device.
        if (blockCount == 0)
        {
            result.AbortReason = L.T("U133");
            result.Elapsed = watch.Elapsed;
            return result;
        }

        if (ct.IsCancellationRequested)
        {
            result.Cancelled = true;
            result.Elapsed = watch.Elapsed;
            return result;
        }

        // Shared read and write access lets the scan open a disk other handles already use;
        // unbuffered reads need sector-aligned offsets, lengths and buffer, which Layout and the
        // 4096-aligned allocation provide.
        using var file = CreateFileW(disk.DevicePath, GenericRead,
            ShareReadWrite, IntPtr.Zero, OpenExisting,
            NoBufferingOverlapped, IntPtr.Zero);
        if (file.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            // Error 5 gets its own message; any other code is formatted into a generic one.
            result.AbortReason = error == 5 ? L.T("U134") : L.F("U135", error);
            result.Elapsed = watch.Elapsed;
            return result;
        }

        // One buffer is reused for every read; its contents are never inspected, only completion
        // and timing.
        void* buffer = NativeMemory.AlignedAlloc(ReadBytes, 4096);
        if (buffer == null)
        {
            result.AbortReason = L.T("U136");
            result.Elapsed = watch.Elapsed;
            return result;
        }

        try
        {
            double latencySum = 0;
            int latencyCount = 0;
            int errorCount = 0;
            // Starting at -100 lets the first throttled report through at time zero.
            long lastReportMs = -100;

            for (int block = 0; block < blockCount; block++)
            {
                if (ct.IsCancellationRequested)
                {
                    result.Cancelled = true;
                    break;
                }

                // Each block gets q = requestCount / blockCount requests, and the remainder r is
                // spread by r × block / blockCount, so the last block ends exactly at requestCount.
                // With 10240 and 2000, q = 5 and r = 240: block 1 covers 5 to 9, and block 1999
                // ends at 10240.
                long firstRequest = requestCount / blockCount * block + requestCount % blockCount * block / blockCount;
                long lastRequestExclusive = requestCount / blockCount * (block + 1) + requestCount % blockCount * (block + 1) / blockCount;
                // Middle request of the block, rounded down: a block covering 5 to 9 gives 5 + 4/2
                // = 7.
                long middle = firstRequest + (lastRequestExclusive - firstRequest - 1) / 2;

                BlockState blockState = BlockState.Ok;
                // Full mode reads every request of the block; any other mode reads only the middle
                // one, so a quick pass still touches every block across the disk.
                long current = mode == ScanMode.Full ? firstRequest : middle;
                long end = mode == ScanMode.Full ? lastRequestExclusive : middle + 1;
                while (current < end)
                {
                    if (ct.IsCancellationRequested)
                    {
                        result.Cancelled = true;
                        break;
                    }

                    // Offsets are request index times ioSize, so all stay aligned; total - offset
                    // shortens only the last request, to 24576 bytes in the Layout example.
                    long offset = current * ioSize;
                    uint length = (uint)Math.Min(ioSize, total - offset);
                    BlockState requestState = BlockState.Error;
                    int lastError = 0;
                    // A success ends the retries; failures outside the fatal set are retried, and
                    // only successful reads feed the average and maximum latency.
                    for (int attempt = 0; attempt <= MaxRetries; attempt++)
                    {
                        (bool readOk, double readMs, lastError) = Read(file, buffer, offset, length, ct);
                        if (ct.IsCancellationRequested)
                        {
                            result.Cancelled = true;
                            break;
                        }
                        if (readOk)
                        {
                            requestState = readMs >= SlowReadMs ? BlockState.Slow : BlockState.Ok;
                            result.BytesScanned += length;
                            latencyCount++;
                            latencySum += readMs;
                            result.AvgLatencyMs = latencySum / latencyCount;
                            result.MaxLatencyMs = Math.Max(result.MaxLatencyMs, readMs);
                            break;
                        }
                        if (IsFatal(lastError))
                            break;
                    }
                    // A cancelled request is neither counted nor recorded as an error.
                    if (result.Cancelled)
                        break;
                    if (requestState == BlockState.Error)
                    {
                        errorCount++;
                        if (result.ErrorOffsets.Count < MaxErrorOffsets)
                            result.ErrorOffsets.Add(offset);
                    }
                    // The block keeps whichever request state compares greatest in BlockState's
                    // numeric order.
                    if (requestState > blockState)
                        blockState = requestState;
                    // In-progress report, throttled to once per 100 ms; the block still shows as
                    // untested until it completes.
                    ReportProgress(blockIndex: block, state: BlockState.Untested, completed: false);

                    // A fatal error that left the request failed ends the whole scan instead of
                    // moving to the next request.
                    if (IsFatal(lastError) && requestState == BlockState.Error)
                    {
                        result.AbortReason = L.F("U137", lastError);
                        break;
                    }

                    current++;
                }

                // An interrupted block is left out of the ok, slow and error counts.
                if (result.Cancelled)
                    break;
                if (result.AbortReason is not null)
                    break;

                if (blockState == BlockState.Ok) result.OkBlocks++;
                else if (blockState == BlockState.Slow) result.SlowBlocks++;
                else result.ErrorBlocks++;
                // Completed blocks always report, bypassing the throttle.
                ReportProgress(blockIndex: block, state: blockState, completed: true);
            }

            // Shares lastReportMs, errorCount and result with the loop; the completed count is the
            // sum of the three block tallies.
            void ReportProgress(int blockIndex, BlockState state, bool completed)
            {
                long now = watch.ElapsedMilliseconds;
                if (!completed && now - lastReportMs < 100)
                    return;
                lastReportMs = now;
                progress.Report(new ScanProgress(
                    result.OkBlocks + result.SlowBlocks + result.ErrorBlocks,
                    result.BlocksTotal, blockIndex, state, result.BytesScanned,
                    watch.Elapsed, errorCount, result.SlowBlocks,
                    result.AvgLatencyMs, result.MaxLatencyMs));
            }
        }
        finally
        {
            // Runs on every path after allocation, including exceptions from the read loop; the
            // early returns above set Elapsed themselves.
            NativeMemory.AlignedFree(buffer);
            result.Elapsed = watch.Elapsed;
        }

        return result;
    }

    /// <summary>
    /// Errors meaning the device is gone or not ready; they skip the remaining retries and abort
    /// the scan when the request fails.
    /// </summary>
    private static bool IsFatal(int error) => error is 21 /* device not ready */ or 55 /* device no longer exists */
        or 433 /* no such device */ or 1167; // device not connected

    /// <summary>
    /// One overlapped read with a hard 10-second stop. Returns success,
    /// latency and, on timeout, the Windows error 1460/"operation timed out".
    /// </summary>
    private static unsafe (bool Ok, double Ms, int Error) Read(
        SafeFileHandle file, void* buffer, long offset, uint length, CancellationToken ct)
    {
        // Manual reset so a completion signalled before WaitOne starts is not lost.
        using var done = new EventWaitHandle(false, EventResetMode.ManualReset);
        // The 64-bit offset is split into low and high 32-bit halves.
        var overlapped = new Overlapped
        {
            Offset = (uint)offset,
            OffsetHigh = (uint)(offset >>> 32),
            Event = done.SafeWaitHandle.DangerousGetHandle(),
        };

        // The OVERLAPPED lives on this method's stack, so the pointer is valid only until Read
        // returns; the registration is disposed in finally before that.
        var pointer = (IntPtr)(&overlapped);
        var registration = ct.Register(() => CancelIoEx(file, (Overlapped*)pointer));
        try
        {
            var watch = Stopwatch.StartNew();
            bool ok = ReadFile(file, buffer, length, out uint read, &overlapped);
            int error = ok ? 0 : Marshal.GetLastWin32Error();
            // A read that completes or fails synchronously skips the wait.
            if (!ok && error == IoPending)
            {
                bool wasSignalled = done.WaitOne(TimeSpan.FromSeconds(TimeoutSeconds));
                // On timeout or cancellation the read is cancelled, and GetOverlappedResult with
                // wait true then blocks until the driver finishes with the buffer and OVERLAPPED.
                if (!wasSignalled || ct.IsCancellationRequested)
                    CancelIoEx(file, &overlapped);

                ok = GetOverlappedResult(file, &overlapped, out read, wait: true);
                // A timeout reports TimeoutError and counts as a failure even if the cancelled
                // read finished anyway.
                error = !wasSignalled ? TimeoutError : ok ? 0 : Marshal.GetLastWin32Error();
                if (!wasSignalled)
                    ok = false;
            }

            watch.Stop();
            // A read that returned fewer bytes than asked counts as failed with error 38; latency
            // includes the whole wait.
            return (ok && read == length, watch.Elapsed.TotalMilliseconds, ok && read != length ? 38 : error);
        }
        finally
        {
            registration.Dispose();
        }
    }

    /// <summary>
    /// Field order mirrors the Win32 OVERLAPPED structure, which the native calls read through the
    /// pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Overlapped
    {
        public nint Internal, InternalHigh;
        public uint Offset, OffsetHigh;
        public nint Event;
    }

    private const uint GenericRead = 0x8000_0000;
    private const uint ShareReadWrite = 3;
    private const uint OpenExisting = 3;
    /// <summary>No caching and no OS read-ahead, and overlapped so a stalled request can be abandoned.</summary>
    private const uint NoBufferingOverlapped = 0x2000_0000 | 0x4000_0000;
    private const int IoPending = 997;
    private const int TimeoutError = 1460;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string path, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool ReadFile(
        SafeFileHandle file, void* buffer, uint count, out uint read,
        Overlapped* overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool GetOverlappedResult(
        SafeFileHandle file, Overlapped* overlapped, out uint read, bool wait);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool CancelIoEx(
        SafeFileHandle file, Overlapped* overlapped);
}
