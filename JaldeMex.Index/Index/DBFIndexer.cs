/*
 * Keeps the whole index of one dbf column in memory and rewrites the file on each change. The
 * constructor opens the file and, when it has content, loads the header into the caller's key
 * properties and the entries into the list. AddKeys merges new keys into that list, re-sorts it
 * and rewrites the file from offset 0. ReadKeys loads an existing file through the same
 * constructor and returns its entries. The stream stays open until Dispose, so the instance holds
 * the file handle for its lifetime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace JaldeMex.Index
{
    /// <summary>
    /// Writes an .ndx index of one dbf column. File layout: "JNDX", key type, key length, key count
    /// (Int32 each), the key name (64 ASCII bytes, zero padded), then the entries sorted by key (ordinal,
    /// ignoring case) and row: the key text (key length bytes, space padded) and the row number (Int32).
    /// </summary>
    public sealed class DBFIndexer : IDisposable
    {
        private const int KeyNameLength = 64;
        /// <summary>
        /// 4 magic bytes, 12 bytes for the three Int32 fields and 64 for the name: 80 bytes before
        /// the first entry.
        /// </summary>
        private const int HeaderLength = 4 + 12 + KeyNameLength;
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("JNDX");

        private readonly IndexKeyProperties keyProperties;
        private readonly Encoding encoding;
        private readonly FileStream stream;
        private readonly List<Entry> entries = new List<Entry>();

        public DBFIndexer(string path, IndexKeyProperties keyProperties, IndexFileOpenProperties openProperties, Encoding encoding)
        {
            this.keyProperties = keyProperties ?? throw new ArgumentNullException(nameof(keyProperties));
            this.encoding = encoding ?? throw new ArgumentNullException(nameof(encoding));
            // This checks the caller's length; ReadEntries later replaces it with the file's own.
            // That is why ReadKeys can pass 1.
            if (keyProperties.KeyLength <= 0)
            {
                throw new IndexerResponseException(new IndexerResponse { Error = IndexerResponse.Errors.InvalidFile, Message = "The key length must be positive." });
            }

            try
            {
                // CreateNew maps to OpenOrCreate, so an existing file is opened and its entries
                // kept. OpenExisting maps to Open, which throws FileNotFoundException, an
                // IOException, when the file is missing.
                var mode = openProperties.FileOpenMode == IndexFileOpenProperties.FileOpenModes.CreateNew ? FileMode.OpenOrCreate : FileMode.Open;
                var share = openProperties.FileShareMode == IndexFileOpenProperties.FileShareModes.Read ? FileShare.Read : FileShare.None;
                this.stream = new FileStream(path, mode, FileAccess.ReadWrite, share);
                // A new, empty file has no header to read. Entries start empty, and the header is
                // written on the first AddKeys.
                if (this.stream.Length > 0)
                {
                    this.ReadEntries();
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // The field is still null when the FileStream constructor itself threw. A
                // truncated file makes BinaryReader throw EndOfStreamException, an IOException, so
                // it is reported here as FileAccess.
                this.stream?.Dispose();
                throw new IndexerResponseException(new IndexerResponse { Error = IndexerResponse.Errors.FileAccess, Message = e.Message });
            }
        }

        /// <summary>Adds the keys to the index and writes the whole index back.</summary>
        public IndexerResponse AddKeys(List<IndexKey> keys)
        {
            // Keys are fitted before sorting, so the order matches the stored bytes. With
            // KeyLength 4, "PUMP01" becomes "PUMP" and "AB" becomes "AB  ". Duplicates are kept:
            // the same key and row added twice gives two entries.
            this.entries.AddRange(keys.Select(k => new Entry(this.FitKey(k.Key), k.RowNumber)));
            this.entries.Sort((a, b) =>
            {
                int byKey = StringComparer.OrdinalIgnoreCase.Compare(a.Key, b.Key);
                // Keys that differ only in case tie and are ordered by row: "ab  " row 7 comes
                // before "AB  " row 9.
                return byKey != 0 ? byKey : a.Row.CompareTo(b.Row);
            });

            // Only an IOException becomes a response. The added keys stay in memory even when the
            // write fails.
            try
            {
                this.Write();
                return new IndexerResponse { Error = IndexerResponse.Errors.Success };
            }
            catch (IOException e)
            {
                return new IndexerResponse { Error = IndexerResponse.Errors.FileAccess, Message = e.Message };
            }
        }

        public void Dispose()
        {
            this.stream.Dispose();
        }

        /// <summary>Reads the keys and rows of an index file, in index order.</summary>
        public static List<IndexKey> ReadKeys(string path, Encoding encoding)
        {
            var properties = new IndexKeyProperties { KeyLength = 1 };
            var open = new IndexFileOpenProperties { FileOpenMode = IndexFileOpenProperties.FileOpenModes.OpenExisting, FileShareMode = IndexFileOpenProperties.FileShareModes.Read };
            using (var indexer = new DBFIndexer(path, properties, open, encoding))
            {
                // TrimEnd removes the space padding, and with it any trailing spaces that belonged
                // to the key.
                return indexer.entries.Select(e => new IndexKey { Key = e.Key.TrimEnd(), RowNumber = e.Row }).ToList();
            }
        }

        private string FitKey(string key)
        {
            key = key ?? string.Empty;
            return key.Length > this.keyProperties.KeyLength ? key.Substring(0, this.keyProperties.KeyLength) : key.PadRight(this.keyProperties.KeyLength);
        }

        private void ReadEntries()
        {
            // leaveOpen keeps the stream usable for later writes.
            var reader = new BinaryReader(this.stream, Encoding.ASCII, true);
            this.stream.Seek(0, SeekOrigin.Begin);
            if (!reader.ReadBytes(Magic.Length).SequenceEqual(Magic))
            {
                throw new IndexerResponseException(new IndexerResponse { Error = IndexerResponse.Errors.InvalidFile, Message = "Not an index file." });
            }

            // The file's header overwrites the caller's IndexKeyProperties object, so later writes
            // keep the file's key type, length and name.
            this.keyProperties.KeyType = (IndexKeyProperties.KeyTypes)reader.ReadInt32();
            this.keyProperties.KeyLength = reader.ReadInt32();
            int count = reader.ReadInt32();
            this.keyProperties.KeyName = Encoding.ASCII.GetString(reader.ReadBytes(KeyNameLength)).TrimEnd('\0');
            for (int i = 0; i < count; i++)
            {
                // The key bytes must be decoded with the same encoding that wrote them.
                string key = this.encoding.GetString(reader.ReadBytes(this.keyProperties.KeyLength));
                this.entries.Add(new Entry(key, reader.ReadInt32()));
            }
        }

        private void Write()
        {
            var writer = new BinaryWriter(this.stream, Encoding.ASCII, true);
            // Truncating to zero also moves the position to 0, so the header starts the file and
            // no old bytes remain after a shorter index.
            this.stream.SetLength(0);
            writer.Write(Magic);
            writer.Write((int)this.keyProperties.KeyType);
            writer.Write(this.keyProperties.KeyLength);
            writer.Write(this.entries.Count);
            var name = new byte[KeyNameLength];
            // The name is cut to 64 characters. The rest of the buffer stays zero, which
            // ReadEntries strips with TrimEnd('\0').
            Encoding.ASCII.GetBytes(this.keyProperties.KeyName ?? string.Empty, 0, Math.Min(KeyNameLength, (this.keyProperties.KeyName ?? string.Empty).Length), name, 0);
            writer.Write(name);
            foreach (var entry in this.entries)
            {
                var key = new byte[this.keyProperties.KeyLength];
                for (int i = 0; i < key.Length; i++)
                {
                    key[i] = (byte)' ';
                }

                // FitKey limits characters, while this copy limits bytes, so a stored key never
                // exceeds KeyLength bytes whatever the encoding.
                byte[] text = this.encoding.GetBytes(entry.Key);
                Array.Copy(text, key, Math.Min(text.Length, key.Length));
                writer.Write(key);
                // Each entry takes KeyLength + 4 bytes, which gives ReadEntries its fixed stride.
                writer.Write(entry.Row);
            }

            // The writer's buffer is flushed first, then the stream's, so all bytes reach the
            // file.
            writer.Flush();
            this.stream.Flush();
        }

        private readonly struct Entry
        {
            public Entry(string key, int row)
            {
                this.Key = key;
                this.Row = row;
            }

            public string Key { get; }

            public int Row { get; }
        }
    }
}
