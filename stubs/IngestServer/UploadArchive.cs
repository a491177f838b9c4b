// Stand-in for the DalneRen backend session API and upload storage: reads a stored event ZIP back
// (event.json, else the single .json entry, plus frame_N.jpg entries; frames named in the JSON may be missing).

using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace IngestServer;

internal static class UploadArchive
{
    // Throws InvalidDataException (or JsonException) when the file is not a readable event ZIP.
    internal static UploadRecord Read(string filePath, string sessionId, string objectKey)
    {
        using ZipArchive archive = ZipFile.OpenRead(filePath);
        ZipArchiveEntry jsonEntry = FindJsonEntry(archive);
        string eventJson;
        using (var reader = new StreamReader(jsonEntry.Open(), Encoding.UTF8))
        {
            eventJson = reader.ReadToEnd();
        }

        var frameEntries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            if (entry.FullName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                entry.FullName.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                using Stream stream = entry.Open();
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                frameEntries[entry.FullName] = buffer.ToArray();
            }
        }

        using JsonDocument document = JsonDocument.Parse(eventJson);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException($"entry {jsonEntry.FullName} is not a JSON object");
        }
        JsonElement inputEvents = Json.Child(root, "inputEvents");
        var frameIds = new List<string>();
        JsonElement frames = Json.Child(Json.Child(root, "media"), "frames");
        if (frames.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement frame in frames.EnumerateArray())
            {
                frameIds.Add(Json.String(frame, "attachmentId"));
            }
        }

        return new UploadRecord
        {
            SessionId = sessionId,
            ObjectKey = objectKey,
            FilePath = filePath,
            ByteCount = new FileInfo(filePath).Length,
            EventJson = eventJson,
            JsonSessionId = Json.String(root, "sessionId"),
            SequenceNumber = Json.Long(root, "sequenceNumber"),
            InGameId = Json.String(root, "inGameId"),
            FrameIds = frameIds,
            FrameEntries = frameEntries,
            Taps = Json.Count(inputEvents, "taps"),
            Swipes = Json.Count(inputEvents, "swipes"),
            LongPresses = Json.Count(inputEvents, "longPresses"),
            KeyEvents = Json.Count(inputEvents, "keyEvents"),
            MouseButtons = Json.Count(inputEvents, "mouseButtons"),
            Scrolls = Json.Count(inputEvents, "scrolls"),
            ReceivedAt = DateTimeOffset.UtcNow
        };
    }

    private static ZipArchiveEntry FindJsonEntry(ZipArchive archive)
    {
        ZipArchiveEntry named = archive.Entries.FirstOrDefault(entry => entry.FullName == "event.json");
        if (named != null)
        {
            return named;
        }
        ZipArchiveEntry[] jsonEntries = archive.Entries
            .Where(entry => entry.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (jsonEntries.Length != 1)
        {
            throw new InvalidDataException($"expected event.json or one .json entry, found {jsonEntries.Length} .json entries");
        }
        return jsonEntries[0];
    }
}

// Lenient readers for the JSON the client writes with JsonUtility.
internal static class Json
{
    internal static JsonElement Child(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out JsonElement value) ? value : default;
    }

    internal static string String(JsonElement element, string name)
    {
        JsonElement value = Child(element, name);
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => ""
        };
    }

    internal static long Long(JsonElement element, string name)
    {
        JsonElement value = Child(element, name);
        if (value.ValueKind == JsonValueKind.Number)
        {
            return value.TryGetInt64(out long whole) ? whole : (long)value.GetDouble();
        }
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out long parsed) ? parsed : 0;
    }

    internal static bool Bool(JsonElement element, string name)
    {
        return Child(element, name).ValueKind == JsonValueKind.True;
    }

    internal static int Count(JsonElement element, string name)
    {
        JsonElement value = Child(element, name);
        return value.ValueKind == JsonValueKind.Array ? value.GetArrayLength() : 0;
    }

    // Parses a request body that must be a JSON object; an empty body counts as {} when allowEmpty.
    internal static bool TryParseObject(string text, bool allowEmpty, out JsonDocument document)
    {
        document = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            if (!allowEmpty)
            {
                return false;
            }
            text = "{}";
        }
        try
        {
            document = JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            return false;
        }
        if (document.RootElement.ValueKind == JsonValueKind.Object)
        {
            return true;
        }
        document.Dispose();
        document = null;
        return false;
    }
}
