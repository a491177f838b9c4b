// Stand-in for the DalneRen backend session API and upload storage: reads a stored event ZIP back
// (event.json plus frame_N.jpg entries; frames named in the JSON may be missing).

using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace IngestServer;

internal static class UploadArchive
{
    internal static UploadRecord Read(string filePath, string sessionId)
    {
        using ZipArchive archive = ZipFile.OpenRead(filePath);
        string eventJson;
        using (var reader = new StreamReader(archive.GetEntry("event.json").Open(), Encoding.UTF8))
        {
            eventJson = reader.ReadToEnd();
        }

        var frameEntries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            if (entry.FullName.EndsWith(".jpg", StringComparison.Ordinal))
            {
                using Stream stream = entry.Open();
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                frameEntries[entry.FullName] = buffer.ToArray();
            }
        }

        using JsonDocument document = JsonDocument.Parse(eventJson);
        JsonElement root = document.RootElement;
        JsonElement inputEvents = root.GetProperty("inputEvents");
        var frameIds = new List<string>();
        foreach (JsonElement frame in root.GetProperty("media").GetProperty("frames").EnumerateArray())
        {
            frameIds.Add(frame.GetProperty("attachmentId").GetString());
        }

        return new UploadRecord
        {
            SessionId = sessionId,
            EventJson = eventJson,
            JsonSessionId = root.GetProperty("sessionId").GetString(),
            SequenceNumber = root.GetProperty("sequenceNumber").GetInt64(),
            InGameId = root.GetProperty("inGameId").GetString(),
            FrameIds = frameIds,
            FrameEntries = frameEntries,
            Taps = inputEvents.GetProperty("taps").GetArrayLength(),
            Swipes = inputEvents.GetProperty("swipes").GetArrayLength(),
            LongPresses = inputEvents.GetProperty("longPresses").GetArrayLength(),
            KeyEvents = inputEvents.GetProperty("keyEvents").GetArrayLength(),
            MouseButtons = inputEvents.GetProperty("mouseButtons").GetArrayLength(),
            Scrolls = inputEvents.GetProperty("scrolls").GetArrayLength()
        };
    }
}
