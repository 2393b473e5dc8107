// Stand-in for fo-dicom (the package is not served here): a small reader of DICOM Part 10 files whose
// data set is uncompressed little-endian, Implicit VR (1.2.840.10008.1.2) or Explicit VR
// (1.2.840.10008.1.2.1). It keeps the top-level elements as raw bytes and skips sequences; only the
// members the program calls exist. Any other file makes DicomFile.Open throw.
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace FellowOakDicom
{
    /// <summary>A data element tag; the VR kept with it is the one used in Implicit VR files.</summary>
    public sealed class DicomTag
    {
        private static readonly Dictionary<uint, string> ImplicitVRs = new();

        public static readonly DicomTag SOPClassUID = new(0x0008, 0x0016, "UI");
        public static readonly DicomTag Modality = new(0x0008, 0x0060, "CS");
        public static readonly DicomTag Manufacturer = new(0x0008, 0x0070, "LO");
        public static readonly DicomTag InstitutionName = new(0x0008, 0x0080, "LO");
        public static readonly DicomTag StudyDescription = new(0x0008, 0x1030, "LO");
        public static readonly DicomTag PatientID = new(0x0010, 0x0020, "LO");
        public static readonly DicomTag SamplesPerPixel = new(0x0028, 0x0002, "US");
        public static readonly DicomTag PhotometricInterpretation = new(0x0028, 0x0004, "CS");
        public static readonly DicomTag Rows = new(0x0028, 0x0010, "US");
        public static readonly DicomTag Columns = new(0x0028, 0x0011, "US");
        public static readonly DicomTag BitsAllocated = new(0x0028, 0x0100, "US");
        public static readonly DicomTag BitsStored = new(0x0028, 0x0101, "US");
        public static readonly DicomTag PixelData = new(0x7FE0, 0x0010, "OW");
        internal static readonly DicomTag TransferSyntaxUID = new(0x0002, 0x0010, "UI");

        private DicomTag(ushort group, ushort element, string vr)
        {
            Key = ((uint)group << 16) | element;
            ImplicitVRs[Key] = vr;
        }

        internal uint Key { get; }

        /// <summary>Unknown tags read from an Implicit VR file are kept as UN (bytes only).</summary>
        internal static string ImplicitVR(uint key) => ImplicitVRs.TryGetValue(key, out var vr) ? vr : "UN";
    }

    /// <summary>The top-level elements of a file: tag to VR and raw little-endian value.</summary>
    public sealed class DicomDataset
    {
        private static readonly HashSet<string> TextVRs = new()
        {
            "AE", "AS", "CS", "DA", "DS", "DT", "IS", "LO", "LT", "PN", "SH", "ST", "TM", "UC", "UI", "UR", "UT"
        };

        private readonly Dictionary<uint, (string VR, byte[] Value)> _elements = new();

        internal void Add(uint key, string vr, byte[] value) => _elements[key] = (vr, value);

        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue) =>
            TryGetSingleValue<T>(tag, out var value) ? value : defaultValue;

        /// <summary>
        /// string: the first value of a text element, padding trimmed (read as UTF-8, of which the default
        /// ASCII repertoire is a subset); ushort: a US element; byte[]: the raw value of any element.
        /// False when the element is missing, empty or not of the asked kind.
        /// </summary>
        public bool TryGetSingleValue<T>(DicomTag tag, [MaybeNullWhen(false)] out T value)
        {
            value = default;
            if (!_elements.TryGetValue(tag.Key, out var e) || e.Value.Length == 0)
                return false;

            object? result = null;
            if (typeof(T) == typeof(byte[]))
                result = e.Value;
            else if (typeof(T) == typeof(string) && TextVRs.Contains(e.VR))
                result = Encoding.UTF8.GetString(e.Value).Split('\\')[0].Trim(' ', '\0');
            else if (typeof(T) == typeof(ushort) && e.VR == "US" && e.Value.Length >= 2)
                result = BinaryPrimitives.ReadUInt16LittleEndian(e.Value);

            if (result == null)
                return false;
            value = (T)result;
            return true;
        }
    }

    /// <summary>A DICOM Part 10 file.</summary>
    public sealed class DicomFile
    {
        private DicomFile(DicomDataset dataset) => Dataset = dataset;

        public DicomDataset Dataset { get; }

        /// <summary>
        /// Reads the whole file. Throws InvalidDataException for a file without the DICM prefix or one that
        /// is truncated or malformed, NotSupportedException for any other transfer syntax.
        /// </summary>
        public static DicomFile Open(string fileName) => new(new DicomReader(File.ReadAllBytes(fileName)).Read());
    }

    internal sealed class DicomReader
    {
        private const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";
        private const string ExplicitVRLittleEndian = "1.2.840.10008.1.2.1";
        private const uint UndefinedLength = 0xFFFFFFFF;
        private const uint Item = 0xFFFEE000, ItemDelimitation = 0xFFFEE00D, SequenceDelimitation = 0xFFFEE0DD;

        // Explicit VRs whose length is 4 bytes, after 2 reserved bytes.
        private static readonly HashSet<string> LongVRs = new()
        {
            "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV"
        };

        private readonly byte[] _data;
        private int _pos;

        public DicomReader(byte[] data) => _data = data;

        public DicomDataset Read()
        {
            if (_data.Length < 132 || Encoding.ASCII.GetString(_data, 128, 4) != "DICM")
                throw new InvalidDataException("Not a DICOM Part 10 file: the DICM prefix is missing.");
            _pos = 132;

            // The group 0002 meta information is always Explicit VR Little Endian.
            var meta = new DicomDataset();
            while (_pos + 2 <= _data.Length && BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_pos)) == 0x0002)
                ReadElement(meta, explicitVr: true);

            meta.TryGetSingleValue(DicomTag.TransferSyntaxUID, out string? syntax);
            bool explicitVr = syntax switch
            {
                ExplicitVRLittleEndian => true,
                ImplicitVRLittleEndian => false,
                _ => throw new NotSupportedException($"Transfer syntax '{syntax}' is not supported.")
            };

            var dataset = new DicomDataset();
            while (_pos < _data.Length)
                ReadElement(dataset, explicitVr);
            return dataset;
        }

        /// <summary>Reads one element into target (null: skip it). Sequences are skipped.</summary>
        private void ReadElement(DicomDataset? target, bool explicitVr)
        {
            uint tag = ReadTag();
            string vr;
            uint length;
            if (explicitVr)
            {
                vr = Encoding.ASCII.GetString(Take(2));
                if (LongVRs.Contains(vr))
                {
                    Skip(2);
                    length = ReadUInt32();
                }
                else
                    length = BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
            }
            else
            {
                vr = DicomTag.ImplicitVR(tag);
                length = ReadUInt32();
            }

            if (length == UndefinedLength)
            {
                // A sequence or encapsulated data; the items of a UN one are Implicit VR.
                SkipItems(explicitVr && vr != "UN");
                return;
            }
            var value = Take(length);
            if (vr != "SQ")
                target?.Add(tag, vr, value);
        }

        /// <summary>Skips the items of an undefined-length element up to its Sequence Delimitation.</summary>
        private void SkipItems(bool explicitVr)
        {
            while (true)
            {
                uint tag = ReadTag();
                uint length = ReadUInt32();
                if (tag == SequenceDelimitation)
                    return;
                if (tag != Item)
                    throw new InvalidDataException($"Item expected at offset {_pos - 8}.");
                if (length != UndefinedLength)
                {
                    Skip(length);
                    continue;
                }
                while (PeekTag() != ItemDelimitation)
                    ReadElement(null, explicitVr);
                Skip(8);
            }
        }

        private uint PeekTag()
        {
            Need(4);
            return ((uint)BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_pos)) << 16)
                | BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_pos + 2));
        }

        private uint ReadTag()
        {
            uint tag = PeekTag();
            _pos += 4;
            return tag;
        }

        private uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

        private byte[] Take(uint length)
        {
            Need(length);
            var bytes = _data.AsSpan(_pos, (int)length).ToArray();
            _pos += (int)length;
            return bytes;
        }

        private void Skip(uint length)
        {
            Need(length);
            _pos += (int)length;
        }

        private void Need(uint length)
        {
            if (_pos + (long)length > _data.Length)
                throw new InvalidDataException($"The file is truncated at offset {_pos}.");
        }
    }
}

namespace FellowOakDicom.Imaging
{
    // The program imports this namespace and uses nothing from it; the namespace only has to exist.
    internal static class NamespaceMarker { }
}
