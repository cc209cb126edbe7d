// Stand-in for the JALLAVAN server, for running and testing the add-in on this machine.
// What the server writes and reads as files: PNG images, the Revit package zip with its .pat
// patterns, and multipart/form-data bodies.
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace JALLAVAN.Server;

static class Files
{
    static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// A solid-colour RGB PNG, size x size pixels.
    public static byte[] Png(string hex, int size = 64)
    {
        var (r, g, b) = Colours.Rgb(hex);
        var stride = 1 + size * 3;                        // each row: filter byte 0, then RGB per pixel
        var raw = new byte[size * stride];
        for (var i = 0; i < size * size; i++)
        {
            var at = i / size * stride + 1 + i % size * 3;
            (raw[at], raw[at + 1], raw[at + 2]) = (r, g, b);
        }
        var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw);

        byte[] header = [0, 0, 0, 0, 0, 0, 0, 0, 8, 2, 0, 0, 0];   // width, height, 8 bits, RGB, no interlace
        BinaryPrimitives.WriteInt32BigEndian(header, size);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), size);
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", packed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// Length, type, data, then the CRC-32 of type and data.
    static void Chunk(Stream png, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var crc = typed.Aggregate(0xFFFFFFFFu, (c, b) => CrcTable[(c ^ b) & 0xFF] ^ (c >> 8)) ^ 0xFFFFFFFFu;
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, crc);
        png.Write(number);
    }

    /// The material's image: the picture its make carried, else a PNG of its colour.
    public static Picture Image(Material m) => m.Picture ?? new Picture(Png(m.Colour), "image/png");

    public static string Extension(string type) => type switch { "image/jpeg" => ".jpg", "image/webp" => ".webp", _ => ".png" };

    /// The Revit package: revit-profile.json, the colour map and the two .pat patterns.
    public static byte[] Package(Material m)
    {
        var image = Image(m);
        var colourMap = "textures/color" + Extension(image.Type);
        double w = m.Texture.WidthMm, h = m.Texture.HeightMm;
        var profile = new JsonObject
        {
            ["adapter"] = "revit", ["adapter_version"] = "1", ["material_id"] = m.Id,
            ["appearance"] = new JsonObject
            {
                ["type"] = "generic", ["base_color"] = colourMap, ["normal_convention"] = "opengl",
                ["sample_size_mm"] = new JsonArray(w, h), ["coverage"] = "repeat-cell",
            },
            ["patterns"] = new JsonObject
            {
                ["surface"] = "patterns/surface.pat", ["drafting"] = new JsonObject { ["1:50"] = "patterns/drafting-1-50.pat" }, ["units"] = "mm",
            },
            ["parameters"] = new JsonObject { ["Description"] = $"{m.Name} ({m.Category})", ["Comments"] = $"JALLAVAN {m.Id}" },
            ["texture_path_policy"] = "copy",
        };

        var zipped = new MemoryStream();
        using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Add(string name, byte[] bytes) { using var entry = zip.CreateEntry(name).Open(); entry.Write(bytes); }
            Add("revit-profile.json", Encoding.UTF8.GetBytes(profile.ToJsonString(new JsonSerializerOptions { WriteIndented = true })));
            Add(colourMap, image.Bytes);
            Add("patterns/surface.pat", Pat(m.Name, $"{m.Name} {N(w)} x {N(h)} mm", "MODEL", w, h));
            Add("patterns/drafting-1-50.pat", Pat(m.Name + " 1-50", $"{m.Name} at 1:50", "DRAFTING", w / 50, h / 50));
        }
        return zipped.ToArray();
    }

    /// A rectangular grid: horizontal lines every height mm, vertical lines every width mm.
    static byte[] Pat(string name, string description, string type, double width, double height)
    {
        static string Clean(string s) => Regex.Replace(s, @"\s*[,;*\r\n]+\s*", " ").Trim();
        return Encoding.ASCII.GetBytes(
            $";%UNITS=MM\r\n*{Clean(name)}, {Clean(description)}\r\n;%TYPE={type}\r\n"
            + $"0, 0,0, 0,{N(height)}\r\n90, 0,0, 0,{N(width)}\r\n");
    }

    static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    public sealed record Part(string Name, string? Type, byte[] Body);

    /// Splits a multipart/form-data body into its parts, using the boundary from the Content-Type.
    public static List<Part> Multipart(byte[] body, string contentType)
    {
        var boundary = Regex.Match(contentType, "boundary=(?:\"([^\"]+)\"|([^;\\s]+))", RegexOptions.IgnoreCase);
        if (!contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) || !boundary.Success)
            throw new Refusal(400, "Send the make as multipart/form-data with a boundary.");
        var dash = Encoding.ASCII.GetBytes("--" + boundary.Groups[1].Value + boundary.Groups[2].Value);
        var delimiter = "\r\n"u8.ToArray().Concat(dash).ToArray();

        var parts = new List<Part>();
        ReadOnlySpan<byte> all = body;
        var at = all.IndexOf(dash) is >= 0 and var first ? first + dash.Length : throw new Refusal(400, "The multipart body has no parts.");
        while (!all[at..].StartsWith("--"u8))
        {
            var length = all[at..].IndexOf(delimiter);
            if (length < 0) throw new Refusal(400, "The multipart body is not closed.");
            var chunk = all.Slice(at, length);           // "\r\n" headers "\r\n\r\n" content
            var split = chunk.IndexOf("\r\n\r\n"u8);
            if (split >= 0)
            {
                var head = Encoding.UTF8.GetString(chunk[..split]);
                string? Find(string pattern) => Regex.Match(head, pattern, RegexOptions.IgnoreCase) is { Success: true } hit
                    ? hit.Groups[1].Value + hit.Groups[2].Value : null;
                var name = Find("[;\\s]name=(?:\"([^\"]*)\"|([^;\\s]+))");
                if (name is not null)
                    parts.Add(new Part(name, Find("content-type:\\s*()([^;\\r\\n]+)")?.Trim().ToLowerInvariant(), chunk[(split + 4)..].ToArray()));
            }
            at += length + delimiter.Length;
        }
        return parts;
    }
}
