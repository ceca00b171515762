using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JaldeMex.FrmModel.Reader
{
    /// <summary>
    /// Reads a form file (torleren.frm) and splits it into blocks, each starting at a FORM header line.
    /// Comment lines (starting with "!") and text before the first FORM are left out.
    /// </summary>
    public class FrmReader : IBlockReader, IDisposable
    {
        private readonly Queue<string> blocks = new Queue<string>();

        public FrmReader(string path, Encoding encoding)
        {
            StringBuilder current = null;
            foreach (string line in File.ReadAllLines(path, encoding))
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("!", StringComparison.Ordinal))
                {
                    continue;
                }

                if (trimmed.StartsWith("FORM ", StringComparison.OrdinalIgnoreCase))
                {
                    if (current != null)
                    {
                        this.blocks.Enqueue(current.ToString());
                    }

                    current = new StringBuilder();
                }

                current?.AppendLine(line);
            }

            if (current != null)
            {
                this.blocks.Enqueue(current.ToString());
            }
        }

        public bool TryReadNext(ref string block)
        {
            if (this.blocks.Count == 0)
            {
                return false;
            }

            block = this.blocks.Dequeue();
            return true;
        }

        public void Dispose()
        {
            this.blocks.Clear();
        }
    }
}
