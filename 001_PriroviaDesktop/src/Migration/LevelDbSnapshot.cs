/*
 * Reads a LevelDB directory without changing it and builds an in-memory map of its current keys
 * and values. Open follows CURRENT to the manifest, whose records give the live table numbers and
 * the log numbers. Every entry from those tables and logs passes through one merge callback that
 * keeps the highest sequence number per key. Tables go through block reading, checksum checks,
 * optional Snappy decompression and prefix-compressed entry decoding, while logs go through block
 * framing into write batches. Deletions survive the merge as null values and are dropped only at
 * the end, and malformed structure raises MigrationDataException with a short code.
 */
namespace Prirovia.Desktop.Migration;

public sealed class LevelDbSnapshot
{
    /// <summary>
    /// Upper bound for any single file read and for the decompressed size of one Snappy block.
    /// </summary>
    private const int MaxFileBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Keys are stored as Latin-1 strings so each byte maps to exactly one char and back; ordinal
    /// string order then equals bytewise key order.
    /// </summary>
    private readonly Dictionary<string, byte[]> values;
    private LevelDbSnapshot(Dictionary<string, byte[]> values,
        int liveTables, int liveLogs, int ignoredTailBytes)
    {
        this.values = values;
        LiveTableCount = liveTables;
        LiveLogCount = liveLogs;
        IgnoredLogTailBytes = ignoredTailBytes;
    }

    /// <summary>
    /// Counts only keys that still have a value, because deleted keys are removed at the end of
    /// Open.
    /// </summary>
    public int Count => values.Count;
    public int LiveTableCount { get; }
    public int LiveLogCount { get; }
    /// <summary>
    /// Bytes at the end of live logs that formed an incomplete record and were not applied, summed
    /// over all logs.
    /// </summary>
    public int IgnoredLogTailBytes { get; }

    /// <summary>
    /// Converts the key with the same Latin-1 mapping Open uses, so the lookup matches byte for
    /// byte.
    /// </summary>
    public bool TryGet(ReadOnlySpan<byte> key, out byte[] value) => values.TryGetValue(Latin1(key), out value!);

    /// <summary>
    /// Scans every key on each call and sorts the matches ordinally, which gives bytewise ascending
    /// order; keys are turned back into bytes through Latin-1, so they equal the stored bytes.
    /// </summary>
    public IEnumerable<(byte[] Key, byte[] Value)> WithPrefix(ReadOnlyMemory<byte> prefix)
    {
        string converted = Latin1(prefix.Span);
        foreach (var pair in values.Where(pair => pair.Key.StartsWith(converted, StringComparison.Ordinal)).OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            yield return (System.Text.Encoding.Latin1.GetBytes(pair.Key), pair.Value);
        }
    }

    /// <summary>
    /// Throws MigrationDataException for a missing or reparse-point directory, an invalid CURRENT
    /// file, a missing manifest, table or log, or any format violation in what is read.
    /// </summary>
    public static LevelDbSnapshot Open(string directory)
    {
        if (!ReadOnlyFile.IsPlainDirectory(directory)) throw new MigrationDataException("leveldb-directory-missing");
        // CURRENT must hold the manifest file name followed by a newline, for example
        // "MANIFEST-000005\n".
        string currentText = System.Text.Encoding.ASCII.GetString(ReadOnlyFile.Require(Path.Combine(directory, "CURRENT"), 4096, "leveldb-current-missing"));
        // The length must reach 11 so that at least one digit follows the prefix; for
        // "MANIFEST-\n" the digit slice is empty and All alone would pass.
        if (!currentText.EndsWith('\n') || !currentText.StartsWith("MANIFEST-", StringComparison.Ordinal)
            || !currentText[9..^1].All(char.IsAsciiDigit) || currentText.Length < 11)
            throw new MigrationDataException("leveldb-current-invalid");
        // The trailing newline is cut off to form the manifest file name.
        Manifest manifest = Manifest.Read(ReadOnlyFile.Require(Path.Combine(directory, currentText[..^1]), MaxFileBytes, "leveldb-manifest-missing"));
        // A null value marks a deletion; these tombstones stay in the map until the end so that an
        // older put from another file with a lower sequence cannot win.
        var merged = new Dictionary<string, (ulong Sequence, byte[]? Value)>(StringComparer.Ordinal);
        // Shared by tables and logs: a higher sequence replaces the stored entry, a lower one is
        // ignored, and an equal one for the same key is rejected. A key put at 7 in a table and
        // deleted at 9 in a log ends as a tombstone, whichever file is read first.
        void KeepLatest(ReadOnlySpan<byte> key, ulong sequence, byte[]? value)
        {
            string converted = Latin1(key);
            if (!merged.TryGetValue(converted, out var existing) || existing.Sequence < sequence)
            {
                merged[converted] = (sequence, value);
            }
            else if (existing.Sequence == sequence)
            {
                throw new MigrationDataException("leveldb-duplicate-sequence");
            }
        }
        foreach (ulong number in manifest.LiveFiles)
        {
            // Live tables are named by their six-digit zero-padded number, so 12 gives 000012.ldb,
            // and .sst is tried when .ldb is absent.
            byte[]? tableFile = ReadOnlyFile.ReadIfExists(Path.Combine(directory, $"{number:D6}.ldb"), MaxFileBytes)
                ?? ReadOnlyFile.ReadIfExists(Path.Combine(directory, $"{number:D6}.sst"), MaxFileBytes)
                ?? throw new MigrationDataException("leveldb-table-missing");
            Table.Read(tableFile, KeepLatest);
        }

        // Logs numbered at or above the manifest's log number are live, plus the previous log when
        // that number is nonzero; every other log is skipped.
        bool IsLiveLog((string Path, ulong Number) file) => file.Number >= manifest.LogNumber
            || (manifest.PrevLogNumber != 0 && file.Number == manifest.PrevLogNumber);
        // Only files whose name before .log is all ASCII digits are considered, and they are
        // applied in ascending number order.
        var logs = Directory.EnumerateFiles(directory, "*.log")
            .Select(path => (Path: path, Name: Path.GetFileNameWithoutExtension(path)))
            .Where(file => file.Name.Length > 0 && file.Name.All(char.IsAsciiDigit))
            .Select(file => (file.Path, Number: ulong.Parse(file.Name, System.Globalization.CultureInfo.InvariantCulture)))
            .Where(IsLiveLog)
            .OrderBy(file => file.Number).ToArray();
        int ignoredLogTailBytes = 0;
        foreach (var log in logs)
        {
            int ignored;
            // Records returns only complete records; a truncated final record is reported through
            // ignored rather than thrown.
            foreach (byte[] batch in LogReader.Records(ReadOnlyFile.Require(log.Path, MaxFileBytes, "leveldb-log-missing"), out ignored))
            {
                WriteBatch.Apply(batch, KeepLatest);
            }
            ignoredLogTailBytes += ignored;
        }
        // Tombstones are dropped here, so deleted keys are absent from the snapshot.
        var active = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var pair in merged)
        {
            if (pair.Value.Value is not null) active[pair.Key] = pair.Value.Value;
        }
        // LiveTableCount counts the distinct file numbers from the manifest, and LiveLogCount
        // counts the logs actually read.
        return new LevelDbSnapshot(active, manifest.LiveFiles.Count, logs.Length, ignoredLogTailBytes);
    }
    private static string Latin1(ReadOnlySpan<byte> bytes) => System.Text.Encoding.Latin1.GetString(bytes);

    /// <summary>
    /// Callback that receives a user key, its sequence number, and its value, or null for a
    /// deletion.
    /// </summary>
    internal delegate void MergeEntry(ReadOnlySpan<byte> key, ulong sequence, byte[]? value);

    /// <summary>
    /// CRC-32C as used by LevelDB, with stored checksums kept in masked form.
    /// </summary>
    internal static class Crc32C
    {
        private const uint MaskDelta = 0xa282ead8;
        /// <summary>
        /// Starts from all ones and inverts at the end, treating first and second as one
        /// concatenated input so callers can add a type or compression byte without copying.
        /// </summary>
        public static uint Compute(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second = default)
        {
            uint crc = 0xffff_ffff;
            foreach (byte b in first) crc = System.Numerics.BitOperations.Crc32C(crc, b);
            foreach (byte b in second) crc = System.Numerics.BitOperations.Crc32C(crc, b);
            return ~crc;
        }
        /// <summary>
        /// Reverses Mask by subtracting the delta with wraparound and then rotating left by 15
        /// bits.
        /// </summary>
        public static uint Unmask(uint masked)
        {
            uint rotated = unchecked(masked - MaskDelta);
            return (rotated >> 17) | (rotated << 15);
        }
        /// <summary>
        /// Rotates right by 15 bits and then adds the delta with wraparound.
        /// </summary>
        public static uint Mask(uint crc) => unchecked(((crc >> 15) | (crc << 17)) + MaskDelta);
    }

    internal static class Varint
    {
        /// <summary>
        /// Little-endian base-128: each byte adds its low seven bits at the next shift, and a clear
        /// high bit ends the number, so bytes 0xAC 0x02 give 0x2C + (2 &lt;&lt; 7) = 300. With
        /// maxBits 32 at most five bytes are read and results above uint.MaxValue are rejected;
        /// with 64, ten bytes.
        /// </summary>
        public static ulong Read(ReadOnlySpan<byte> data, ref int position, int maxBits = 64)
        {
            ulong result = 0;
            for (int shift = 0; shift < maxBits; shift += 7)
            {
                if (position >= data.Length) throw new MigrationDataException("leveldb-varint-truncated");
                byte value = data[position++];
                result |= (ulong)(value & 0x7f) << shift;
                if ((value & 0x80) == 0)
                {
                    if (maxBits == 32 && result > uint.MaxValue) break;
                    return result;
                }
            }
            throw new MigrationDataException("leveldb-varint-invalid");
        }
        /// <summary>
        /// Reads a 32-bit varint and rejects values above int.MaxValue so the result can index
        /// spans.
        /// </summary>
        public static int ReadLength(ReadOnlySpan<byte> data, ref int position)
        {
            ulong value = Read(data, ref position, 32);
            if (value > int.MaxValue) throw new MigrationDataException("leveldb-length-invalid");
            return checked((int)value);
        }
        /// <summary>
        /// Reads a length-prefixed byte run and returns a view into data, advancing position past
        /// it.
        /// </summary>
        public static ReadOnlySpan<byte> ReadSlice(ReadOnlySpan<byte> data, ref int position)
        {
            int length = ReadLength(data, ref position);
            if (length > data.Length - position) throw new MigrationDataException("leveldb-slice-truncated");
            ReadOnlySpan<byte> value = data.Slice(position, length);
            position += length;
            return value;
        }
    }

    /// <summary>
    /// Splits a log file into records; the file is laid out in 32 KiB blocks, and each fragment has
    /// a 7-byte header of masked checksum, 16-bit length and type.
    /// </summary>
    internal static class LogReader
    {
        public const int BlockSize = 32768;
        private const int HeaderSize = 7;
        /// <summary>
        /// Returns complete records in file order. A torn end, either a short header or a payload
        /// running past the file end, stops reading and reports the remaining bytes, counted from
        /// the start of an unfinished fragmented record if one is open.
        /// </summary>
        public static List<byte[]> Records(byte[] file, out int ignoredTailBytes)
        {
            var records = new List<byte[]>();
            List<byte>? pending = null;
            int position = 0;
            int pendingStart = 0;
            ignoredTailBytes = 0;
            while (position < file.Length)
            {
                // Bytes left in the current block; at position 32765 this is 3.
                int blockRemainder = BlockSize - position % BlockSize;
                // Fewer than seven bytes cannot hold a header, so the rest of the block is padding
                // and is skipped.
                if (blockRemainder < HeaderSize)
                {
                    position += blockRemainder;
                    continue;
                }
                if (file.Length - position < HeaderSize)
                {
                    ignoredTailBytes = file.Length - (pending is null ? position : pendingStart);
                    return records;
                }
                ushort length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(position + 4));
                byte type = file[position + 6];
                // An all-zero header marks the rest of the block as unused, so reading resumes at
                // the next block.
                if (type == 0 && length == 0)
                {
                    position += blockRemainder; continue;
                }
                // A fragment must fit inside its block; a record longer than one block arrives as
                // first, middle and last pieces.
                if (HeaderSize + length > blockRemainder) throw new MigrationDataException("leveldb-log-record-crosses-block");
                if (file.Length - position - HeaderSize < length)
                {
                    ignoredTailBytes = file.Length - (pending is null ? position : pendingStart);
                    return records;
                }
                var payload = file.AsSpan(position + HeaderSize, length);
                uint expected = Crc32C.Unmask(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(position)));
                // The checksum covers the type byte followed by the payload.
                if (Crc32C.Compute([type], payload) != expected) throw new MigrationDataException("leveldb-log-checksum");
                // Kept so a first fragment can record where an incomplete record began.
                int recordStart = position;
                position += HeaderSize + length;
                switch (type)
                {
                    // Type 1 is a whole record, 2 begins a fragmented one, 3 continues it and 4
                    // ends it; any other order or type throws.
                    case 1:
                        if (pending is not null) throw new MigrationDataException("leveldb-log-fragment-order");
                        records.Add(payload.ToArray()); break;
                    case 2:
                        if (pending is not null) throw new MigrationDataException("leveldb-log-fragment-order");
                        pending = [.. payload];
                        pendingStart = recordStart; break;
                    case 3:
                        if (pending is null) throw new MigrationDataException("leveldb-log-fragment-order");
                        pending.AddRange(payload); break;
                    case 4:
                        if (pending is null) throw new MigrationDataException("leveldb-log-fragment-order");
                        pending.AddRange(payload); records.Add(pending.ToArray()); pending = null; break;
                    default: throw new MigrationDataException("leveldb-log-record-type");
                }
            }
            // A file that ends after a first or middle fragment leaves that record unapplied and
            // counts it as ignored tail.
            if (pending is not null) ignoredTailBytes = file.Length - pendingStart;
            return records;
        }
    }

    /// <summary>
    /// Decodes a write batch: an 8-byte little-endian starting sequence, a 4-byte count, and then
    /// that many tagged puts and deletions.
    /// </summary>
    internal static class WriteBatch
    {
        /// <summary>
        /// Entry i gets sequence plus i, so a batch starting at 100 with three entries assigns 100,
        /// 101 and 102. The count must match the content exactly: running out of bytes or leaving
        /// bytes over both throw.
        /// </summary>
        public static void Apply(ReadOnlySpan<byte> batch, MergeEntry merge)
        {
            if (batch.Length < 12) throw new MigrationDataException("leveldb-batch-short");
            ulong sequence = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(batch);
            uint count = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(batch[8..]);
            int position = 12;
            for (uint index = 0; index < count; index++)
            {
                if (position >= batch.Length) throw new MigrationDataException("leveldb-batch-truncated");
                byte kind = batch[position++];
                var key = Varint.ReadSlice(batch, ref position);
                // Tag 1 is a put followed by a value slice; tag 0 is a deletion that carries only
                // a key.
                if (kind == 1)
                {
                    var value = Varint.ReadSlice(batch, ref position);
                    // The value is copied because the slice points into the batch buffer.
                    merge(key, sequence + index, value.ToArray());
                }
                else if (kind == 0)
                {
                    merge(key, sequence + index, null);
                }
                else throw new MigrationDataException("leveldb-batch-tag");
            }
            if (position != batch.Length) throw new MigrationDataException("leveldb-batch-trailing-bytes");
        }
    }

    /// <summary>
    /// Replays the manifest's edit records to find the live table files and the current and
    /// previous log numbers.
    /// </summary>
    internal sealed class Manifest
    {
        /// <summary>
        /// Holds file numbers only; levels are dropped after replay.
        /// </summary>
        public SortedSet<ulong> LiveFiles { get; } = [];
        public ulong LogNumber { get; private set; }
        public ulong PrevLogNumber { get; private set; }
        /// <summary>
        /// Manifest records use the log framing, and each record is a run of tag-prefixed fields
        /// applied in order. A comparator field naming the bytewise comparator must appear, and
        /// unknown tags throw because their field length cannot be known.
        /// </summary>
        public static Manifest Read(byte[] file)
        {
            var manifest = new Manifest();
            // Keyed by level and number so that a deletion removes the file only at the level it
            // names.
            var live = new HashSet<(int Level, ulong Number)>();
            bool comparator = false;
            foreach (byte[] record in LogReader.Records(file, out _))
            {
                int cursor = 0;
                while (cursor < record.Length)
                {
                    // Tags 3 and 4 each carry one varint that is read and discarded, and tag 5
                    // carries a level and a key that are skipped.
                    ulong tag = Varint.Read(record, ref cursor, 32);
                    switch (tag)
                    {
                        case 1:
                            string name = System.Text.Encoding.ASCII.GetString(Varint.ReadSlice(record, ref cursor));
                            if (name != "leveldb.BytewiseComparator") throw new MigrationDataException("leveldb-comparator-unsupported");
                            comparator = true;
                            break;
                        case 2: manifest.LogNumber = Varint.Read(record, ref cursor); break;
                        case 3: Varint.Read(record, ref cursor); break;
                        case 4: Varint.Read(record, ref cursor); break;
                        case 5:
                            Varint.Read(record, ref cursor, 32);
                            Varint.ReadSlice(record, ref cursor);
                            break;
                        case 6:
                            // Tag 6 removes a file, given as level and then file number.
                            int deletedLevel = (int)Varint.Read(record, ref cursor, 32);
                            live.Remove((deletedLevel, Varint.Read(record, ref cursor))); break;
                        // Tag 7 adds a file: level, number, file size, smallest key and largest
                        // key, of which only level and number are kept.
                        case 7:
                            int level = (int)Varint.Read(record, ref cursor, 32);
                            ulong number = Varint.Read(record, ref cursor);
                            Varint.Read(record, ref cursor);
                            Varint.ReadSlice(record, ref cursor);
                            Varint.ReadSlice(record, ref cursor);
                            live.Add((level, number)); break;
                        case 9: manifest.PrevLogNumber = Varint.Read(record, ref cursor); break;
                        default: throw new MigrationDataException("leveldb-manifest-tag");
                    }
                }
            }
            if (!comparator) throw new MigrationDataException("leveldb-manifest-comparator-missing");
            // LiveFiles is a sorted set, so tables are read in ascending number and a number
            // present at two levels appears once.
            foreach (var liveFile in live) manifest.LiveFiles.Add(liveFile.Number);
            return manifest;
        }
    }

    /// <summary>
    /// Reads a sorted table file: the footer points to an index block, whose entries point to data
    /// blocks, and each data entry is passed to the merge callback.
    /// </summary>
    internal static class Table
    {
        private const ulong Magic = 0xdb4775248b80fb57;
        public static void Read(byte[] file, MergeEntry merge)
        {
            // The last 48 bytes are the footer: 40 bytes of block handles and padding, then the
            // 8-byte magic number.
            if (file.Length < 48 || System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(file.AsSpan(^8..)) != Magic) throw new MigrationDataException("leveldb-table-footer");
            var footer = file.AsSpan(file.Length - 48, 40);
            int position = 0;
            ReadHandle(footer, ref position); // metaindex; parsed but unused.
            // The second footer handle locates the index block, and each index value is the handle
            // of one data block.
            var index = ReadBlock(file, ReadHandle(footer, ref position));
            foreach (var entry in Entries(index))
            {
                int entryPosition = 0;
                var data = ReadBlock(file, ReadHandle(entry.Value, ref entryPosition));
                foreach (var item in Entries(data))
                {
                    var key = item.Key;
                    var value = item.Value;
                    if (key.Length < 8) throw new MigrationDataException("leveldb-internal-key");
                    // An internal key ends with an 8-byte tag holding the sequence shifted left by
                    // 8 plus a type byte, so tag 0x0501 means sequence 5, type 1.
                    ulong tag = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(key.AsSpan(^8..));
                    byte valueType = (byte)(tag & 0xff);
                    var user = key.AsSpan(0, key.Length - 8);
                    // Type 1 is a value and type 0 a deletion; the user key passed on excludes the
                    // tag.
                    if (valueType == 1) merge(user, tag >> 8, value);
                    else if (valueType == 0) merge(user, tag >> 8, null);
                    else throw new MigrationDataException("leveldb-value-type");
                }
            }
        }
        /// <summary>
        /// A block handle is two varints, offset then size.
        /// </summary>
        private static (ulong Offset, ulong Size) ReadHandle(ReadOnlySpan<byte> data, ref int position) => (Varint.Read(data, ref position), Varint.Read(data, ref position));
        /// <summary>
        /// Each block is followed by a 5-byte trailer holding a compression byte and a masked
        /// CRC-32C over the payload plus that byte; the bounds check makes sure payload and trailer
        /// fit in the file before the casts to int.
        /// </summary>
        private static byte[] ReadBlock(byte[] file, (ulong Offset, ulong Size) handle)
        {
            if (handle.Offset > (ulong)file.LongLength || handle.Size > (ulong)(file.LongLength - (long)handle.Offset) || (ulong)(file.LongLength - (long)handle.Offset - (long)handle.Size) < 5) throw new MigrationDataException("leveldb-block-bounds");
            int offset = checked((int)handle.Offset), size = checked((int)handle.Size);
            var payload = file.AsSpan(offset, size);
            byte compression = file[offset + size];
            uint expected = Crc32C.Unmask(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(offset + size + 1)));
            if (Crc32C.Compute(payload, [compression]) != expected) throw new MigrationDataException("leveldb-block-checksum");
            // Compression 0 means raw bytes and 1 means Snappy limited to MaxFileBytes; any other
            // value throws.
            return compression switch
            {
                0 => payload.ToArray(),
                1 => Snappy.Decompress(payload, MaxFileBytes),
                _ => throw new MigrationDataException("leveldb-block-compression-unsupported"),
            };
        }
        /// <summary>
        /// Decodes every entry of a block in order. The block ends with a 4-byte restart count
        /// preceded by that many 4-byte restart offsets; entries fill the bytes before them, and
        /// the offsets themselves are never consulted.
        /// </summary>
        internal static List<(byte[] Key, byte[] Value)> Entries(byte[] block)
        {
            if (block.Length < 4) throw new MigrationDataException("leveldb-block-short");
            uint restartCount = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(^4..));
            if (restartCount == 0 || restartCount > (uint)(block.Length - 4) / 4) throw new MigrationDataException("leveldb-block-restarts");
            int limit = block.Length - 4 - checked((int)restartCount * 4);
            var entries = new List<(byte[] Key, byte[] Value)>();
            var data = block.AsSpan(0, limit);
            int position = 0;
            // Starting empty forces the first entry to share zero bytes.
            byte[] previous = [];
            while (position < limit)
            {
                int shared = Varint.ReadLength(data, ref position);
                int unshared = Varint.ReadLength(data, ref position);
                int valueLength = Varint.ReadLength(data, ref position);
                // Keys are prefix-compressed: with previous key "apple", shared 3 and unshared
                // bytes "ly", the key becomes "apply". Each length is checked against what remains
                // before copying.
                if (shared > previous.Length || unshared > limit - position || valueLength > limit - position - unshared) throw new MigrationDataException("leveldb-block-entry");
                byte[] key = new byte[shared + unshared];
                previous.AsSpan(0, shared).CopyTo(key);
                data.Slice(position, unshared).CopyTo(key.AsSpan(shared));
                position += unshared;
                var value = data.Slice(position, valueLength).ToArray();
                position += valueLength;
                entries.Add((key, value));
                previous = key;
            }
            return entries;
        }
    }

    /// <summary>
    /// Decodes the raw Snappy block format: a varint uncompressed length, then literal and
    /// back-reference elements chosen by the low two bits of each tag byte.
    /// </summary>
    internal static class Snappy
    {
        public static byte[] Decompress(ReadOnlySpan<byte> input, int maximumBytes)
        {
            int position = 0;
            ulong uncompressed = Varint.Read(input, ref position, 32);
            // The declared size is capped before allocating, so a bad header cannot request a huge
            // buffer.
            if (uncompressed > (ulong)maximumBytes) throw new MigrationDataException("snappy-too-large");
            var output = new byte[checked((int)uncompressed)];
            int write = 0;
            while (position < input.Length)
            {
                byte element = input[position++];
                switch (element & 3)
                {
                    case 0:
                        // The upper six bits hold length minus one, but 60 to 63 mean that 1 to 4
                        // following little-endian bytes hold it instead; tag 0x08 gives 2, so
                        // three literal bytes follow.
                        int literal = element >> 2;
                        if (literal >= 60)
                        {
                            int bytes = literal - 59;
                            if (input.Length - position < bytes) throw new MigrationDataException("snappy-truncated");
                            literal = 0;
                            for (int index = 0; index < bytes; index++) literal |= input[position + index] << (8 * index);
                            position += bytes;
                        }
                        literal++;
                        // literal <= 0 catches a four-byte length that wrapped negative.
                        if (literal <= 0 || input.Length - position < literal || output.Length - write < literal) throw new MigrationDataException("snappy-literal");
                        input.Slice(position, literal).CopyTo(output.AsSpan(write));
                        position += literal;
                        write += literal;
                        break;
                    case 1:
                        if (input.Length - position < 1) throw new MigrationDataException("snappy-truncated");
                        // Tag bits 2-4 give a length of 4 to 11, and bits 5-7 give the high three
                        // bits of an 11-bit offset; tag 0x2d gives length 7 and offset 256 plus
                        // the next byte.
                        int lengthOne = 4 + ((element >> 2) & 0x7);
                        int offsetOne = ((element >> 5) << 8) | input[position++];
                        Copy(lengthOne, offsetOne);
                        break;
                    case 2:
                        if (input.Length - position < 2) throw new MigrationDataException("snappy-truncated");
                        // The length is 1 to 64 from the upper six bits, and the offset is a
                        // 16-bit little-endian value.
                        int lengthTwo = (element >> 2) + 1;
                        int offsetTwo = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(input[position..]);
                        position += 2;
                        Copy(lengthTwo, offsetTwo);
                        break;
                    default:
                        if (input.Length - position < 4) throw new MigrationDataException("snappy-truncated");
                        // Same length rule with a 32-bit offset, which must fit in int.
                        int lengthFour = (element >> 2) + 1;
                        uint offsetFour = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(input[position..]);
                        if (offsetFour > int.MaxValue) throw new MigrationDataException("snappy-copy");
                        position += 4;
                        Copy(lengthFour, (int)offsetFour);
                        break;
                }
            }
            // The output must be filled exactly to the declared length.
            if (write != output.Length) throw new MigrationDataException("snappy-length");
            return output;

            // Copies byte by byte so that an offset smaller than the length repeats recent output;
            // offset 1 with length 4 writes the last byte four more times. The offset must point
            // inside what is already written.
            void Copy(int length, int offset)
            {
                if (offset <= 0 || offset > write || output.Length - write < length) throw new MigrationDataException("snappy-copy");
                for (int index = 0; index < length; index++) { output[write] = output[write - offset]; write++; }
            }
        }
    }
}
