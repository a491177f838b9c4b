/*
 * Keeps an on-disk buffer of captured JPEG frames and queued event batch JSON files under
 * Application.persistentDataPath, with an in-memory index of paths, sizes and timestamps whose
 * byte totals drive an optional storage cap. A background scan, started by InitializeStorage or by
 * the first caller that needs it, indexes frame files already on disk and advances the file
 * sequence past them; many public methods block on that scan through WaitForInitialization before
 * touching the index. Writers write a file first and index it afterwards, readers peek the head
 * batch, and removal either deletes synchronously or first marks paths as released and deletes
 * them later on a worker thread. The released sets stop the startup scan from re-indexing
 * screenshots removed while it was running. The index lists, byte totals and released sets are
 * changed under _stateLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace App.Capture
{
    /// <summary>
    /// One instance owns the index lists and byte totals, while the storage roots are static, so
    /// every instance shares the roots that InitializeStorage sets.
    /// </summary>
    internal sealed class ScreenshotBuffer
    {
        /// <summary>
        /// Guards both index lists, both byte totals, both released sets, the initialization flag
        /// and task, and the second check of the directory-ready flag.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Kept in ascending timestampMs order: AddBufferedScreenshot inserts in place and
        /// MergeEntries re-sorts. _bufferedScreenshotBytes is the sum of its byteSize values.
        /// </summary>
        private readonly List<BufferedFileEntry> _bufferedScreenshots = new List<BufferedFileEntry>();
        /// <summary>
        /// Kept in ordinal path order by AddPendingBatch, which re-sorts after each insert;
        /// TryPeekEventBatch reads its head.
        /// </summary>
        private readonly List<BufferedFileEntry> _pendingEventBatches = new List<BufferedFileEntry>();
        /// <summary>
        /// Paths already released from the screenshot index whose files may still exist;
        /// MergeEntries skips them, and ClearReleasedScreenshotPath drops a path once its file is
        /// gone.
        /// </summary>
        private readonly HashSet<string> _releasedBufferedScreenshotPaths = new HashSet<string>();
        /// <summary>
        /// Released batch paths; ClearPendingBatchIndex empties the set, and AddPendingBatch
        /// removes a path that is indexed again.
        /// </summary>
        private readonly HashSet<string> _releasedPendingEventBatchPaths = new HashSet<string>();
        /// <summary>
        /// Set by BuildIndex under the lock after its merge; from then on
        /// EnsureInitializationStarted returns null and waits return at once.
        /// </summary>
        private bool _stateInitialized;
        /// <summary>
        /// Reset by InitializeStorage so the next screenshot write creates the directory under the
        /// new root.
        /// </summary>
        private bool _bufferedScreenshotDirectoryReady;
        /// <summary>
        /// The single startup scan task, handed to every waiter until _stateInitialized is set.
        /// </summary>
        private Task _stateInitializationTask;
        private long _bufferedScreenshotBytes;
        private long _pendingEventBatchBytes;
        /// <summary>
        /// Last sequence number issued; Interlocked.Increment gives concurrent writers distinct
        /// numbers, and AdvanceSequencePast raises it to the highest number found on disk.
        /// </summary>
        private long _screenshotFileSequence;
        /// <summary>
        /// Must match the "D20" format in NextScreenshotFilePath so the native and managed write
        /// paths name the same file; 20 digits cover long.MaxValue, which has 19.
        /// </summary>
        private const int ScreenshotSequenceDigits = 20;
        /// <summary>
        /// ASCII ".jpg" appended by BuildNativeFilePath.
        /// </summary>
        private static readonly byte[] ScreenshotFileSuffixBytes = { (byte)'.', (byte)'j', (byte)'p', (byte)'g' };

        // Thread-static staging buffer reused for native file writes.
        [ThreadStatic] private static byte[] _nativeWriteBuffer;
        // Thread-static ASCII path composition buffer reused for asynchronous screenshot writes.
        [ThreadStatic] private static byte[] _screenshotPathScratch;
        /// <summary>
        /// The static roots read as string.Empty through their getters until InitializeStorage sets
        /// them.
        /// </summary>
        private static string _bufferedScreenshotDirectory;
        private static string _bufferedScreenshotFilePrefix;
        /// <summary>
        /// UTF-8 encoding of the full prefix path, copied into every native path by
        /// BuildNativeFilePath.
        /// </summary>
        private static byte[] _bufferedScreenshotFilePrefixBytes;
        private static string _pendingEventBatchDirectory;

        /// <summary>
        /// Index record: path, size counted into a byte total, and Unix milliseconds, taken as
        /// write time for new screenshots, last-write time for scanned files and indexing time for
        /// batches.
        /// </summary>
        private sealed class BufferedFileEntry
        {
            public string filePath;
            public long byteSize;
            public long timestampMs;
        }

        /// <summary>
        /// Should run before the first storage call so the roots are set; the startup scan reads
        /// the screenshot directory at the moment it starts. Pending batches do not survive this
        /// call: their index is cleared and batch_*.json files on disk are deleted, whereas
        /// existing screenshots are kept and indexed by the scan.
        /// </summary>
        public void InitializeStorage()
        {
            // Resolve the storage roots used by the off-thread file I/O.
            _bufferedScreenshotDirectory = Path.Combine(Application.persistentDataPath, "IxdaRex", "BufferedScreenshots");
            // Includes the directory, so appending a sequence and ".jpg" yields a full path.
            _bufferedScreenshotFilePrefix = Path.Combine(_bufferedScreenshotDirectory, "frame_");
            _bufferedScreenshotFilePrefixBytes = Encoding.UTF8.GetBytes(_bufferedScreenshotFilePrefix);
            _pendingEventBatchDirectory = Path.Combine(Application.persistentDataPath, "IxdaRex", "PendingEventBatches");
            // Makes EnsureScreenshotDirectory create the directory again under the newly resolved
            // root.
            _bufferedScreenshotDirectoryReady = false;

            // Discard the in-memory pending-batch index and the batch files left on disk
            // before the screenshot index is built.
            ClearPendingBatchIndex();
            DeleteAllBatchFiles();
            // Does nothing if the scan has already started or finished; otherwise launches it on a
            // worker thread without waiting for it.
            EnsureInitializationStarted();
        }

        /// <summary>
        /// Persists a batch as its own JSON file after writing any of its frames still held in
        /// memory. Returns false on null input, on cap overflow after invoking onBufferFull, or on
        /// any exception; frame files written by this call are rolled back in the last two cases.
        /// Example with a 1000-byte cap, 700 bytes stored, 200 bytes of frames and a 150-byte JSON:
        /// the first check passes at 900, the second fails at 1050, and the frames are deleted.
        /// </summary>
        public bool TrySaveEventBatch(JsonBuildParams queuedBatch, bool enforceStorageCap, long maxStorageBytes, Action onBufferFull)
        {
            if (queuedBatch == null)
            {
                return false;
            }

            List<string> committedFilePaths = null;

            try
            {
                WaitForInitialization();

                // Counts only frames that still carry jpgBytes; frames already written and cleared
                // add nothing.
                long frameBytes = SumScreenshotBytes(queuedBatch.frameRecords);
                long currentStorageBytes = GetTotalBytesSynced();
                if (enforceStorageCap && currentStorageBytes + frameBytes > maxStorageBytes)
                {
                    onBufferFull?.Invoke();
                    return false;
                }

                // Allocated only past the first check, so an earlier exception reaches the catch
                // with null and ReleaseCommittedFiles does nothing.
                committedFilePaths = new List<string>();
                // Clears jpgBytes on every record that held bytes and sets filePath on the ones it
                // writes, so ToJson below runs on records without image data.
                WriteMissingScreenshotFiles(queuedBatch.frameRecords, committedFilePaths);

                string batchJson = JsonUtility.ToJson(queuedBatch);
                // Measured as UTF-8 bytes, the encoding File.WriteAllText uses by default, so the
                // counted size matches the written file.
                long batchBytes = Encoding.UTF8.GetByteCount(batchJson);

                // Re-check the cap with the batch record included. If it overflows, the
                // frame files written for this batch are released again.
                if (enforceStorageCap && currentStorageBytes + frameBytes + batchBytes > maxStorageBytes)
                {
                    onBufferFull?.Invoke();
                    ReleaseCommittedFiles(committedFilePaths);
                    return false;
                }

                // Each batch record gets its own file, so two concurrent persists never
                // clobber each other.
                string batchDirectory = GetPendingEventBatchDirectory();
                Directory.CreateDirectory(batchDirectory);
                // Example: sequenceNumber 7 gives batch_00000000000000000007_ followed by 32 hex
                // digits and .json.
                string batchFilePath = Path.Combine(batchDirectory, string.Format("batch_{0:D20}_{1:N}.json", queuedBatch.sequenceNumber, Guid.NewGuid()));
                File.WriteAllText(batchFilePath, batchJson);
                // Indexed only after WriteAllText returns, so a peek cannot pick up a partly
                // written batch file.
                AddPendingBatch(batchFilePath, batchBytes);
                return true;
            }
            catch
            {
                ReleaseCommittedFiles(committedFilePaths);
                return false;
            }
        }

        /// <summary>
        /// Returns the head batch without removing it; it stays indexed until removed through
        /// RemoveFile or ReleaseBatchAndScreenshots with the returned path. Returns false once the
        /// index is empty.
        /// </summary>
        public bool TryPeekEventBatch(out JsonBuildParams queuedBatch, out string batchFilePath)
        {
            queuedBatch = null;
            batchFilePath = null;

            WaitForInitialization();

            // Skip entries whose files are unreadable. A corrupt head entry is dropped
            // and discarded instead of stalling the queue behind it.
            while (true)
            {
                string candidateFilePath;
                // The head path is read under the lock but the file is read outside it, so another
                // thread may remove the entry in between; the missing file then lands in the catch
                // and is dropped like a corrupt one.
                lock (_stateLock)
                {
                    if (_pendingEventBatches.Count == 0)
                    {
                        return false;
                    }

                    candidateFilePath = _pendingEventBatches[0].filePath;
                }

                try
                {
                    JsonBuildParams candidateBatch = JsonUtility.FromJson<JsonBuildParams>(File.ReadAllText(candidateFilePath));
                    if (candidateBatch != null)
                    {
                        queuedBatch = candidateBatch;
                        batchFilePath = candidateFilePath;
                        return true;
                    }
                }
                catch
                {
                    // The file exists but cannot be read back. Drop it so the queue keeps flowing.
                }

                // RemoveFile drops the index entry even when the delete fails, so the loop moves
                // on to the next entry instead of retrying the same path.
                RemoveFile(candidateFilePath);
            }
        }

        /// <summary>
        /// Writes a list's in-memory frames to disk and indexes them without a batch record; null
        /// or empty input succeeds without doing anything. One cap check is made against the bytes
        /// still in memory, and on failure onBufferFull runs before anything is written. An
        /// exception rolls back the files written so far.
        /// </summary>
        public bool TryBufferScreenshots(List<FrameCapture> screenshots, bool enforceStorageCap, long maxStorageBytes, Action onBufferFull)
        {
            if (screenshots == null || screenshots.Count == 0)
            {
                return true;
            }

            List<string> committedFilePaths = null;

            try
            {
                WaitForInitialization();

                long screenshotBytes = SumScreenshotBytes(screenshots);
                long currentStorageBytes = GetTotalBytesSynced();
                if (enforceStorageCap && currentStorageBytes + screenshotBytes > maxStorageBytes)
                {
                    onBufferFull?.Invoke();
                    return false;
                }

                committedFilePaths = new List<string>();
                WriteMissingScreenshotFiles(screenshots, committedFilePaths);

                return true;
            }
            catch
            {
                ReleaseCommittedFiles(committedFilePaths);
                return false;
            }
        }

        /// <summary>
        /// Writes one encoded frame and returns a pooled FrameCapture pointing at the file, or
        /// null. The cap applies only when enableFallbackPolicy and enableStorageCap are both true.
        /// onWriteFailed runs only when the write threw, not when the cap or a missing frame caused
        /// the null.
        /// </summary>
        public FrameCapture TryPersistScreenshot(EncodedFrame screenshot, bool writeToDisk, bool enableFallbackPolicy, bool enableStorageCap, int storageTtlSeconds, long maxStorageBytes, Action onStorageLimitReached, Action onWriteFailed, bool logWriteFailure)
        {
            if (!writeToDisk || screenshot == null || screenshot.ByteSize <= 0L)
            {
                return null;
            }

            // writeFailed separates a thrown write from a cap rejection, which also returns null.
            FrameCapture storedEntry = TryWriteScreenshot(screenshot, enableFallbackPolicy && enableStorageCap, storageTtlSeconds, maxStorageBytes, onStorageLimitReached, logWriteFailure, out bool writeFailed);
            if (storedEntry != null)
            {
                return storedEntry;
            }

            if (writeFailed)
            {
                onWriteFailed?.Invoke();
            }

            return null;
        }

        /// <summary>
        /// Waits for the startup scan so the total includes files found on disk; every cap check in
        /// this class uses this variant.
        /// </summary>
        public long GetTotalBytesSynced()
        {
            WaitForInitialization();

            lock (_stateLock)
            {
                return _bufferedScreenshotBytes + _pendingEventBatchBytes;
            }
        }

        /// <summary>
        /// Does not wait, so before the scan finishes it reports only entries added since the
        /// process started.
        /// </summary>
        public long GetTotalBytes()
        {
            lock (_stateLock)
            {
                return _bufferedScreenshotBytes + _pendingEventBatchBytes;
            }
        }

        /// <summary>
        /// Counts and byte totals read under one lock, so the fields agree with each other.
        /// </summary>
        internal struct BufferStatistics
        {
            public int bufferedScreenshotCount;
            public long bufferedScreenshotBytes;
            public int pendingEventBatchCount;
            public long pendingEventBatchBytes;
            public long totalBufferedBytes;
        }

        /// <summary>
        /// Like GetTotalBytes, it does not wait for the startup scan.
        /// </summary>
        public BufferStatistics GetStatistics()
        {
            lock (_stateLock)
            {
                return new BufferStatistics
                {
                    bufferedScreenshotCount = _bufferedScreenshots.Count,
                    bufferedScreenshotBytes = _bufferedScreenshotBytes,
                    pendingEventBatchCount = _pendingEventBatches.Count,
                    pendingEventBatchBytes = _pendingEventBatchBytes,
                    totalBufferedBytes = _bufferedScreenshotBytes + _pendingEventBatchBytes
                };
            }
        }

        /// <summary>
        /// Deletes a file and drops its pending-batch index entry; the screenshot index is
        /// untouched, which makes it the removal path for batch manifests. Delete errors are
        /// swallowed and the entry is removed regardless; null or empty paths are ignored.
        /// </summary>
        public void RemoveFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
            }

            RemovePendingBatchEntry(filePath);
        }

        /// <summary>
        /// Deletes the manifest synchronously, releases the screenshot entries so the byte total
        /// drops at once, then deletes the image files on a worker thread. Returns early only when
        /// there is neither a manifest path nor any screenshot path.
        /// </summary>
        public void ReleaseBatchAndScreenshots(string manifestPath, List<FrameCapture> committedEntries)
        {
            List<string> committedFilePaths = CollectFilePaths(committedEntries);
            if (string.IsNullOrEmpty(manifestPath) && committedFilePaths.Count == 0)
            {
                return;
            }

            RemoveFile(manifestPath);
            ReleaseBufferedScreenshots(committedFilePaths);
            // The captured list is built fresh by CollectFilePaths and not touched again here, so
            // the worker iterates a list no other code changes.
            Task.Run(() => DeleteReleasedScreenshotFiles(committedFilePaths));
        }

        /// <summary>
        /// Deletes all pending batches synchronously, including batch files on disk that were never
        /// indexed, and removes their index entries.
        /// </summary>
        public void FlushPendingEventBatches()
        {
            WaitForInitialization();

            List<string> filePaths = SnapshotPendingBatchPaths();
            // Merges the indexed paths with batch_*.json files found in the directory, skipping
            // duplicates by ordinal comparison.
            AddDiscoveredBatchFiles(filePaths);
            if (filePaths.Count == 0)
            {
                return;
            }

            // Mark the batch files as released before deleting them, so a concurrent
            // indexing pass cannot re-add them.
            ReleasePendingBatches(filePaths);
            DeleteReleasedBatchFiles(filePaths);
        }

        /// <summary>
        /// Unlike FlushPendingEventBatches it does not wait for the startup scan; that scan indexes
        /// only screenshots, so the batch paths found here do not depend on it.
        /// </summary>
        public void ScheduleEventBatchFlush()
        {
            // Release the batch index now and delete the files off the calling thread.
            List<string> filePaths = SnapshotPendingBatchPaths();
            AddDiscoveredBatchFiles(filePaths);
            if (filePaths.Count == 0)
            {
                return;
            }

            ReleasePendingBatches(filePaths);
            Task.Run(() => DeleteReleasedBatchFiles(filePaths));
        }

        /// <summary>
        /// Paths are copied under the lock and files deleted outside it, so disk I/O does not hold
        /// _stateLock while other threads use the index.
        /// </summary>
        public void RemoveAllBufferedScreenshots()
        {
            WaitForInitialization();

            List<string> filePaths;
            lock (_stateLock)
            {
                if (_bufferedScreenshots.Count == 0)
                {
                    return;
                }

                filePaths = new List<string>(_bufferedScreenshots.Count);
                for (int i = 0; i < _bufferedScreenshots.Count; i++)
                {
                    filePaths.Add(_bufferedScreenshots[i].filePath);
                }
            }

            // File deletion and index removal run independently per entry, so
            // one file that refuses to die cannot strand every entry behind it.
            for (int i = 0; i < filePaths.Count; i++)
            {
                RemoveScreenshotFile(filePaths[i]);
            }
        }

        /// <summary>
        /// The cutoff is taken on the calling thread before the task starts, so screenshots indexed
        /// after the request normally carry later timestamps and survive this run. An entry stamped
        /// exactly at the cutoff millisecond is included, since CollectExpiredScreenshots compares
        /// with &lt;=.
        /// </summary>
        public void ScheduleStaleCleanup()
        {
            long cleanupRequestedBeforeTimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Task.Run(() =>
            {
                WaitForInitialization();

                List<string> expiredFilePaths = CollectExpiredScreenshots(cleanupRequestedBeforeTimestampMs);
                if (expiredFilePaths.Count == 0)
                {
                    return;
                }

                // Release the index entries before deleting, so a concurrent indexing
                // pass cannot re-add them.
                ReleaseBufferedScreenshots(expiredFilePaths);
                DeleteReleasedScreenshotFiles(expiredFilePaths);
            });
        }

        /// <summary>
        /// Deletes each record's file and screenshot index entry synchronously; null records and
        /// records without a path are skipped.
        /// </summary>
        public void RemoveScreenshots(List<FrameCapture> entries)
        {
            if (entries == null)
            {
                return;
            }

            for (int i = 0; i < entries.Count; i++)
            {
                RemoveScreenshot(entries[i]);
            }
        }

        // Drops the buffer index record for each given file, then deletes the file.
        public void RemoveBufferedFiles(List<string> filePaths)
        {
            if (filePaths == null || filePaths.Count == 0)
            {
                return;
            }

            for (int i = 0; i < filePaths.Count; i++)
            {
                string filePath = filePaths[i];
                if (string.IsNullOrEmpty(filePath))
                {
                    continue;
                }

                RemoveBufferedScreenshotEntry(filePath);

                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception exception)
                {
                    // The record is already removed above, so the file is now an orphan
                    // outside the buffer's byte accounting; surface its location.
                    Debug.LogWarning("zalreMexSDK: could not delete unreadable buffered screenshot; entry dropped anyway. path=" + filePath + " error=" + exception.GetType().Name + ": " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Same as ReleaseBatchAndScreenshots without a manifest: index entries are released now
        /// and the files are deleted on a worker thread.
        /// </summary>
        public void ReleaseScreenshots(List<FrameCapture> screenshots)
        {
            List<string> committedFilePaths = CollectFilePaths(screenshots);
            if (committedFilePaths.Count == 0)
            {
                return;
            }

            ReleaseBufferedScreenshots(committedFilePaths);
            Task.Run(() => DeleteReleasedScreenshotFiles(committedFilePaths));
        }

        /// <summary>
        /// Builds one metadata record per screenshot in a list rented from ObjectPools, in input
        /// order; null or empty input returns null rather than an empty list.
        /// </summary>
        public List<AttachmentRecord> BuildAttachmentRecords(List<FrameCapture> queuedScreenshots)
        {
            if (queuedScreenshots == null || queuedScreenshots.Count == 0)
            {
                return null;
            }

            List<AttachmentRecord> payloadItems = ObjectPools.RentMediaFrameList();
            for (int i = 0; i < queuedScreenshots.Count; i++)
            {
                FrameCapture screenshot = queuedScreenshots[i];
                payloadItems.Add(new AttachmentRecord
                {
                    timestamp = screenshot.timestamp,
                    captureDurationMs = screenshot.captureDurationMs,
                    mainThreadCaptureMs = screenshot.mainThreadCaptureMs,
                    width = screenshot.width,
                    height = screenshot.height,
                    attachmentId = GetAttachmentId(screenshot, i)
                });
            }

            return payloadItems;
        }

        /// <summary>
        /// Order matters: expired files are dropped first so they do not count against the cap,
        /// then the cap is checked, the file written, and only then indexed. Any exception sets
        /// writeFailed and returns null.
        /// </summary>
        private FrameCapture TryWriteScreenshot(EncodedFrame screenshot, bool enableStorageCap, int storageTtlSeconds, long maxStorageBytes, Action onStorageLimitReached, bool logWriteFailure, out bool writeFailed)
        {
            writeFailed = false;

            try
            {
                WaitForInitialization();

                DropExpiredScreenshots(storageTtlSeconds);

                long jpgBytes = screenshot.ByteSize;
                if (jpgBytes <= 0L)
                {
                    return null;
                }

                if (enableStorageCap && GetTotalBytesSynced() + jpgBytes > maxStorageBytes)
                {
                    onStorageLimitReached?.Invoke();
                    return null;
                }

                string fileName = NextScreenshotFilePath(out long writeSequence);
                WriteScreenshotFile(fileName, writeSequence, screenshot);

                // The index timestamp is the write time, not the frame's capture timestamp, so TTL
                // expiry counts from when the file was written.
                AddBufferedScreenshot(fileName, jpgBytes, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

                // The returned record comes from a pool and carries the file path and size rather
                // than image bytes.
                FrameCapture bufferedScreenshot = ObjectPools.RentScreenshotRecord();
                bufferedScreenshot.timestamp = screenshot.timestamp;
                bufferedScreenshot.captureDurationMs = screenshot.captureDurationMs;
                bufferedScreenshot.mainThreadCaptureMs = screenshot.mainThreadCaptureMs;
                bufferedScreenshot.width = screenshot.width;
                bufferedScreenshot.height = screenshot.height;
                bufferedScreenshot.filePath = fileName;
                bufferedScreenshot.byteSize = jpgBytes;
                return bufferedScreenshot;
            }
            catch (Exception exception)
            {
                writeFailed = true;
                if (logWriteFailure)
                {
                    Debug.LogWarning($"zalreMexSDK: Failed to persist screenshot to disk - {exception.Message}");
                }

                return null;
            }
        }

        /// <summary>
        /// Prefers the native array when it exists and is non-empty; otherwise writes the managed
        /// jpgBytes array.
        /// </summary>
        private static void WriteScreenshotFile(string fileName, long writeSequence, EncodedFrame screenshot)
        {
            if (screenshot.nativeJpgBytes.IsCreated && screenshot.nativeJpgBytes.Length > 0)
            {
                WriteNativeBytes(fileName, writeSequence, screenshot.nativeJpgBytes);
                return;
            }

            File.WriteAllBytes(fileName, screenshot.jpgBytes);
        }

        /// <summary>
        /// First tries a platform write with a zero-terminated byte path built from the same
        /// sequence number; if no path can be built or the platform call returns false, it writes
        /// through a FileStream fed from a thread-static staging buffer.
        /// </summary>
        private static unsafe void WriteNativeBytes(string fileName, long writeSequence, NativeArray<byte> nativeJpgBytes)
        {
            byte* rawJpgBytes = (byte*)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(nativeJpgBytes);
            int jpgBytesLength = nativeJpgBytes.Length;
            byte[] filePathBytes = BuildNativeFilePath(writeSequence);
            if (filePathBytes != null && PlatformBridge.TryWriteFileNative(filePathBytes, (IntPtr)rawJpgBytes, jpgBytesLength))
            {
                return;
            }

            byte[] writeBuffer = _nativeWriteBuffer;
            if (writeBuffer == null)
            {
                // Allocated once per thread and reused for later writes on it.
                writeBuffer = new byte[81920];
                _nativeWriteBuffer = writeBuffer;
            }

            using (FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                int remainingBytes = jpgBytesLength;
                int sourceOffset = 0;
                // Example: 200000 bytes are copied and written as chunks of 81920, 81920 and
                // 36160.
                while (remainingBytes > 0)
                {
                    int chunkLength = Math.Min(writeBuffer.Length, remainingBytes);
                    Marshal.Copy((IntPtr)(rawJpgBytes + sourceOffset), writeBuffer, 0, chunkLength);
                    fileStream.Write(writeBuffer, 0, chunkLength);
                    sourceOffset += chunkLength;
                    remainingBytes -= chunkLength;
                }
            }
        }

        /// <summary>
        /// Builds prefix bytes, a 20-digit zero-padded sequence, ".jpg" and a terminating zero in a
        /// thread-static scratch buffer. The returned array is overwritten by the next call on the
        /// same thread and may be longer than the path, so readers stop at the zero byte. Returns
        /// null while the prefix is unset or for a negative sequence.
        /// </summary>
        private static byte[] BuildNativeFilePath(long writeSequence)
        {
            byte[] prefixBytes = _bufferedScreenshotFilePrefixBytes;
            if (prefixBytes == null || prefixBytes.Length == 0 || writeSequence < 0L)
            {
                return null;
            }

            // Example: a 40-byte prefix needs 40 + 20 + 4 + 1 = 65 bytes; a larger reused buffer
            // is kept as is.
            int requiredLength = prefixBytes.Length + ScreenshotSequenceDigits + ScreenshotFileSuffixBytes.Length + 1;
            byte[] scratch = _screenshotPathScratch;
            if (scratch == null || scratch.Length < requiredLength)
            {
                scratch = new byte[requiredLength];
                _screenshotPathScratch = scratch;
            }

            Buffer.BlockCopy(prefixBytes, 0, scratch, 0, prefixBytes.Length);

            int offset = prefixBytes.Length;
            long remainingSequence = writeSequence;
            // Digits are filled from the right, so sequence 42 yields eighteen zeros then "42",
            // matching ToString("D20").
            for (int digitIndex = ScreenshotSequenceDigits - 1; digitIndex >= 0; digitIndex--)
            {
                scratch[offset + digitIndex] = (byte)('0' + (int)(remainingSequence % 10L));
                remainingSequence /= 10L;
            }

            offset += ScreenshotSequenceDigits;
            Buffer.BlockCopy(ScreenshotFileSuffixBytes, 0, scratch, offset, ScreenshotFileSuffixBytes.Length);
            offset += ScreenshotFileSuffixBytes.Length;
            scratch[offset] = 0;
            return scratch;
        }

        /// <summary>
        /// A ttlSeconds of zero or less disables expiry. Example: with 60 the cutoff is now minus
        /// 60000 ms, and an entry written 61 seconds ago is deleted and removed from the index. The
        /// comparison is strict, unlike CollectExpiredScreenshots.
        /// </summary>
        private void DropExpiredScreenshots(int ttlSeconds)
        {
            if (ttlSeconds <= 0)
            {
                return;
            }

            long cutoffMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (ttlSeconds * 1000L);
            List<string> expiredFilePaths = null;
            lock (_stateLock)
            {
                for (int i = 0; i < _bufferedScreenshots.Count; i++)
                {
                    // Drop anything captured before the cutoff. This also collects
                    // entries with an unknown (0) timestamp, so they cannot accrue.
                    if (_bufferedScreenshots[i].timestampMs < cutoffMs)
                    {
                        expiredFilePaths ??= new List<string>();
                        expiredFilePaths.Add(_bufferedScreenshots[i].filePath);
                    }
                }
            }

            if (expiredFilePaths == null)
            {
                return;
            }

            // Deletion runs outside the lock, through RemoveScreenshotFile, which takes the lock
            // again only to drop the entry.
            for (int i = 0; i < expiredFilePaths.Count; i++)
            {
                RemoveScreenshotFile(expiredFilePaths[i]);
            }
        }

        /// <summary>
        /// Returns string.Empty while InitializeStorage has not run.
        /// </summary>
        private static string GetBufferedScreenshotDirectory()
        {
            return _bufferedScreenshotDirectory ?? string.Empty;
        }

        /// <summary>
        /// For callers that do not need the sequence number.
        /// </summary>
        private string NextScreenshotFilePath()
        {
            return NextScreenshotFilePath(out _);
        }

        /// <summary>
        /// Creates the directory before issuing the name, so the caller can write at once. Example:
        /// the fifth number issued gives the prefix plus "00000000000000000005.jpg".
        /// </summary>
        private string NextScreenshotFilePath(out long writeSequence)
        {
            EnsureScreenshotDirectory();
            writeSequence = Interlocked.Increment(ref _screenshotFileSequence);
            string filePrefix = _bufferedScreenshotFilePrefix;
            if (string.IsNullOrEmpty(filePrefix))
            {
                // Rebuilds the prefix from the directory when InitializeStorage has not set it.
                filePrefix = Path.Combine(GetBufferedScreenshotDirectory(), "frame_");
                _bufferedScreenshotFilePrefix = filePrefix;
            }

            return filePrefix + writeSequence.ToString("D20") + ".jpg";
        }

        /// <summary>
        /// Double-checked: the unlocked read skips the lock once the directory exists, and the
        /// second check under the lock stops concurrent callers from both creating it.
        /// </summary>
        private void EnsureScreenshotDirectory()
        {
            if (_bufferedScreenshotDirectoryReady)
            {
                return;
            }

            lock (_stateLock)
            {
                if (_bufferedScreenshotDirectoryReady)
                {
                    return;
                }

                Directory.CreateDirectory(GetBufferedScreenshotDirectory());
                _bufferedScreenshotDirectoryReady = true;
            }
        }

        private static string GetPendingEventBatchDirectory()
        {
            return _pendingEventBatchDirectory ?? string.Empty;
        }

        /// <summary>
        /// Ignores null records and records with no file path.
        /// </summary>
        private void RemoveScreenshot(FrameCapture entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.filePath))
            {
                return;
            }

            RemoveScreenshotFile(entry.filePath);
        }

        /// <summary>
        /// The delete and the entry removal share one try block, so if the delete throws the entry
        /// stays indexed and its bytes remain counted.
        /// </summary>
        private void RemoveScreenshotFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                RemoveBufferedScreenshotEntry(filePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Best-effort delete: missing files and I/O errors are ignored.
        /// </summary>
        private static void DeleteFileQuietly(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes each released batch file, then clears its released marker only if the file is
        /// really gone.
        /// </summary>
        private void DeleteReleasedBatchFiles(List<string> committedFilePaths)
        {
            if (committedFilePaths == null)
            {
                return;
            }

            for (int i = 0; i < committedFilePaths.Count; i++)
            {
                string filePath = committedFilePaths[i];
                DeleteFileQuietly(filePath);
                ClearReleasedBatchPath(filePath);
            }
        }

        /// <summary>
        /// Deletes released screenshot files and clears each marker once the file is gone; the
        /// release methods run it on a worker thread.
        /// </summary>
        private void DeleteReleasedScreenshotFiles(List<string> filePaths)
        {
            if (filePaths == null)
            {
                return;
            }

            for (int i = 0; i < filePaths.Count; i++)
            {
                string filePath = filePaths[i];
                DeleteScreenshotFileQuietly(filePath);
                ClearReleasedScreenshotPath(filePath);
            }
        }

        /// <summary>
        /// Same best-effort behaviour as DeleteFileQuietly.
        /// </summary>
        private static void DeleteScreenshotFileQuietly(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marks the path released, then removes its index entry and subtracts its bytes.
        /// </summary>
        private void ReleasePendingBatch(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            lock (_stateLock)
            {
                _releasedPendingEventBatchPaths.Add(filePath);
            }

            RemovePendingBatchEntry(filePath);
        }

        /// <summary>
        /// Clears the released marker only once the file no longer exists; a path whose file
        /// survived the delete keeps it.
        /// </summary>
        private void ClearReleasedBatchPath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || File.Exists(filePath))
            {
                return;
            }

            lock (_stateLock)
            {
                _releasedPendingEventBatchPaths.Remove(filePath);
            }
        }

        /// <summary>
        /// Keeping the marker while the file still exists stops MergeEntries from indexing a
        /// screenshot whose delete failed.
        /// </summary>
        private void ClearReleasedScreenshotPath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || File.Exists(filePath))
            {
                return;
            }

            lock (_stateLock)
            {
                _releasedBufferedScreenshotPaths.Remove(filePath);
            }
        }

        /// <summary>
        /// Releases each path in turn; ReleasePendingBatch skips empty ones.
        /// </summary>
        private void ReleasePendingBatches(List<string> filePaths)
        {
            for (int i = 0; i < filePaths.Count; i++)
            {
                ReleasePendingBatch(filePaths[i]);
            }
        }

        /// <summary>
        /// Each non-empty path is marked released before its entry is removed; paths that are not
        /// indexed still receive a marker.
        /// </summary>
        private void ReleaseBufferedScreenshots(List<string> filePaths)
        {
            for (int i = 0; i < filePaths.Count; i++)
            {
                string filePath = filePaths[i];
                if (string.IsNullOrEmpty(filePath))
                {
                    continue;
                }

                lock (_stateLock)
                {
                    _releasedBufferedScreenshotPaths.Add(filePath);
                }

                RemoveBufferedScreenshotEntry(filePath);
            }
        }

        /// <summary>
        /// Returns a fresh list, empty for null input, skipping null records and empty paths.
        /// </summary>
        private static List<string> CollectFilePaths(List<FrameCapture> committedEntries)
        {
            List<string> committedFilePaths = new List<string>();
            if (committedEntries == null)
            {
                return committedFilePaths;
            }

            for (int i = 0; i < committedEntries.Count; i++)
            {
                string filePath = committedEntries[i]?.filePath;
                if (!string.IsNullOrEmpty(filePath))
                {
                    committedFilePaths.Add(filePath);
                }
            }

            return committedFilePaths;
        }

        /// <summary>
        /// A copy taken under the lock in queue order, so callers can iterate and delete without
        /// holding it.
        /// </summary>
        private List<string> SnapshotPendingBatchPaths()
        {
            lock (_stateLock)
            {
                List<string> committedFilePaths = new List<string>(_pendingEventBatches.Count);
                for (int i = 0; i < _pendingEventBatches.Count; i++)
                {
                    committedFilePaths.Add(_pendingEventBatches[i].filePath);
                }

                return committedFilePaths;
            }
        }

        /// <summary>
        /// Appends batch files found on disk that the list lacks; a missing directory or a listing
        /// error leaves the list unchanged.
        /// </summary>
        private static void AddDiscoveredBatchFiles(List<string> filePaths)
        {
            string batchDirectory = GetPendingEventBatchDirectory();
            if (string.IsNullOrEmpty(batchDirectory) || !Directory.Exists(batchDirectory))
            {
                return;
            }

            string[] discoveredFilePaths;
            try
            {
                discoveredFilePaths = Directory.GetFiles(batchDirectory, "batch_*.json");
            }
            catch
            {
                return;
            }

            for (int i = 0; i < discoveredFilePaths.Length; i++)
            {
                AddUnique(filePaths, discoveredFilePaths[i]);
            }
        }

        // Clears the in-memory pending event batch index and its byte count.
        private void ClearPendingBatchIndex()
        {
            lock (_stateLock)
            {
                _pendingEventBatches.Clear();
                _pendingEventBatchBytes = 0L;
                _releasedPendingEventBatchPaths.Clear();
            }
        }

        // Deletes every event batch file left in the batch directory.
        private static void DeleteAllBatchFiles()
        {
            List<string> filePaths = new List<string>();
            AddDiscoveredBatchFiles(filePaths);
            for (int i = 0; i < filePaths.Count; i++)
            {
                DeleteFileQuietly(filePaths[i]);
            }
        }

        /// <summary>
        /// Linear ordinal search; null or empty paths are never added.
        /// </summary>
        private static void AddUnique(List<string> filePaths, string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            for (int i = 0; i < filePaths.Count; i++)
            {
                if (string.Equals(filePaths[i], filePath, StringComparison.Ordinal))
                {
                    return;
                }
            }

            filePaths.Add(filePath);
        }

        /// <summary>
        /// Returns paths whose timestampMs is at or before the cutoff, in index order; it reads the
        /// index under the lock without changing it.
        /// </summary>
        private List<string> CollectExpiredScreenshots(long cutoffMs)
        {
            lock (_stateLock)
            {
                List<string> expiredFilePaths = new List<string>(_bufferedScreenshots.Count);
                for (int i = 0; i < _bufferedScreenshots.Count; i++)
                {
                    BufferedFileEntry entry = _bufferedScreenshots[i];
                    if (entry.timestampMs <= cutoffMs)
                    {
                        expiredFilePaths.Add(entry.filePath);
                    }
                }

                return expiredFilePaths;
            }
        }

        /// <summary>
        /// For each record still holding image bytes, writes a new file only if the record has no
        /// path or its file is missing, then indexes it and adds the path to committedFilePaths for
        /// rollback. jpgBytes is cleared on every record that had bytes, including those whose file
        /// already existed, so a repeat call writes nothing.
        /// </summary>
        private void WriteMissingScreenshotFiles(List<FrameCapture> screenshots, List<string> committedFilePaths)
        {
            if (screenshots == null || screenshots.Count == 0)
            {
                return;
            }

            for (int i = 0; i < screenshots.Count; i++)
            {
                FrameCapture screenshot = screenshots[i];
                if (screenshot == null || screenshot.jpgBytes == null || screenshot.jpgBytes.Length == 0)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(screenshot.filePath) || !File.Exists(screenshot.filePath))
                {
                    string fileName = NextScreenshotFilePath();
                    File.WriteAllBytes(fileName, screenshot.jpgBytes);
                    screenshot.filePath = fileName;
                    screenshot.byteSize = screenshot.jpgBytes.Length;
                    AddBufferedScreenshot(
                        fileName,
                        screenshot.byteSize,
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    committedFilePaths?.Add(fileName);
                }

                screenshot.jpgBytes = null;
            }
        }

        /// <summary>
        /// Sums jpgBytes lengths of records that still hold bytes; a null list, null records and
        /// empty arrays add zero.
        /// </summary>
        private static long SumScreenshotBytes(List<FrameCapture> screenshots)
        {
            if (screenshots == null || screenshots.Count == 0)
            {
                return 0L;
            }

            long totalBytes = 0L;
            for (int i = 0; i < screenshots.Count; i++)
            {
                FrameCapture screenshot = screenshots[i];
                if (screenshot?.jpgBytes != null && screenshot.jpgBytes.Length > 0)
                {
                    totalBytes += screenshot.jpgBytes.Length;
                }
            }

            return totalBytes;
        }

        /// <summary>
        /// Only the position is used: index 3 gives "frame_3".
        /// </summary>
        private static string GetAttachmentId(FrameCapture screenshot, int index)
        {
            return string.Format("frame_{0}", index);
        }

        /// <summary>
        /// Rollback for files written by the current call: deletes each file and drops its
        /// screenshot index entry, skipping empty paths and swallowing errors per file; a null or
        /// empty list is ignored.
        /// </summary>
        private void ReleaseCommittedFiles(List<string> committedFilePaths)
        {
            if (committedFilePaths == null || committedFilePaths.Count == 0)
            {
                return;
            }

            for (int i = 0; i < committedFilePaths.Count; i++)
            {
                string filePath = committedFilePaths[i];
                if (string.IsNullOrEmpty(filePath))
                {
                    continue;
                }

                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    RemoveBufferedScreenshotEntry(filePath);
                }
                catch
                {
                }
            }
        }

        // Blocks until the index has been built from disk, so inline callers always see
        // a complete index. Pass-through once initialization has completed.
        private void WaitForInitialization()
        {
            // Null means the scan has finished, so the call returns without blocking.
            Task stateInitializationTask = EnsureInitializationStarted();
            if (stateInitializationTask == null)
            {
                return;
            }

            try
            {
                // Blocks the calling thread until the scan task ends.
                stateInitializationTask.Wait();
            }
            catch
            {
                // Startup indexing is best-effort. Callers already tolerate a missing
                // index entry.
            }
        }

        // Starts building the in-memory file index on a background thread the first time
        // a storage caller needs it. Returns null once the index has been built.
        private Task EnsureInitializationStarted()
        {
            lock (_stateLock)
            {
                if (_stateInitialized)
                {
                    return null;
                }

                if (_stateInitializationTask != null)
                {
                    return _stateInitializationTask;
                }

                // Read under the lock when the task is created, so a later change of the static
                // root does not alter what this scan reads.
                string bufferedScreenshotDirectory = GetBufferedScreenshotDirectory();
                _stateInitializationTask = Task.Run(() => BuildIndex(bufferedScreenshotDirectory));
                return _stateInitializationTask;
            }
        }

        /// <summary>
        /// Scans frame_*.jpg files, advances the sequence past them, then merges under the lock and
        /// sets _stateInitialized. A failed scan is caught, so the merge and the flag still follow
        /// with whatever was found.
        /// </summary>
        private void BuildIndex(string bufferedScreenshotDirectory)
        {
            List<BufferedFileEntry> discoveredScreenshots = new List<BufferedFileEntry>();
            long discoveredBytes = 0L;

            try
            {
                ScanDirectory(bufferedScreenshotDirectory, "frame_*.jpg", discoveredScreenshots, ref discoveredBytes, true);
            }
            catch
            {
                // Startup indexing is best-effort.
            }

            // Runs before _stateInitialized is set, and the write paths here wait for the scan
            // before naming files, so new names start above the highest number on disk.
            AdvanceSequencePast(discoveredScreenshots);

            lock (_stateLock)
            {
                // Entries that writers added during the scan are already in the list; MergeEntries
                // skips them and any released paths.
                MergeEntries(_bufferedScreenshots, discoveredScreenshots, _releasedBufferedScreenshotPaths, ref _bufferedScreenshotBytes, true);
                _stateInitialized = true;
            }
        }

        /// <summary>
        /// Raises _screenshotFileSequence to the largest sequence parsed from scanned names with a
        /// compare-and-swap loop, never lowering it if writers have already gone further. Example:
        /// files numbered 7 and 12 with the counter at 3 set it to 12, so the next file gets 13.
        /// </summary>
        private void AdvanceSequencePast(List<BufferedFileEntry> discoveredScreenshots)
        {
            if (discoveredScreenshots == null)
            {
                return;
            }

            long maxWriteSequence = 0L;
            for (int i = 0; i < discoveredScreenshots.Count; i++)
            {
                if (TryParseWriteSequence(discoveredScreenshots[i]?.filePath, out long writeSequence) &&
                    writeSequence > maxWriteSequence)
                {
                    maxWriteSequence = writeSequence;
                }
            }

            // No parsable names, or only sequence zero, leaves the counter unchanged.
            if (maxWriteSequence <= 0L)
            {
                return;
            }

            long currentSequence;
            do
            {
                currentSequence = Interlocked.Read(ref _screenshotFileSequence);
                if (currentSequence >= maxWriteSequence)
                {
                    return;
                }
            }
            while (Interlocked.CompareExchange(ref _screenshotFileSequence, maxWriteSequence, currentSequence) != currentSequence);
        }

        /// <summary>
        /// Accepts only names of "frame_" followed by decimal digits, ignoring the extension; any
        /// other character or a value beyond long.MaxValue fails.
        /// </summary>
        private static bool TryParseWriteSequence(string filePath, out long writeSequence)
        {
            writeSequence = 0L;
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            string fileName = Path.GetFileNameWithoutExtension(filePath);
            if (string.IsNullOrEmpty(fileName) ||
                !fileName.StartsWith("frame_", StringComparison.Ordinal) ||
                fileName.Length <= "frame_".Length)
            {
                return false;
            }

            long parsedSequence = 0L;
            for (int i = "frame_".Length; i < fileName.Length; i++)
            {
                char character = fileName[i];
                if (character < '0' || character > '9')
                {
                    return false;
                }

                // Rejects the digit if multiplying by 10 and adding it would exceed long.MaxValue.
                if (parsedSequence > (long.MaxValue - (character - '0')) / 10L)
                {
                    return false;
                }

                parsedSequence = (parsedSequence * 10L) + (character - '0');
            }

            writeSequence = parsedSequence;
            return true;
        }

        /// <summary>
        /// Files that cannot be inspected are skipped, and timestamps come from the UTC last-write
        /// time. A missing directory adds nothing; a failing listing throws to the caller, which
        /// BuildIndex catches.
        /// </summary>
        private static void ScanDirectory(string directoryPath, string searchPattern, List<BufferedFileEntry> destinationEntries, ref long totalBytes, bool sortByTimestamp)
        {
            if (!Directory.Exists(directoryPath))
            {
                return;
            }

            string[] filePaths = Directory.GetFiles(directoryPath, searchPattern);
            for (int i = 0; i < filePaths.Length; i++)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(filePaths[i]);
                    long timestampMs = new DateTimeOffset(fileInfo.LastWriteTimeUtc).ToUnixTimeMilliseconds();
                    destinationEntries.Add(new BufferedFileEntry
                    {
                        filePath = filePaths[i],
                        byteSize = fileInfo.Length,
                        timestampMs = timestampMs
                    });
                    totalBytes += fileInfo.Length;
                }
                catch
                {
                }
            }

            if (sortByTimestamp)
            {
                destinationEntries.Sort(static (left, right) => left.timestampMs.CompareTo(right.timestampMs));
            }
            else
            {
                destinationEntries.Sort(static (left, right) => string.CompareOrdinal(left.filePath, right.filePath));
            }
        }

        /// <summary>
        /// Adds source entries whose files still exist and that are neither released nor already
        /// present, adding their sizes to totalBytes, then re-sorts the whole destination list by
        /// the chosen key.
        /// </summary>
        private static void MergeEntries(List<BufferedFileEntry> destinationEntries, List<BufferedFileEntry> sourceEntries, HashSet<string> releasedPaths, ref long totalBytes, bool sortOldestFirst)
        {
            for (int i = 0; i < sourceEntries.Count; i++)
            {
                BufferedFileEntry entry = sourceEntries[i];
                if (string.IsNullOrEmpty(entry.filePath) ||
                    !File.Exists(entry.filePath) ||
                    releasedPaths.Contains(entry.filePath) ||
                    TryFindEntry(destinationEntries, entry.filePath, out _))
                {
                    continue;
                }

                destinationEntries.Add(entry);
                totalBytes += entry.byteSize;
            }

            if (sortOldestFirst)
            {
                destinationEntries.Sort(static (left, right) => left.timestampMs.CompareTo(right.timestampMs));
            }
            else
            {
                destinationEntries.Sort(static (left, right) => string.CompareOrdinal(left.filePath, right.filePath));
            }
        }

        /// <summary>
        /// Re-adding a path clears its released marker; a path already indexed is ignored so its
        /// bytes are not counted twice, and negative sizes are rejected.
        /// </summary>
        private void AddBufferedScreenshot(string filePath, long byteSize, long timestampMs)
        {
            if (string.IsNullOrEmpty(filePath) || byteSize < 0L)
            {
                return;
            }

            lock (_stateLock)
            {
                _releasedBufferedScreenshotPaths.Remove(filePath);

                if (TryFindEntry(_bufferedScreenshots, filePath, out _))
                {
                    return;
                }

                // Walks back from the end past newer entries, so new files, which usually carry
                // the latest timestamp, stop the loop at once. Example: timestamps 100, 200, 300
                // and a new 250 insert at index 2; an equal timestamp goes after existing ones.
                int insertionIndex = _bufferedScreenshots.Count;
                while (insertionIndex > 0 && _bufferedScreenshots[insertionIndex - 1].timestampMs > timestampMs)
                {
                    insertionIndex--;
                }

                _bufferedScreenshots.Insert(insertionIndex, new BufferedFileEntry
                {
                    filePath = filePath,
                    byteSize = byteSize,
                    timestampMs = timestampMs
                });
                _bufferedScreenshotBytes += byteSize;
            }
        }

        /// <summary>
        /// Rejects empty paths and negative sizes, clears the released marker, ignores paths
        /// already indexed, and stamps the entry with the time of indexing.
        /// </summary>
        private void AddPendingBatch(string filePath, long byteSize)
        {
            if (string.IsNullOrEmpty(filePath) || byteSize < 0L)
            {
                return;
            }

            lock (_stateLock)
            {
                _releasedPendingEventBatchPaths.Remove(filePath);

                if (TryFindEntry(_pendingEventBatches, filePath, out _))
                {
                    return;
                }

                _pendingEventBatches.Add(new BufferedFileEntry
                {
                    filePath = filePath,
                    byteSize = byteSize,
                    timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });
                _pendingEventBatchBytes += byteSize;
                // Batch file names carry the zero-padded sequence number, so ordinal path
                // order is queue order.
                _pendingEventBatches.Sort(static (left, right) =>
                    string.CompareOrdinal(left.filePath, right.filePath));
            }
        }

        /// <summary>
        /// Subtracts the recorded size rather than the current file size, keeping the total equal
        /// to what was added; unknown paths are ignored.
        /// </summary>
        private void RemoveBufferedScreenshotEntry(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            lock (_stateLock)
            {
                if (!TryFindEntry(_bufferedScreenshots, filePath, out int entryIndex))
                {
                    return;
                }

                _bufferedScreenshotBytes -= _bufferedScreenshots[entryIndex].byteSize;
                _bufferedScreenshots.RemoveAt(entryIndex);
            }
        }

        /// <summary>
        /// Same bookkeeping as RemoveBufferedScreenshotEntry, applied to the pending batch list and
        /// its total.
        /// </summary>
        private void RemovePendingBatchEntry(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            lock (_stateLock)
            {
                if (!TryFindEntry(_pendingEventBatches, filePath, out int entryIndex))
                {
                    return;
                }

                _pendingEventBatchBytes -= _pendingEventBatches[entryIndex].byteSize;
                _pendingEventBatches.RemoveAt(entryIndex);
            }
        }

        /// <summary>
        /// Linear ordinal search returning the index of the first match, or -1 when none matches.
        /// </summary>
        private static bool TryFindEntry(List<BufferedFileEntry> entries, string filePath, out int entryIndex)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (string.Equals(entries[i].filePath, filePath, StringComparison.Ordinal))
                {
                    entryIndex = i;
                    return true;
                }
            }

            entryIndex = -1;
            return false;
        }
    }
}
