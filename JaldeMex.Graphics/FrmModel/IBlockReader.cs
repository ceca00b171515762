namespace JaldeMex.FrmModel
{
    /// <summary>
    /// Hands out the text of a form file one block (one FORM with its fields and layouts) at a time.
    /// </summary>
    public interface IBlockReader
    {
        /// <summary>Sets <paramref name="block"/> to the next block; false when there is none left.</summary>
        bool TryReadNext(ref string block);
    }
}
