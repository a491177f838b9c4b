using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace App.Capture
{
    // Writes an uncompressed (stored) ZIP archive from in-memory entries and
    // capture files on disk.
    //
    // Telemetry is best-effort: a permission problem on one file must never
    // crash the game. Warnings are capped, and the remaining occurrences are
    // summarized when the archive is written, so an actual problem stays
    // visible without flooding the log.
    internal sealed class ZipArchiveWriter
    {
        private const int MaxUnreadableWarnings = 3;
        private int _unreadableWarningsLogged;
        private int _unreadableWarningsSuppressed;
        private int _entriesRecoveredByRepair;
        private readonly List<ZipEntry> _entries = new List<ZipEntry>();

        public void AddEntry(string name, byte[] bytes)
        {
            if (string.IsNullOrWhiteSpace(name) || bytes == null) return;

            _entries.Add(new ZipEntry
            {
                name = NormalizeEntryName(name),
                bytes = bytes,
                byteLength = bytes.Length,
                crc32 = Crc32.ComputeCrc32(bytes),
                modifiedTime = DateTime.Now
            });
        }

        public bool TryAddFile(string name, string filePath)
        {
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            if (AddFileWhenReadable(name, filePath, out var readError)) return true;

            // Unreadable at packaging time: ask the platform to repair the
            // file's permissions, then try to read it once more.
            if (TryRepairCaptureFilePermissions(filePath) && AddFileWhenReadable(name, filePath, out _))
            {
                _entriesRecoveredByRepair++;
                return true;
            }

            // Unreadable and not recoverable by repairing. The file cannot be
            // packaged, so skip it and continue the session; this must never
            // crash a game. The warning carries the native description of the
            // file and is bounded by the warning budget.
            if (_unreadableWarningsLogged < MaxUnreadableWarnings)
            {
                _unreadableWarningsLogged++;
                Debug.LogWarning("6LabsSDK: skipping unreadable zip entry, " +
                                 "repairing permissions did not help. path=" + filePath +
                                 " error=" + readError?.GetType().Name + ": " + readError?.Message +
                                 DescribeFile(filePath));
            }
            else
            {
                _unreadableWarningsSuppressed++;
            }

            return false;
        }

        // Records `filePath` as one archive entry and computes its CRC32 now.
        // Returns false, with the error, if the file cannot be read - that is
        // logged by the caller, because only it knows whether a repair will
        // be attempted first.
        private bool AddFileWhenReadable(string name, string filePath, out Exception error)
        {
            error = null;

            try
            {
                var info = new FileInfo(filePath);
                var byteLength = info.Length;
                var modifiedTime = info.LastWriteTime;

                // Store the path instead of the bytes; the file is streamed when
                // the archive is written.
                var crc32 = Crc32.ComputeFileCrc32(filePath);

                _entries.Add(new ZipEntry
                {
                    name = NormalizeEntryName(name),
                    filePath = filePath,
                    byteLength = byteLength,
                    crc32 = crc32,
                    modifiedTime = modifiedTime
                });
                return true;
            }
            catch (Exception exception)
            {
                error = exception;
                return false;
            }
        }

        private static bool TryRepairCaptureFilePermissions(string filePath)
        {
            try
            {
                return PlatformBridge.TryRepairPermissionsNative(
                    Encoding.UTF8.GetBytes(filePath + "\0"));
            }
            catch (Exception)
            {
                // Repair is best-effort; the original read failure stands.
                return false;
            }
        }

        public long WriteArchive(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("ZIP file path is empty.", nameof(filePath));
            }

            var directoryPath = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            long byteLength;
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Write(stream);
                byteLength = stream.Length;
            }

            if (_entriesRecoveredByRepair > 0)
            {
                Debug.LogWarning($"6LabsSDK: recovered {_entriesRecoveredByRepair} capture file(s) by restoring " +
                                 "permissions; they had been written with an unreadable mode.");
            }

            if (_unreadableWarningsSuppressed > 0)
            {
                Debug.LogWarning($"6LabsSDK: {_unreadableWarningsSuppressed} further unreadable zip " +
                                 $"entries were skipped without individual warnings (logged the first " +
                                 $"{MaxUnreadableWarnings}).");
            }

            return byteLength;
        }

        private void Write(Stream stream)
        {
            if (_entries.Count > ushort.MaxValue)
            {
                throw new InvalidOperationException("Too many ZIP entries.");
            }

            var centralEntries = new List<CentralDirectoryEntry>(_entries.Count);

            for (var index = 0; index < _entries.Count; index++)
            {
                var entry = _entries[index];
                var entryNameBytes = Encoding.UTF8.GetBytes(entry.name);

                if (entry.byteLength > uint.MaxValue || stream.Position > uint.MaxValue)
                {
                    throw new InvalidOperationException("ZIP entry is too large.");
                }

                var localHeaderOffset = (uint)stream.Position;
                ToDosDateTime(entry.modifiedTime, out var dosTime, out var dosDate);

                WriteUInt32(stream, 0x04034b50); // Local file header signature.
                WriteUInt16(stream, 20); // Version needed to extract.
                WriteUInt16(stream, 0x0800); // UTF-8 file name flag.
                WriteUInt16(stream, 0); // Stored.
                WriteUInt16(stream, dosTime);
                WriteUInt16(stream, dosDate);
                WriteUInt32(stream, entry.crc32);
                WriteUInt32(stream, (uint)entry.byteLength);
                WriteUInt32(stream, (uint)entry.byteLength);
                WriteUInt16(stream, (ushort)entryNameBytes.Length);
                WriteUInt16(stream, 0); // Local extra field length.

                stream.Write(entryNameBytes, 0, entryNameBytes.Length);
                WriteEntryContents(stream, entry);

                centralEntries.Add(new CentralDirectoryEntry
                {
                    nameBytes = entryNameBytes,
                    crc32 = entry.crc32,
                    byteLength = (uint)entry.byteLength,
                    localHeaderOffset = localHeaderOffset,
                    dosTime = dosTime,
                    dosDate = dosDate
                });
            }

            if (stream.Position > uint.MaxValue)
            {
                throw new InvalidOperationException("ZIP payload is too large.");
            }

            var centralDirectoryOffset = (uint)stream.Position;

            for (var index = 0; index < centralEntries.Count; index++)
            {
                var centralEntry = centralEntries[index];

                WriteUInt32(stream, 0x02014b50); // Central directory header signature.
                WriteUInt16(stream, 20); // Version made by.
                WriteUInt16(stream, 20);
                WriteUInt16(stream, 0x0800); // UTF-8 file name flag.
                WriteUInt16(stream, 0); // Stored.
                WriteUInt16(stream, centralEntry.dosTime);
                WriteUInt16(stream, centralEntry.dosDate);
                WriteUInt32(stream, centralEntry.crc32);
                WriteUInt32(stream, centralEntry.byteLength);
                WriteUInt32(stream, centralEntry.byteLength);
                WriteUInt16(stream, (ushort)centralEntry.nameBytes.Length);
                WriteUInt16(stream, 0); // Extra field length.
                WriteUInt16(stream, 0); // Comment length.
                WriteUInt16(stream, 0); // Disk number.
                WriteUInt16(stream, 0); // Internal attributes.
                WriteUInt32(stream, 0); // External attributes.
                WriteUInt32(stream, centralEntry.localHeaderOffset);
                stream.Write(centralEntry.nameBytes, 0, centralEntry.nameBytes.Length);
            }

            var centralDirectorySize = stream.Position - centralDirectoryOffset;
            if (centralDirectorySize > uint.MaxValue)
            {
                throw new InvalidOperationException("ZIP central directory is too large.");
            }

            WriteUInt32(stream, 0x06054b50); // End of central directory signature.
            WriteUInt16(stream, 0); // Disk number.
            WriteUInt16(stream, 0); // Central directory disk.
            WriteUInt16(stream, (ushort)centralEntries.Count);
            WriteUInt16(stream, (ushort)centralEntries.Count);
            WriteUInt32(stream, (uint)centralDirectorySize);
            WriteUInt32(stream, centralDirectoryOffset);
            WriteUInt16(stream, 0); // Comment length.
        }

        private static string NormalizeEntryName(string name)
        {
            return name
                .Replace('\\', '/')
                .TrimStart('/');
        }

        private static void ToDosDateTime(DateTime value, out ushort dosTime, out ushort dosDate)
        {
            var localTime = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
            if (localTime.Year < 1980)
            {
                localTime = new DateTime(1980, 1, 1, 0, 0, 0);
            }
            else if (localTime.Year > 2107)
            {
                localTime = new DateTime(2107, 12, 31, 23, 59, 58);
            }

            dosTime = (ushort)((localTime.Hour << 11) | (localTime.Minute << 5) | (localTime.Second / 2));
            dosDate = (ushort)(((localTime.Year - 1980) << 9) | (localTime.Month << 5) | localTime.Day);
        }

        private static void WriteEntryContents(Stream stream, ZipEntry entry)
        {
            if (entry.bytes != null)
            {
                stream.Write(entry.bytes, 0, entry.bytes.Length);
                return;
            }

            if (string.IsNullOrEmpty(entry.filePath)) return;

            // Stream the file through a pooled buffer, copying at most the size
            // declared in the entry header.
            var copyBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(81920);
            long copied = 0;
            try
            {
                using (var source = new FileStream(entry.filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    int read;
                    while ((read = source.Read(copyBuffer, 0, copyBuffer.Length)) > 0 && copied < entry.byteLength)
                    {
                        var remaining = (int)Math.Min(read, entry.byteLength - copied);
                        stream.Write(copyBuffer, 0, remaining);
                        copied += remaining;
                    }
                }
            }
            catch (Exception exception)
            {
                // Missing, unreadable, or failing mid-copy. The pad below must
                // still run or every later entry's offsets shift.
                Debug.LogWarning("6LabsSDK: zip entry became unreadable while writing; padding to preserve " +
                                 $"archive offsets. path={entry.filePath} copied={copied}/{entry.byteLength} " +
                                 $"error={exception.GetType().Name}: {exception.Message}" +
                                 DescribeFile(entry.filePath));
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(copyBuffer, clearArray: false);
            }

            // Pad to the declared size in bounded, pooled chunks. The entry header
            // already declared byteLength bytes, and the central directory must agree.
            WriteZeroPadding(stream, entry.byteLength - copied);
        }

        // Streams zeros instead of allocating a buffer the size of the remaining
        // file.
        private static void WriteZeroPadding(Stream stream, long bytes)
        {
            if (bytes <= 0) return;

            var pad = System.Buffers.ArrayPool<byte>.Shared.Rent((int)Math.Min(bytes, 81920));
            try
            {
                // Pool rentals are not zeroed, so the buffer must be cleared:
                // a previous rental's bytes would otherwise leak into the archive.
                Array.Clear(pad, 0, pad.Length);
                var remaining = bytes;
                while (remaining > 0)
                {
                    var chunk = (int)Math.Min(remaining, pad.Length);
                    stream.Write(pad, 0, chunk);
                    remaining -= chunk;
                }
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(pad, clearArray: false);
            }
        }

        // Returns the native description of a file for a warning, prefixed with
        // a space, or an empty string when none is available.
        private static string DescribeFile(string path)
        {
            try
            {
                var description = PlatformBridge.DescribeFileNative(
                    Encoding.UTF8.GetBytes(path + "\0"));
                return string.IsNullOrEmpty(description) ? string.Empty : " " + description;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static void WriteUInt16(Stream stream, ushort value)
        {
            stream.WriteByte((byte)value);
            stream.WriteByte((byte)(value >> 8));
        }

        private static void WriteUInt32(Stream stream, uint value)
        {
            stream.WriteByte((byte)value);
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)(value >> 16));
            stream.WriteByte((byte)(value >> 24));
        }

        private struct ZipEntry
        {
            public string name;
            public byte[] bytes;
            public string filePath;
            public long byteLength;
            public uint crc32;
            public DateTime modifiedTime;
        }

        private struct CentralDirectoryEntry
        {
            public byte[] nameBytes;
            public uint crc32;
            public uint byteLength;
            public uint localHeaderOffset;
            public ushort dosTime;
            public ushort dosDate;
        }
    }

    internal static class Crc32
    {
        private static readonly uint[] Table = CreateTable();

        public static uint ComputeCrc32(byte[] bytes)
        {
            var crc = 0xffffffffu;
            if (bytes != null)
            {
                for (var index = 0; index < bytes.Length; index++)
                {
                    crc = Table[(crc ^ bytes[index]) & 0xff] ^ (crc >> 8);
                }
            }

            return ~crc;
        }

        public static uint ComputeFileCrc32(string path)
        {
            var crc = 0xffffffffu;
            var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(81920);
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        for (var index = 0; index < read; index++)
                        {
                            crc = Table[(crc ^ buffer[index]) & 0xff] ^ (crc >> 8);
                        }
                    }
                }
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer, clearArray: false);
            }

            return ~crc;
        }

        private static uint[] CreateTable()
        {
            var table = new uint[256];

            for (uint index = 0; index < table.Length; index++)
            {
                var value = index;

                for (var bit = 0; bit < 8; bit++)
                {
                    value = (value & 1) != 0
                        ? 0xedb88320u ^ (value >> 1)
                        : value >> 1;
                }

                table[index] = value;
            }

            return table;
        }
    }
}
