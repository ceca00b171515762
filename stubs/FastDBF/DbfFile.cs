// Stand-in for the FastDBF library (SocialExplorer.IO.FastDBF): reads and writes dBASE III (.dbf) files.
// Layout: 32-byte header (version 0x03, date, record count, header size, record size), 32-byte column
// descriptors, 0x0D, then fixed-size records (deleted flag ' ' or '*' followed by the column text), 0x1A.
using System;
using System.IO;
using System.Text;

namespace SocialExplorer.IO.FastDBF
{
    public class DbfFile : IDisposable
    {
        private readonly Encoding encoding;
        private Stream stream;
        private DbfHeader header = new DbfHeader();
        private int nextIndex;

        public DbfFile(Encoding encoding)
        {
            this.encoding = encoding ?? throw new ArgumentNullException(nameof(encoding));
        }

        public DbfHeader Header => this.header;

        public bool IsOpen => this.stream != null;

        /// <summary>Number of records, deleted ones included, as the file holds it now.</summary>
        public int RecordCount
        {
            get
            {
                this.RefreshRecordCount();
                return this.header.RecordCount;
            }
        }

        public void Open(string path, FileMode mode)
        {
            this.Open(path, mode, FileAccess.ReadWrite, FileShare.None);
        }

        public void Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            this.Open(new FileStream(path, mode, access, share));
        }

        /// <summary>Takes over the stream: Close closes it. An empty stream starts a new table.</summary>
        public void Open(Stream dbfStream)
        {
            this.Close();
            this.stream = dbfStream;
            this.header = new DbfHeader();
            this.nextIndex = 0;
            if (this.stream.Length > 0)
            {
                this.ReadHeader();
            }
        }

        public void Close()
        {
            if (this.stream == null)
            {
                return;
            }

            if (this.stream.CanWrite && !this.header.Locked && this.header.ColumnCount > 0)
            {
                this.WriteHeader();
            }

            this.stream.Dispose();
            this.stream = null;
        }

        public void Dispose()
        {
            this.Close();
        }

        public DbfRecord Read(int index)
        {
            var record = new DbfRecord(this.header);
            return this.Read(index, record) ? record : null;
        }

        public bool Read(int index, DbfRecord record)
        {
            byte[] data = this.ReadRaw(index);
            if (data == null)
            {
                return false;
            }

            record.IsDeleted = data[0] == (byte)'*';
            for (int i = 0; i < this.header.ColumnCount; i++)
            {
                var column = this.header[i];
                record[i] = this.encoding.GetString(data, column.DataAddress, column.Length);
            }

            record.RecordIndex = index;
            this.nextIndex = index + 1;
            return true;
        }

        public DbfRecord ReadNext()
        {
            return this.Read(this.nextIndex);
        }

        public bool ReadNext(DbfRecord record)
        {
            return this.Read(this.nextIndex, record);
        }

        public bool ReadValue(int rowIndex, int columnIndex, out string result)
        {
            result = null;
            byte[] data = this.ReadRaw(rowIndex);
            if (data == null || columnIndex < 0 || columnIndex >= this.header.ColumnCount)
            {
                return false;
            }

            var column = this.header[columnIndex];
            result = this.encoding.GetString(data, column.DataAddress, column.Length);
            return true;
        }

        /// <summary>True when the row carries the deleted flag; a row past the end counts as deleted.</summary>
        public bool IsDeleted(int index)
        {
            byte[] data = this.ReadRaw(index);
            return data == null || data[0] == (byte)'*';
        }

        /// <summary>Appends a record whose RecordIndex is negative, otherwise rewrites that row.</summary>
        public void Write(DbfRecord record)
        {
            this.Write(record, false);
        }

        public void Write(DbfRecord record, bool clearRecordAfterWrite)
        {
            this.EnsureOpen();
            if (!this.header.Locked)
            {
                this.WriteHeader();
            }

            if (record.RecordIndex < 0)
            {
                this.RefreshRecordCount();
                int index = this.header.RecordCount;
                this.WriteRaw(index, record);
                this.stream.WriteByte(0x1A);
                this.header.RecordCount = index + 1;
                this.WriteCountAndDate();
                record.RecordIndex = index;
            }
            else
            {
                this.WriteRaw(record.RecordIndex, record);
            }

            this.stream.Flush();
            if (clearRecordAfterWrite)
            {
                record.Clear();
                record.RecordIndex = -1;
            }
        }

        /// <summary>Rewrites the row the record was read from.</summary>
        public void Update(DbfRecord record)
        {
            if (record.RecordIndex < 0)
            {
                throw new ArgumentException("The record was never written.", nameof(record));
            }

            this.Write(record);
        }

        public void WriteHeader()
        {
            this.EnsureOpen();
            var bytes = new byte[this.header.HeaderLength];
            bytes[0] = 0x03;
            BitConverter.GetBytes((short)this.header.HeaderLength).CopyTo(bytes, 8);
            BitConverter.GetBytes((short)this.header.RecordLength).CopyTo(bytes, 10);
            for (int i = 0; i < this.header.ColumnCount; i++)
            {
                var column = this.header[i];
                int offset = 32 + (32 * i);
                Encoding.ASCII.GetBytes(column.Name).CopyTo(bytes, offset);
                bytes[offset + 11] = (byte)column.TypeChar;
                bytes[offset + 16] = (byte)column.Length;
                bytes[offset + 17] = (byte)column.DecimalCount;
            }

            bytes[bytes.Length - 1] = 0x0D;
            this.stream.Seek(0, SeekOrigin.Begin);
            this.stream.Write(bytes, 0, bytes.Length);
            this.header.Locked = true;
            this.WriteCountAndDate();
            if (this.stream.Length == this.header.HeaderLength)
            {
                this.stream.Seek(0, SeekOrigin.End);
                this.stream.WriteByte(0x1A);
            }

            this.stream.Flush();
        }

        private void ReadHeader()
        {
            var fixedPart = new byte[32];
            this.stream.Seek(0, SeekOrigin.Begin);
            ReadFully(this.stream, fixedPart);
            int headerLength = BitConverter.ToInt16(fixedPart, 8);
            int columnCount = (headerLength - 33) / 32;
            var descriptors = new byte[32 * columnCount];
            ReadFully(this.stream, descriptors);
            for (int i = 0; i < columnCount; i++)
            {
                int offset = 32 * i;
                int nameLength = Array.IndexOf(descriptors, (byte)0, offset, 11) - offset;
                string name = Encoding.ASCII.GetString(descriptors, offset, nameLength < 0 ? 11 : nameLength);
                this.header.AddColumn(name, DbfColumn.FromChar((char)descriptors[offset + 11]), descriptors[offset + 16], descriptors[offset + 17]);
            }

            this.header.Locked = true;
            this.header.RecordCount = BitConverter.ToInt32(fixedPart, 4);
        }

        private void RefreshRecordCount()
        {
            if (this.stream == null || !this.header.Locked)
            {
                return;
            }

            var count = new byte[4];
            this.stream.Seek(4, SeekOrigin.Begin);
            ReadFully(this.stream, count);
            this.header.RecordCount = BitConverter.ToInt32(count, 0);
        }

        private void WriteCountAndDate()
        {
            DateTime today = DateTime.Today;
            var bytes = new byte[7];
            bytes[0] = (byte)(today.Year - 1900);
            bytes[1] = (byte)today.Month;
            bytes[2] = (byte)today.Day;
            BitConverter.GetBytes(this.header.RecordCount).CopyTo(bytes, 3);
            this.stream.Seek(1, SeekOrigin.Begin);
            this.stream.Write(bytes, 0, bytes.Length);
        }

        private byte[] ReadRaw(int index)
        {
            this.EnsureOpen();
            if (index < 0 || !this.header.Locked)
            {
                return null;
            }

            if (index >= this.header.RecordCount)
            {
                this.RefreshRecordCount();
                if (index >= this.header.RecordCount)
                {
                    return null;
                }
            }

            var data = new byte[this.header.RecordLength];
            this.stream.Seek(this.header.HeaderLength + ((long)index * this.header.RecordLength), SeekOrigin.Begin);
            return ReadFully(this.stream, data) == data.Length ? data : null;
        }

        private void WriteRaw(int index, DbfRecord record)
        {
            var data = new byte[this.header.RecordLength];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)' ';
            }

            data[0] = record.IsDeleted ? (byte)'*' : (byte)' ';
            for (int i = 0; i < this.header.ColumnCount; i++)
            {
                var column = this.header[i];
                string text = record[i] ?? string.Empty;
                if (column.ColumnType == DbfColumnType.Number)
                {
                    text = text.Trim();
                    text = text.Length < column.Length ? text.PadLeft(column.Length) : text;
                }

                byte[] value = this.encoding.GetBytes(text);
                Array.Copy(value, 0, data, column.DataAddress, Math.Min(value.Length, column.Length));
            }

            this.stream.Seek(this.header.HeaderLength + ((long)index * this.header.RecordLength), SeekOrigin.Begin);
            this.stream.Write(data, 0, data.Length);
        }

        private void EnsureOpen()
        {
            if (this.stream == null)
            {
                throw new InvalidOperationException("The dbf file is not open.");
            }
        }

        private static int ReadFully(Stream source, byte[] buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int read = source.Read(buffer, total, buffer.Length - total);
                if (read == 0)
                {
                    break;
                }

                total += read;
            }

            return total;
        }
    }
}
