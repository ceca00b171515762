namespace JaldeMex.SCADASystem
{
    using System;
    using System.Linq;

    internal sealed partial class TorlerenEntityFactory
    {
        /// <summary>
        /// One slot per field Index up to the highest one, so every field definition has its slot.
        /// </summary>
        private Int32 FieldArraySize
        {
            get
            {
                if (!this.fieldArraySize.HasValue)
                {
                    this.fieldArraySize = this.entityDefinition.FieldDefinitions.Max(f => f.Index) + 1;
                }

                return this.fieldArraySize.Value;
            }
        }
    }
}
