// Stands in for Privobex.Serialization.SlimBinaryFormatter from the maker's core library: a compact
// binary form of [SlimSerializable] objects (messages between the nodes of a cluster), and the
// variable-length integers it writes lengths with.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;

namespace Privobex.Serialization;

/// <summary>
/// Each value starts with a tag byte; objects carry their type name and their [SlimSerializable]
/// properties by name, arrays and lists their element type and items.
/// </summary>
public static class SlimBinaryFormatter
{
    private enum Tag : byte
    {
        Null, Boolean, Byte, Int16, Int32, Int64, Single, Double, Decimal, Char, String, Bytes, DateTime, DateTimeOffset, Guid, TimeSpan, Enum, Array, List, Object
    }

    private static readonly ConcurrentDictionary<string, Type?> types = new();

    public static byte[] SerializeToByteArray(object? value)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            Write(writer, value);

        return stream.ToArray();
    }

    public static object? DeserializeFromByteArray(byte[] data)
    {
        using var reader = new BinaryReader(new MemoryStream(data, false), Encoding.UTF8);
        return Read(reader);
    }

    /// <summary>
    /// Writes a non-negative length in 7-bit groups, low group first.
    /// </summary>
    public static void WriteLength(Stream stream, int length)
    {
        uint value = checked((uint)length);
        while (value >= 0x80)
        {
            stream.WriteByte((byte)(value | 0x80));
            value >>= 7;
        }

        stream.WriteByte((byte)value);
    }

    /// <summary>
    /// Reads a length written by <see cref="WriteLength"/> at the offset and moves the offset past it.
    /// </summary>
    public static int ReadLength(ReadOnlySpan<byte> data, ref int offset)
    {
        uint value = 0;
        for (int shift = 0; ; shift += 7)
        {
            if (shift > 28)
                throw new InvalidDataException("Invalid length.");

            byte b = data[offset++];
            value |= (uint)(b & 0x7F) << shift;
            if (b < 0x80)
                return checked((int)value);
        }
    }

    private static void Write(BinaryWriter writer, object? value)
    {
        switch (value)
        {
            case null:
                writer.Write((byte)Tag.Null);
                break;
            case Enum e:
                writer.Write((byte)Tag.Enum);
                writer.Write(TypeName(e.GetType()));
                writer.Write(Convert.ToInt64(e));
                break;
            case bool b:
                writer.Write((byte)Tag.Boolean);
                writer.Write(b);
                break;
            case byte b:
                writer.Write((byte)Tag.Byte);
                writer.Write(b);
                break;
            case short s:
                writer.Write((byte)Tag.Int16);
                writer.Write(s);
                break;
            case int i:
                writer.Write((byte)Tag.Int32);
                writer.Write(i);
                break;
            case long l:
                writer.Write((byte)Tag.Int64);
                writer.Write(l);
                break;
            case float f:
                writer.Write((byte)Tag.Single);
                writer.Write(f);
                break;
            case double d:
                writer.Write((byte)Tag.Double);
                writer.Write(d);
                break;
            case decimal m:
                writer.Write((byte)Tag.Decimal);
                writer.Write(m);
                break;
            case char c:
                writer.Write((byte)Tag.Char);
                writer.Write(c);
                break;
            case string s:
                writer.Write((byte)Tag.String);
                writer.Write(s);
                break;
            case byte[] bytes:
                writer.Write((byte)Tag.Bytes);
                writer.Write(bytes.Length);
                writer.Write(bytes);
                break;
            case DateTime d:
                writer.Write((byte)Tag.DateTime);
                writer.Write(d.ToBinary());
                break;
            case DateTimeOffset d:
                writer.Write((byte)Tag.DateTimeOffset);
                writer.Write(d.Ticks);
                writer.Write((short)d.Offset.TotalMinutes);
                break;
            case Guid g:
                writer.Write((byte)Tag.Guid);
                writer.Write(g.ToByteArray());
                break;
            case TimeSpan t:
                writer.Write((byte)Tag.TimeSpan);
                writer.Write(t.Ticks);
                break;
            case Array array:
                writer.Write((byte)Tag.Array);
                writer.Write(TypeName(array.GetType().GetElementType()!));
                writer.Write(array.Length);
                foreach (var item in array)
                    Write(writer, item);
                break;
            case IList list:
                writer.Write((byte)Tag.List);
                writer.Write(TypeName(list.GetType()));
                writer.Write(list.Count);
                foreach (var item in list)
                    Write(writer, item);
                break;
            default:
                var type = value.GetType();
                var properties = GetProperties(type);
                writer.Write((byte)Tag.Object);
                writer.Write(TypeName(type));
                writer.Write(properties.Length);
                foreach (var p in properties)
                {
                    writer.Write(p.Name);
                    Write(writer, p.GetValue(value));
                }
                break;
        }
    }

    private static object? Read(BinaryReader reader)
    {
        var tag = (Tag)reader.ReadByte();
        switch (tag)
        {
            case Tag.Null:
                return null;
            case Tag.Boolean:
                return reader.ReadBoolean();
            case Tag.Byte:
                return reader.ReadByte();
            case Tag.Int16:
                return reader.ReadInt16();
            case Tag.Int32:
                return reader.ReadInt32();
            case Tag.Int64:
                return reader.ReadInt64();
            case Tag.Single:
                return reader.ReadSingle();
            case Tag.Double:
                return reader.ReadDouble();
            case Tag.Decimal:
                return reader.ReadDecimal();
            case Tag.Char:
                return reader.ReadChar();
            case Tag.String:
                return reader.ReadString();
            case Tag.Bytes:
                return reader.ReadBytes(reader.ReadInt32());
            case Tag.DateTime:
                return DateTime.FromBinary(reader.ReadInt64());
            case Tag.DateTimeOffset:
                long ticks = reader.ReadInt64();
                return new DateTimeOffset(ticks, TimeSpan.FromMinutes(reader.ReadInt16()));
            case Tag.Guid:
                return new Guid(reader.ReadBytes(16));
            case Tag.TimeSpan:
                return new TimeSpan(reader.ReadInt64());
            case Tag.Enum:
                var enumType = ResolveType(reader.ReadString());
                return Enum.ToObject(enumType, reader.ReadInt64());
            case Tag.Array:
                var elementType = ResolveType(reader.ReadString());
                var array = Array.CreateInstance(elementType, reader.ReadInt32());
                for (int i = 0; i < array.Length; i++)
                    array.SetValue(Read(reader), i);
                return array;
            case Tag.List:
                var list = (IList)Activator.CreateInstance(ResolveType(reader.ReadString()))!;
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                    list.Add(Read(reader));
                return list;
            case Tag.Object:
                var type = ResolveType(reader.ReadString());
                var instance = Activator.CreateInstance(type, true)!;
                var properties = GetProperties(type).ToDictionary(p => p.Name);
                int propertyCount = reader.ReadInt32();
                for (int i = 0; i < propertyCount; i++)
                {
                    var name = reader.ReadString();
                    var value = Read(reader);
                    if (properties.TryGetValue(name, out var p))
                        p.SetValue(instance, value);
                }
                return instance;
            default:
                throw new InvalidDataException($"Unknown value tag {(byte)tag}.");
        }
    }

    /// <summary>
    /// The [SlimSerializable] properties, or all public read/write properties of a class that marks none.
    /// </summary>
    private static PropertyInfo[] GetProperties(Type type)
    {
        var all = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(p => p.GetIndexParameters().Length == 0 && p.CanRead && p.CanWrite).ToArray();
        var marked = all.Where(p => p.IsDefined(typeof(SlimSerializableAttribute), true)).ToArray();
        return marked.Length > 0 ? marked : [.. all.Where(p => p.GetMethod!.IsPublic && p.SetMethod!.IsPublic)];
    }

    private static string TypeName(Type type) => type.AssemblyQualifiedName!;

    private static Type ResolveType(string name)
    {
        return types.GetOrAdd(name, static n => Type.GetType(n, false)
            ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(n.Split(',')[0], false)).FirstOrDefault(t => t is not null))
            ?? throw new InvalidDataException($"Type {name} was not found.");
    }
}
