// Local stand-in for the LLM providers' HTTP APIs: embeddings and images. An embedding is a
// normalised hash of the words into a fixed number of dimensions, so texts sharing words lie near
// each other; an image is a small PNG mosaic whose colours come from the prompt's words.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LlmApi;

static partial class Vectors
{
    public const int DefaultDimensions = 1536;

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex Word();

    public static string Hex(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    static ulong Fnv(string text)
    {
        ulong h = 14695981039346656037;
        foreach (char c in text) { h ^= c; h *= 1099511628211; }
        return h;
    }

    public static float[] Embed(string text, int dimensions)
    {
        var v = new double[dimensions];
        foreach (Match w in Word().Matches(text.ToLowerInvariant()))
        {
            ulong h = Fnv(w.Value);
            v[(int)(h % (ulong)dimensions)] += (h >> 63) == 0 ? 1 : -1;
        }
        double norm = Math.Sqrt(v.Sum(x => x * x));
        if (norm == 0) { v[0] = 1; norm = 1; }
        return v.Select(x => (float)(x / norm)).ToArray();
    }

    // The texts of an embeddings "input": a string, a list of strings or token lists, or a list of
    // multimodal items ({"content": [text and image_url parts]}).
    static List<string> Inputs(JsonNode? input) => input switch
    {
        JsonArray a when a.Count > 0 && a[0] is JsonValue v && v.GetValueKind() == JsonValueKind.Number => [string.Join(" ", a)],
        JsonArray a => a.Select(ItemText).ToList(),
        _ => [ItemText(input)]
    };

    static string ItemText(JsonNode? item) => item switch
    {
        JsonObject o => string.Join(" ", (o["content"] as JsonArray ?? new JsonArray()).Select(p =>
            Chat.Str(p?["text"]) ?? "image" + Hex(Chat.Str(p?["image_url"]?["url"]) ?? "")[..12])),
        JsonArray tokens => string.Join(" ", tokens),
        _ => Chat.Str(item) ?? ""
    };

    // The body of an OpenAI-style embeddings answer for an embeddings request body.
    public static JsonObject EmbeddingResponse(JsonObject body)
    {
        int dimensions = body["dimensions"] is JsonValue d && d.TryGetValue(out int n) && n > 0 ? n : DefaultDimensions;
        var texts = Inputs(body["input"]);
        int tokens = texts.Sum(Chat.CountTokens);
        return new JsonObject
        {
            ["object"] = "list",
            ["data"] = new JsonArray(texts.Select((t, i) => (JsonNode)new JsonObject
            {
                ["object"] = "embedding", ["index"] = i,
                ["embedding"] = new JsonArray(Embed(t, dimensions).Select(x => (JsonNode)x).ToArray())
            }).ToArray()),
            ["model"] = Chat.Str(body["model"]) ?? "local-embed",
            ["usage"] = new JsonObject { ["prompt_tokens"] = tokens, ["total_tokens"] = tokens }
        };
    }

    // Image size from "WxH" (e.g. 1536x1024), scaled down by 16 and kept within 16..128 pixels.
    public static (int Width, int Height) ImageSize(string? size)
    {
        var parts = (size ?? "").Split('x');
        if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h) && w > 0 && h > 0)
            return (Math.Clamp(w / 16, 16, 128), Math.Clamp(h / 16, 16, 128));
        return (64, 64);
    }

    // A mosaic of cells; each cell takes the colour of one of the prompt's words in turn.
    public static byte[] Png(string prompt, int width, int height, int cells = 8)
    {
        var words = Word().Matches(prompt.ToLowerInvariant()).Select(m => m.Value).DefaultIfEmpty(prompt).ToList();
        var raw = new byte[height * (width * 3 + 1)];
        for (int y = 0; y < height; y++)
        {
            int row = y * (width * 3 + 1);
            for (int x = 0; x < width; x++)
            {
                int cell = y * cells / height * cells + x * cells / width;
                ulong h = Fnv(words[cell % words.Count] + "#" + cell / words.Count);
                raw[row + 1 + x * 3] = (byte)h;
                raw[row + 2 + x * 3] = (byte)(h >> 8);
                raw[row + 3 + x * 3] = (byte)(h >> 16);
            }
        }
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        WriteBigEndian(header, 0, (uint)width);
        WriteBigEndian(header, 4, (uint)height);
        header[8] = 8; // bit depth
        header[9] = 2; // truecolour
        Chunk(png, "IHDR", header);
        using (var compressed = new MemoryStream())
        {
            using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw);
            Chunk(png, "IDAT", compressed.ToArray());
        }
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var block = new byte[data.Length + 12];
        WriteBigEndian(block, 0, (uint)data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, block, 4);
        data.CopyTo(block, 8);
        WriteBigEndian(block, data.Length + 8, Crc32(block.AsSpan(4, data.Length + 4)));
        s.Write(block);
    }

    static void WriteBigEndian(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }

    static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in bytes)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
