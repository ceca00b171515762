using System;

namespace JaldeMex.Index
{
    public class IndexKeyProperties
    {
        public enum KeyTypes
        {
            Text,
            Numeric,
        }

        public string KeyName { get; set; }

        public KeyTypes KeyType { get; set; }

        /// <summary>Key width in bytes; longer keys are cut, shorter ones padded with spaces.</summary>
        public int KeyLength { get; set; }
    }

    public struct IndexFileOpenProperties
    {
        public enum FileOpenModes
        {
            /// <summary>Creates the index file when missing, otherwise opens it to add keys.</summary>
            CreateNew,

            /// <summary>Opens an existing index file.</summary>
            OpenExisting,
        }

        public enum FileShareModes
        {
            None,
            Read,
        }

        public FileOpenModes FileOpenMode;

        public FileShareModes FileShareMode;
    }

    public class IndexKey
    {
        public string Key { get; set; }

        /// <summary>Zero-based record number in the dbf.</summary>
        public int RowNumber { get; set; }
    }

    public class IndexerResponse
    {
        public enum Errors
        {
            Success,
            FileAccess,
            InvalidFile,
        }

        public Errors Error { get; set; }

        public string Message { get; set; }
    }

    [Serializable]
    public class IndexerResponseException : Exception
    {
        public IndexerResponseException(IndexerResponse response)
            : base(response.Message)
        {
            this.Response = response;
        }

        public IndexerResponse Response { get; }
    }
}
