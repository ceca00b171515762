/*
 * Combinable bit flags; Default is Access | Assign | InstantiatedWithFixedConstructorSignature,
 * which is 1 | 2 | 4 = 7.
 */
using System;

namespace JaldeMex.ValraRio.Services.Annotations
{
    [Flags]
    public enum ImplicitUseKindFlags
    {
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        Access = 1,
        Assign = 2,
        InstantiatedWithFixedConstructorSignature = 4,
        /// <summary>
        /// This flag is not part of Default.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8,
    }
}
