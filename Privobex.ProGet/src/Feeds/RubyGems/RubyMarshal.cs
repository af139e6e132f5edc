/*
 * Reads and writes the Ruby Marshal binary format so that managed values can be exchanged with
 * Ruby data. Serialize builds a RubyMarshalWriter, registers converters keyed by managed type,
 * then writes the header and the value tree recursively. Deserialize builds a RubyMarshalReader,
 * registers the same converters keyed by Ruby class name, checks the header and reads one value.
 * Both sides number symbols and objects in order of first appearance, so the ';' and '@'
 * back-references one side writes only resolve if the other side counts entries in exactly the
 * same order. Custom classes pass through converters in three shapes: 'U' wraps a nested marshal
 * value, 'u' carries raw bytes, and 'o' carries a dictionary of instance variables.
 */
using System.Buffers;
using System.CodeDom.Compiler;
using System.Numerics;
using System.Runtime.CompilerServices;
using Privobex.ProGet.Feeds.RubyGems.Marshal;

namespace Privobex.ProGet.Feeds.RubyGems;

/// <summary>
/// Implements logic for Ruby serialization.
/// </summary>
internal static class RubyMarshal
{
    public static void Serialize(object obj, Stream stream, params IRubyValueConverter[] converters)
    {
        if (stream == null)
            throw new ArgumentNullException(nameof(stream));

        // The writer emits the header in its constructor, so it is written even if WriteValue
        // later throws; leaveOpen keeps the caller's stream usable after disposal.
        using var marshaller = new RubyMarshalWriter(stream, true);
        foreach (var converter in converters)
        {
            // Registration keys on ManagedType, so two converters for the same type, or one for
            // DateTimeOffset, make Dictionary.Add throw ArgumentException.
            marshaller.RegisterConverter(converter);
        }

        marshaller.WriteValue(obj);
    }

    public static object? Deserialize(Stream stream, params IRubyValueConverter[] converters)
    {
        if (stream == null)
            throw new ArgumentNullException(nameof(stream));
        if (converters == null)
            throw new ArgumentNullException(nameof(converters));

        // A converter implementing several converter interfaces is registered once per interface,
        // each time under its ClassName.
        var marshaller = new RubyMarshalReader();
        foreach (var converter in converters)
        {
            marshaller.RegisterConverter(converter);
        }

        return marshaller.Deserialize(stream);
    }

    private sealed class RubyMarshalReader
    {
        /// <summary>
        /// Set by an 'I' prefix and consumed by the next string or user-class read, which then
        /// expects a trailing instance-variable list.
        /// </summary>
        private bool expectInstanceVariables;
        /// <summary>
        /// One shared instance is returned for every empty array, so all empty arrays in a result
        /// are the same object.
        /// </summary>
        private readonly object?[] EmptyArray = [];

        /// <summary>
        /// Symbol table: a ';' link's number is an index into this list, which grows only when a
        /// full ':' symbol is read.
        /// </summary>
        private readonly List<string> symbols = [];
        /// <summary>
        /// Object table for '@' links; strings, arrays, hashes and converted objects are appended
        /// in the order their markers appear, while nil, booleans, integers and symbols are not.
        /// </summary>
        private readonly BigList<object?> objects = [];
        /// <summary>
        /// Reserves a table slot while an object's contents are still being read; a link that lands
        /// on it is a self-reference and is rejected.
        /// </summary>
        private readonly object placeholder = new();
        private readonly Dictionary<string, IRubyDumpConverter> dumpReaders = [];
        private readonly Dictionary<string, IRubyRawDumpConverter> rawDumpReaders = [];
        private readonly Dictionary<string, IRubyObjectConverter> objectReaders = [];

        public RubyMarshalReader()
        {
            // Time is always readable; registering another converter whose ClassName is "Time" as
            // a raw dumper throws a duplicate-key exception.
            this.rawDumpReaders.Add("Time", new TimeConverter());
        }

        public void RegisterConverter(IRubyValueConverter converter)
        {
            if (converter is IRubyDumpConverter dumper)
                this.dumpReaders.Add(dumper.ClassName, dumper);
            if (converter is IRubyRawDumpConverter rawDumper)
                this.rawDumpReaders.Add(rawDumper.ClassName, rawDumper);
            if (converter is IRubyObjectConverter obj)
                this.objectReaders.Add(obj.ClassName, obj);
        }

        public object? Deserialize(Stream stream)
        {
            var reader = new BinaryReader(stream);

            // BinaryReader reads little-endian, so 0x0804 means the byte 0x04 followed by 0x08.
            var header = reader.ReadUInt16();
            if (header is not 0x0804)
                throw new InvalidDataException("Unexpected header.");

            return this.ReadNext(reader);
        }

        private object? ReadNext(BinaryReader reader)
        {
            // Each nested value recurses here, so deeply nested input raises
            // InsufficientExecutionStackException before the thread's stack overflows.
            RuntimeHelpers.EnsureSufficientExecutionStack();

            while (true)
            {
                var alloc = reader.ReadByte();
                switch ((char)alloc)
                {
                    case '0': return null;
                    case 'T': return true;
                    case 'F': return false;
                    case 'i': return this.ReadLong(reader);
                    case ':': return this.ReadRealSymbol(reader);
                    case ';': return this.ReadSymbolLink(reader);
                    case '@': return this.ReadObjectLink(reader);
                    case '[': return this.ReadArray(reader);
                    case '"': return this.ReadString(reader);
                    case '{': return this.ReadHash(reader);
                    case 'o': return this.ReadGenericObject(reader);
                    // 'I' is only a prefix: it sets the flag and the loop reads the real type byte
                    // that follows.
                    case 'I': 
                        this.expectInstanceVariables = true; 
                        continue;
                    case 'U': return this.ReadUserClass(reader);
                    case 'u': return this.ReadRawUserClass(reader);
                    
                    default: 
                        // Any type marker not listed, including floats, bignums and extended
                        // modules, stops deserialization here.
                        throw new InvalidOperationException();
                }
            }
        }

        private static bool ReadNextBoolean(BinaryReader reader)
        {
            var next = reader.ReadByte();
            return next switch
            {
                (byte)'F' => false,
                (byte)'T' => true,
                _ => throw new InvalidOperationException()
            };
        }

        /// <summary>
        /// The array is added to the object table before its elements so that its index precedes
        /// theirs, matching the writer's counter.
        /// </summary>
        private object ReadArray(BinaryReader reader)
        {
            var count = this.ReadCount(reader);
            if (count == 0)
            {
                this.objects.Add(this.EmptyArray);
                return this.EmptyArray;
            }
            else if (count <= 10_000)
            {
                var array = new object?[count];

                this.objects.Add(array);

                for (int i = 0; i < array.Length; i++)
                {
                    array[i] = this.ReadNext(reader);
                }

                return array;
            }
            else
            {
                // Above 10,000 elements the list grows as items actually arrive instead of
                // allocating the declared count up front.
                BigList<object?> bigList = [];
                this.objects.Add(bigList);

                for (var i = 0; i < count; i++)
                {
                    bigList.Add(this.ReadNext(reader));
                }

                return bigList;
            }
        }

        private object? ReadObjectLink(BinaryReader reader)
        {
            var number = this.ReadLong(reader);
            // Out-of-range link numbers are left to the BigList indexer.
            var obj = this.objects[number];
            if (obj == this.placeholder)
                throw new NotSupportedException("Cannot deserialize self-referencing object.");

            return obj;
        }

        private Dictionary<object, object?> ReadHash(BinaryReader reader)
        {
            var count = this.ReadCount(reader);

            var dict = new Dictionary<object, object?>();
            // Registered before the pairs are read, for the same index ordering as arrays; a
            // repeated key keeps the value read last.
            this.objects.Add(dict);

            for (int i = 0; i < count; i++)
            {
                var key = this.ReadNext(reader)!;
                var value = this.ReadNext(reader);
                dict[key] = value;
            }

            return dict;
        }

        private object ReadGenericObject(BinaryReader reader)
        {
            var name = this.ReadSymbol(reader);

            IRubyObjectConverter? converter = null;
            // Unknown class names are not an error: their variables come back as a raw dictionary.
            this.objectReaders.TryGetValue(name.ToString(), out converter);

            // The slot is taken before the variables are read so nested objects get later indexes;
            // it is replaced by the converted value or the dictionary.
            var index = this.objects.Add(this.placeholder);
            var variables = this.ReadVariables(reader);

            if (converter != null)
            {
                var value = converter.Read(variables);
                this.objects[index] = value;
                return value;
            }

            this.objects[index] = variables;

            // This class is unwrapped to its @value variable, or to an empty string when that is
            // missing or null.
            if (name == "YAML::PrivateType")
                return variables.GetValueOrDefault("@value") ?? string.Empty;
            else
                return variables;
        }

        /// <summary>
        /// Ruby's compact integer encoding: 0 is zero, 1 to 4 give a count of following
        /// little-endian bytes for positive values, 252 to 255 the same for negative values, and
        /// any other byte is the value itself offset by 5.
        /// </summary>
        private int ReadLong(BinaryReader reader)
        {
            var b0 = reader.ReadByte();
            if (b0 == 0)
            {
                return 0;
            }
            else if (b0 == 1)
            {
                return reader.ReadByte();
            }
            else if (b0 == 255)
            {
                // The byte is the low byte of the negative value, so 0x38 is -200 and 0x00 is -256.
                return reader.ReadByte() - 256;
            }
            else if (b0 == 2)
            {
                return reader.ReadUInt16();
            }
            else if (b0 == 254)
            {
                return reader.ReadUInt16() - 65536;
            }
            else if (b0 == 3)
            {
                b0 = reader.ReadByte();
                var b1 = reader.ReadByte();
                var b2 = reader.ReadByte();
                return b2 << 16 | b1 << 8 | b0;
            }
            else if (b0 == 253)
            {
                b0 = reader.ReadByte();
                var b1 = reader.ReadByte();
                var b2 = reader.ReadByte();
                var d = b2 << 16 | b1 << 8 | b0;
                return d - 16777216;
            }
            else if (b0 == 4)
            {
                return reader.ReadInt32();
            }
            else if (b0 == 252)
            {
                // A full four-byte value is already two's complement, so no adjustment is needed
                // for the negative form.
                return reader.ReadInt32();
            }
            else
            {
                // Single-byte form: 0x06 is sbyte 6 and gives 1, 0xFA is sbyte -6 and gives -1;
                // this covers 1 to 122 and -1 to -123.
                var b = (sbyte)b0;
                return b + (b > 0 ? -5 : 5);
            }
        }

        /// <summary>
        /// Used for every length and element count. Each element or byte needs at least one byte of
        /// input, so on a seekable stream a count larger than what remains cannot be valid and is
        /// refused before anything is allocated.
        /// </summary>
        private int ReadCount(BinaryReader reader)
        {
            var count = this.ReadLong(reader);
            if (count < 0)
                throw new InvalidDataException("Negative length.");

            var stream = reader.BaseStream;
            if (stream.CanSeek && count > stream.Length - stream.Position)
                throw new InvalidDataException("Length exceeds the remaining data.");

            return count;
        }

        private static byte[] ReadData(BinaryReader reader, int count)
        {
            // On seekable streams the count has already been checked against the remaining length,
            // so reading it in one call is bounded.
            if (reader.BaseStream.CanSeek)
                return reader.ReadBytes(count);

            // Without a known length the data is gathered in 4 KB chunks, so memory only grows
            // with bytes actually present; a short stream yields a shorter array rather than an
            // exception.
            using var result = new MemoryStream();
            Span<byte> chunk = stackalloc byte[4096];
            while (result.Length < count)
            {
                var read = reader.Read(chunk[..(int)Math.Min(chunk.Length, count - result.Length)]);
                if (read <= 0) break;
                result.Write(chunk[..read]);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Fills the span as far as the stream allows; if the stream ends early the rest of the
        /// span keeps its previous contents.
        /// </summary>
        private static void ReadBlock(BinaryReader reader, Span<byte> buffer)
        {
            while (!buffer.IsEmpty)
            {
                var read = reader.Read(buffer);
                if (read <= 0) break;
                buffer = buffer.Slice(read);
            }
        }

        private BigInteger ReadBignum(BinaryReader reader)
        {
            var sign = reader.ReadByte();

            switch (sign)
            {
                case (byte)'+':
                case (byte)'-':

                    // The length is counted in 16-bit words, so 3 words mean 6 bytes; checked
                    // raises OverflowException if doubling exceeds int range.
                    var len = checked(this.ReadCount(reader) * 2);
                    var data = ReadData(reader, len);
                    return new BigInteger(data);
                    
                default: throw new InvalidDataException("Expected + or - for Bignum.");
            }
        }

        private string ReadString(BinaryReader reader)
        {
            var count = this.ReadCount(reader);

            string value;
            // Short strings decode from the stack, large seekable ones from a pooled buffer that
            // may be larger than requested and so is sliced to count.
            if (count <= 16)
            {
                Span<byte> buffer = stackalloc byte[count];
                ReadBlock(reader, buffer);
                value = PrivobexLib.UTF8Encoding.GetString(buffer);
            }
            else if (!reader.BaseStream.CanSeek)
            {
                value = PrivobexLib.UTF8Encoding.GetString(ReadData(reader, count));
            }
            else
            {
                var arr = ArrayPool<byte>.Shared.Rent(count);
                var buffer = arr.AsSpan(0, count);
                ReadBlock(reader, buffer);
                value = PrivobexLib.UTF8Encoding.GetString(buffer);
                ArrayPool<byte>.Shared.Return(arr);
            }

            // Added after its bytes are read but before any instance variables, which keeps the
            // table order aligned with the writer.
            this.objects.Add(value);

            if (this.expectInstanceVariables)
            {
                this.expectInstanceVariables = false;

                // A string may carry exactly one variable: "E", whose boolean is read and ignored
                // because every string is decoded as UTF-8, or "@taguri", whose value is read and
                // discarded.
                var varCount = this.ReadLong(reader);
                if (varCount != 1)
                    throw new InvalidDataException("Expected only 1 instance variable for string.");

                var varName = this.ReadSymbol(reader);
                switch (varName)
                {
                    case "E":
                        _ = ReadNextBoolean(reader);
                        break;
                    case "@taguri":
                        this.ReadNext(reader);
                        break;
                    default: 
                        throw new InvalidDataException("Expected only \"E\" instance variable for string.");
                }
            }

            return value;
        }

        private string ReadSymbol(BinaryReader reader)
        {
            // Class and variable names must be a new symbol or a link to one; any other marker
            // byte is invalid here.
            var b1 = reader.ReadByte();
            if (b1 == (byte)':')
            {
                return this.ReadRealSymbol(reader);
            }
            else if (b1 == (byte)';')
            {
                return this.ReadSymbolLink(reader);
            }
            else
            {
                throw new InvalidDataException();
            }
        }

        private string ReadRealSymbol(BinaryReader reader)
        {
            var len = this.ReadCount(reader);
            var str = PrivobexLib.UTF8Encoding.GetString(ReadData(reader, len));
            this.symbols.Add(str);
            return str;
        }

        private string ReadSymbolLink(BinaryReader reader)
        {
            var number = this.ReadLong(reader);
            // A link past the symbols read so far throws ArgumentOutOfRangeException from the list
            // indexer.
            var symbol = this.symbols[number];
            return symbol;
        }

        private object? ReadUserClass(BinaryReader reader)
        {
            var name = this.ReadSymbol(reader);

            if (!this.dumpReaders.TryGetValue(name.ToString(), out var reader2))
                throw new InvalidOperationException();

            // The flag is captured and cleared before the nested value is read, so the 'I' applies
            // to this object and not to its payload.
            var expectInstanceVariables = this.expectInstanceVariables;
            this.expectInstanceVariables = false;
            // Mirrors the writer, which numbers a converted object before its payload.
            var index = this.objects.Add(this.placeholder);

            var value = this.ReadNext(reader);
            var variables = expectInstanceVariables 
                ? this.ReadVariables(reader) 
                : [];

            // The converter receives the nested value plus any variables and returns the managed
            // object stored in the reserved slot.
            var realValue = reader2.Load(value, variables);
            this.objects[index] = realValue;
            return realValue;
        }

        private object? ReadRawUserClass(BinaryReader reader)
        {
            var name = this.ReadSymbol(reader);

            if (!this.rawDumpReaders.TryGetValue(name.ToString(), out var reader2))
                throw new InvalidOperationException();

            var expectInstanceVariables = this.expectInstanceVariables;
            this.expectInstanceVariables = false;
            var index = this.objects.Add(this.placeholder);

            // The payload is a length-prefixed byte block handed unparsed to the converter; Time
            // arrives here with its "zone" variable.
            var len = this.ReadCount(reader);
            var data = ReadData(reader, len);

            var variables = expectInstanceVariables
                ? this.ReadVariables(reader)
                : [];

            var realValue = reader2.LoadRaw(data, variables);
            this.objects[index] = realValue;
            return realValue;
        }

        /// <summary>
        /// Variable names are symbols; a repeated name keeps the value read last.
        /// </summary>
        private Dictionary<string, object?> ReadVariables(BinaryReader reader)
        {
            var count = this.ReadCount(reader);

            var variables = new Dictionary<string, object?>();

            for (int i = 0; i < count; i++)
            {
                var key = ReadSymbol(reader);
                object? value = ReadNext(reader);
                variables[key] = value;
            }

            return variables;
        }
    }

    private sealed class RubyMarshalWriter : IDisposable
    {
        /// <summary>
        /// Largest value that fits the three-byte positive integer form.
        /// </summary>
        private const int Int24MaxValue = 16_777_215;

        private readonly BinaryWriter writer;

        /// <summary>
        /// Next object-table index; it must advance exactly where the reader appends to its table,
        /// otherwise '@' links point at the wrong object.
        /// </summary>
        private int objectIndex;
        private readonly Dictionary<string, int> symbols = [];
        /// <summary>
        /// Reference identity, so only the same instance is written as a link; two equal but
        /// distinct strings are both written in full.
        /// </summary>
        private readonly Dictionary<object, int> objects = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Keyed by managed type; GetConverter also stores base-class hits here under the derived
        /// type.
        /// </summary>
        private readonly Dictionary<Type, IRubyValueConverter> converters = [];

        public RubyMarshalWriter(Stream stream, bool leaveOpen)
        {
            this.converters.Add(typeof(DateTimeOffset), new TimeConverter());

            this.writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen);
            this.writer.Write((ushort)0x0804);
        }

        public void RegisterConverter(IRubyValueConverter converter)
        {
            this.converters.Add(converter.ManagedType, converter);
        }

        /// <summary>
        /// Order matters: immediates first, since they take no table index, then the link check so
        /// a repeated instance becomes '@', then strings, converters, hashes and collections. Types
        /// matching none, such as long or double, throw ArgumentException.
        /// </summary>
        public void WriteValue(object? value)
        {
            if (value == null)
            {
                this.WriteByte('0');
            }
            else if (value is bool boolVal)
            {
                this.WriteByte(boolVal ? 'T' : 'F');
            }
            else if (value is int intVal)
            {
                this.WriteByte('i');
                this.WriteLong(intVal);
            }
            else if (this.objects.TryGetValue(value, out int objectIndex))
            {
                this.WriteByte('@');
                this.WriteLong(objectIndex);
            }
            else if (value is string str)
            {
                this.WriteString(str);
            }
            else if (this.GetConverter(value.GetType()) is { } converter)
            {
                this.WriteConverter(value, converter);
            }
            else if (value is IReadOnlyDictionary<object, object?> objDictVal)
            {
                this.WriteHash(objDictVal);
            }
            else if (value is System.Collections.ICollection collVal)
            {
                this.WriteCollection(collVal);
            }
            else
            {
                throw new ArgumentException();
            }
        }

        private void WriteConverter(object value, IRubyValueConverter converter)
        {
            var variables = new Dictionary<string, object?>();

            char format;
            object? rawData = null;

            // The value takes its index before any nested content is written, matching the
            // reader's placeholder slot.
            this.objects.Add(value, this.objectIndex++);

            if (converter is IRubyDumpConverter dumper)
            {
                format = 'U';
                rawData = dumper.Dump(value, variables);
            }
            else if (converter is IRubyRawDumpConverter rawDumper)
            {
                format = 'u';
                rawData = rawDumper.DumpRaw(value, variables);
            }
            else if (converter is IRubyObjectConverter obj)
            {
                format = 'o';
                obj.Write(value, variables);
            }
            else
                throw new ArgumentException();

            // 'I' is needed only for 'U' and 'u' with variables; object format always carries a
            // variable list, even an empty one.
            if (variables.Count > 0 && format != 'o')
            {
                this.WriteByte('I');
            }

            this.WriteByte(format);
            this.WriteSymbol(converter.ClassName);

            if (format == 'U')
            {
                // A 'U' payload is an ordinary marshal value and may itself use links or
                // converters.
                this.WriteValue(rawData);
            }
            else if (format == 'u')
            {
                var data = (byte[])rawData!;
                this.WriteLong(data.Length);
                this.writer.Write(data);
            }

            // Example: Time is written as I, u, :Time, length 8, the eight bytes, count 1, :zone
            // and the string "UTC".
            if (variables.Count > 0 || format == 'o')
            {
                this.WriteLong(variables.Count);

                foreach (var variable in variables)
                {
                    this.WriteSymbol(variable.Key);
                    this.WriteValue(variable.Value);
                }
            }
        }

        private void WriteString(string value)
        {
            // Every string gets an index, so writing the same instance again produces an '@' link.
            this.objects.Add(value, this.objectIndex++);

            this.WriteByte('I');
            this.WriteByte('"');
            
            // GetMaxByteCount bounds the encoded size, so the rented buffer is always large
            // enough; the written length is the actual byte count, e.g. "é" is one char but two
            // bytes.
            var arr = ArrayPool<byte>.Shared.Rent(PrivobexLib.UTF8Encoding.GetMaxByteCount(value.Length));
            var len = PrivobexLib.UTF8Encoding.GetBytes(value.AsSpan(), arr);
            this.WriteLong(len);
            this.writer.Write(arr.AsSpan(0, len));
            ArrayPool<byte>.Shared.Return(arr);

            // One variable, E = true, marks the string as UTF-8 for Ruby; the reader accepts this
            // form.
            this.WriteLong(1);
            this.WriteSymbol("E");
            this.WriteValue(true);
        }

        public void Dispose()
        {
            this.writer.Dispose();
        }

        private void WriteCollection(System.Collections.ICollection value)
        {
            this.WriteByte('[');
            this.WriteLong(value.Count);

            // Arrays consume an index, as on the reader side, but are not recorded in the objects
            // dictionary, so a repeated collection is written again in full.
            this.objectIndex++;

            foreach (var v in value)
            {
                this.WriteValue(v);
            }
        }

        private void WriteHash(IReadOnlyDictionary<object, object?> value)
        {
            this.WriteByte('{');
            this.WriteLong(value.Count);

            this.objectIndex++;

            foreach (var pair in value)
            {
                // String keys become symbols, which the reader returns as plain strings; other
                // keys are written as ordinary values.
                if(pair.Key is string str)
                    this.WriteSymbol(str);
                else
                    this.WriteValue(pair.Key);

                this.WriteValue(pair.Value);
            }
        }

        private void WriteSymbol(string symbol)
        {
            if (symbol == null)
                throw new ArgumentNullException(nameof(symbol));

            if (this.symbols.TryGetValue(symbol, out int index))
            {
                this.WriteByte(';');
                this.WriteLong(index);
            }
            else
            {
                // Symbol indexes follow first use, matching the order in which the reader's symbol
                // list grows.
                this.symbols.Add(symbol, this.symbols.Count);
                this.WriteByte(':');
                // The length is the UTF-8 byte count.
                var bytes = PrivobexLib.UTF8Encoding.GetBytes(symbol);
                this.WriteLong(bytes.Length);
                this.writer.Write(bytes);
            }
        }

        /// <summary>
        /// Inverse of ReadLong. Examples: 1 is 0x06, -1 is 0xFA, 200 is 01 C8, -200 is FF 38, and
        /// 300 is 02 2C 01 because BinaryWriter writes little-endian.
        /// </summary>
        private void WriteLong(int value)
        {
            if (value == 0)
            {
                // special case for zero
                this.WriteByte(0);
            }
            else if ((value > 0) && (value <= 122))
            {
                this.WriteByte(value + 5);
            }
            else if ((value < 0) && (value >= -123))
            {
                // value - 5 is negative; WriteByte keeps the low byte, so -1 becomes -6, i.e.
                // 0xFA.
                this.WriteByte(value - 5);
            }
            else if ((value > 0) && (value <= 0xFF))
            {
                this.WriteByte(1);
                this.WriteByte(value);
            }
            else if ((value < 0) && (value >= -256))
            {
                this.WriteByte(-1);
                this.WriteByte(value);
            }
            else if ((value > 0) && (value <= 0xFFFF))
            {
                this.WriteByte(2);
                this.writer.Write((short)value);
            }
            else if ((value < 0) && (value >= -65536))
            {
                this.WriteByte(-2);
                // The cast keeps the low 16 bits: -300 is written as D4 FE, which the reader
                // decodes as 65236 - 65536.
                this.writer.Write((short)value);
            }
            else if ((value > 0) && (value <= Int24MaxValue))
            {
                this.WriteByte(3);
                this.WriteByte(value & 0xFF);
                this.WriteByte((value >> 8) & 0xFF);
                this.WriteByte((value >> 16) & 0xFF);
            }
            else if ((value < 0) && (value >= -16777216))
            {
                this.WriteByte(-3);
                this.WriteByte(value & 0xFF);
                this.WriteByte((value >> 8) & 0xFF);
                this.WriteByte((value >> 16) & 0xFF);
            }
            else if (value > 0)
            {
                this.WriteByte(4);
                this.writer.Write(value);
            }
            else
            {
                this.WriteByte(-4);
                this.writer.Write(value);
            }
        }

        /// <summary>
        /// Only the low eight bits are kept, which is what lets the negative markers -1 to -4 come
        /// out as 255 to 252.
        /// </summary>
        private void WriteByte(int n)
        {
            this.writer.Write((byte)n);
        }

        private void WriteByte(char c)
        {
            this.writer.Write((byte)c);
        }

        private IRubyValueConverter? GetConverter(Type type)
        {
            // Walks base classes up to, but not including, System.Object; interfaces are not
            // searched.
            for (var t = type; t is not null and not { FullName: "System.Object" }; t = t.BaseType)
            {
                if (this.converters.GetValueOrDefault(t) is { } converter)
                {
                    // A hit found through a base class is cached under the derived type so the
                    // next lookup is a single dictionary hit.
                    if (t != type)
                        this.converters[type] = converter;

                    return converter;
                }
            }

            return null;
        }
    }

    private sealed class TimeConverter : IRubyRawDumpConverter
    {
        public string ClassName => "Time";

        public Type ManagedType => typeof(DateTimeOffset);

        /// <summary>
        /// Packs the UTC time into two little-endian 32-bit words, high first. In the high word,
        /// bit 31 marks the packed form and bit 30 marks UTC; the year minus 1900 starts at bit 14,
        /// month minus 1 at bit 10, day at bit 5 and hour in the low 5 bits. In the low word the
        /// minute starts at bit 26, the second at bit 20 and microseconds fill the low 20 bits
        /// (999,999 fits below 2^20).
        /// </summary>
        public byte[] DumpRaw(object value, IDictionary<string, object?> variables)
        {
            var time = ((DateTimeOffset)value).UtcDateTime;

            uint high = 0xC0000000;
            high |= (uint)((time.Year - 1900) << 14);
            high |= (uint)(time.Month - 1) << 10;
            // For 13:45:30 the hour field holds 13, while 45 and 30 go into the low word's minute
            // and second fields.
            high |= (uint)time.Day << 5;
            high |= (uint)time.Hour;

            uint low = (uint)time.Minute << 26;
            low |= (uint)time.Second << 20;
            low |= GetMicroseconds(time);

            var buffer = new byte[8];
            for (var i = 0; i < 4; i++)
            {
                buffer[i] = (byte)high;
                high >>= 8;
            }
            for (var i = 4; i < 8; i++)
            {
                buffer[i] = (byte)low;
                low >>= 8;
            }

            variables["zone"] = "UTC";

            return buffer;
        }

        /// <summary>
        /// Requires at least eight bytes. Only the packed form with the top bit set is decoded; the
        /// UTC flag and microseconds are not applied, so the result always has zero offset and zero
        /// milliseconds.
        /// </summary>
        public object LoadRaw(byte[] data, IReadOnlyDictionary<string, object?> variables)
        {
            uint high = 0;
            uint low = 0;
            var utc = 0;

            for (var i = 0; i < 4; i++)
            {
                high |= (uint)data[i] << (8 * i);
            }
            for (var i = 4; i < 8; i++)
            {
                low |= (uint)data[i] << (8 * (i - 4));
            }

            uint f, s;

            if ((high & 0x80000000) == 0)
            {
                utc = 0;
                f = low;
                s = 0;
            }
            else
            {
                // Clearing bit 31 leaves bit 30 as the UTC flag; after the shift by 14 that flag
                // sits at bit 16, outside the 0xFFFF year mask.
                high &= 0x7FFFFFFF;
                utc = (int)(high >> 30) & 0x1;
                var year = (int)((high >> 14) & 0xFFFF) + 1900;
                var month = (int)((high >> 10) & 0xF) + 1;
                var day = (int)((high >> 5) & 0x1F);
                var hour = (int)(high & 0x1F);

                var min = (int)((low >> 26) & 0x3F);
                var sec = (int)((low >> 20) & 0x3F);

                return new DateTimeOffset(year, month, day, hour, min, sec, 0, TimeSpan.Zero);
            }

            return DateTimeOffset.Now;
        }
    }

    /// <summary>
    /// Gives the fraction of the current second in microseconds: 0.25 s is 2,500,000 ticks, which
    /// yields 250,000.
    /// </summary>
    private static uint GetMicroseconds(DateTime d)
    {
        var ticksInSecond = d.Ticks % TimeSpan.TicksPerSecond;
        const int ticksInMicrosecond = 10; // 10 ticks in a microsecond
        return (uint)(ticksInSecond / ticksInMicrosecond);
    }
}
