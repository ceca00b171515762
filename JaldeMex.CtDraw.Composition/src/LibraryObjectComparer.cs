using System;
using System.Collections.Generic;
using System.Threading;
using JaldeMex.SCADASystem;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Compare the content of two library object entities
    /// </summary>
    internal class LibraryObjectComparer : EqualityComparer<IEntity>
    {
        #region Private
        /// <summary>
        /// ExecutionAndPublication ensures that at most one instance is ever created, even when
        /// threads race.
        /// </summary>
        private static Lazy<LibraryObjectComparer> lazyInstance = new Lazy<LibraryObjectComparer>(LazyThreadSafetyMode.ExecutionAndPublication);
        #endregion

        #region Public
        /// <summary>
        /// Initializes a new instance of LibraryObjectComparer
        /// </summary>
        public LibraryObjectComparer()
        {
        }
        /// <summary>
        /// Gets the singleton instance of LibraryObjectComparer
        /// </summary>
        public static IEqualityComparer<IEntity> Instance
        {
            get
            {
                return lazyInstance.Value;
            }
        }
        /// <summary>
        /// Determines whether the specified library objects are equal
        /// </summary>
        /// <param name="x">The first library object to compare</param>
        /// <param name="y">The second library object to compare</param>
        /// <returns>Whether the specified library objects are equal</returns>
        public override bool Equals(IEntity x, IEntity y)
        {
            // All seven stored columns must match, ignoring case. PROJECTNAME is not compared,
            // because both sides come from the same project query. Every value is read with
            // ToString, so a null column value throws here.
            return x["PAGE"].Value.ToString().Equals(y["PAGE"].Value.ToString(), StringComparison.OrdinalIgnoreCase) &&
                x["PAGETYPE"].Value.ToString().Equals(y["PAGETYPE"].Value.ToString(), StringComparison.OrdinalIgnoreCase) &&
                x["LIBPROJ"].Value.ToString().Equals(y["LIBPROJ"].Value.ToString(), StringComparison.OrdinalIgnoreCase) &&
                x["LIBFILE"].Value.ToString().Equals(y["LIBFILE"].Value.ToString(), StringComparison.OrdinalIgnoreCase) &&
                x["LIBPAGE"].Value.ToString().Equals(y["LIBPAGE"].Value.ToString(), StringComparison.OrdinalIgnoreCase) &&
                x["LIBTYPE"].Value.ToString().Equals(y["LIBTYPE"].Value.ToString(), StringComparison.OrdinalIgnoreCase) &&
                x["VERSION"].Value.ToString().Equals(y["VERSION"].Value.ToString(), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Gets the hash code of the specified library object
        /// </summary>
        /// <param name="obj">The object to get the hash code for</param>
        /// <returns>The hash code of the specified library object</returns>
        public override int GetHashCode(IEntity obj)
        {
            // It's pointless to let GetHashCode check for equality, so compromise on the performance
            return 1;
        }
        #endregion
    }
}
