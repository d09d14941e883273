// Stand-in for the maker's Norlalor.Primitives.Uuid (package not served): a 128-bit id written as
// 32 lowercase hex digits, serialized in JSON as that string.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Norlalor.Primitives;

[JsonConverter(typeof(UuidJsonConverter))]
public readonly struct Uuid : IEquatable<Uuid>
{
    private readonly byte[]? _bytes;

    private Uuid(byte[] bytes) => _bytes = bytes;

    private byte[] Bytes => _bytes ?? new byte[16];

    public static Uuid CreateVersion7()
    {
        var bytes = new byte[16];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(bytes);
        }
        var milliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        for (var i = 0; i < 6; i++)
        {
            bytes[i] = (byte)(milliseconds >> (8 * (5 - i)));
        }
        bytes[6] = (byte)(0x70 | (bytes[6] & 0x0F));
        bytes[8] = (byte)(0x80 | (bytes[8] & 0x3F));
        return new Uuid(bytes);
    }

    public static Uuid Parse(string value) =>
        TryParse(value, out var result) ? result : throw new FormatException($"'{value}' is not a 32-digit hex Uuid");

    public static bool TryParse(string? value, out Uuid result)
    {
        result = default;
        if (value is null || value.Length != 32)
        {
            return false;
        }
        var bytes = new byte[16];
        for (var i = 0; i < 16; i++)
        {
            var high = HexValue(value[2 * i]);
            var low = HexValue(value[2 * i + 1]);
            if (high < 0 || low < 0)
            {
                return false;
            }
            bytes[i] = (byte)(high * 16 + low);
        }
        result = new Uuid(bytes);
        return true;
    }

    private static int HexValue(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => -1,
    };

    public override string ToString() => string.Concat(Bytes.Select(b => b.ToString("x2")));

    public bool Equals(Uuid other) => Bytes.SequenceEqual(other.Bytes);

    public override bool Equals(object? obj) => obj is Uuid other && Equals(other);

    public override int GetHashCode() => BitConverter.ToInt32(Bytes, 0) ^ BitConverter.ToInt32(Bytes, 12);

    public static bool operator ==(Uuid left, Uuid right) => left.Equals(right);

    public static bool operator !=(Uuid left, Uuid right) => !left.Equals(right);
}

public class UuidJsonConverter : JsonConverter<Uuid>
{
    public override Uuid Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        Uuid.Parse(reader.GetString()!);

    public override void Write(Utf8JsonWriter writer, Uuid value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}
