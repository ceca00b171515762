namespace JaldeMex.CtDraw.Composition
{
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Compare parameters
    /// </summary>
    public class ParameterComparer : IComparer<ParameterDataAccess>, IComparer
    {
        /// <summary>
        /// Compare parameters by index
        /// </summary>
        /// <param name="x">First parameter</param>
        /// <param name="y">second parameter</param>
        /// <returns>the compare result</returns>
        public int Compare(ParameterDataAccess x, ParameterDataAccess y)
        {
            // A null on either side counts as equal, so the non-generic overload treats items that
            // are not ParameterDataAccess as unordered.
            if (x == null || y == null)
            {
                return 0;
            }

            // Position in ParameterDefinitions sets the order. IndexOf returns -1 for a definition
            // that is not in the list, which puts it first.
            int index1 = x.ParametersViewModel.ParameterDefinitions.IndexOf(x.ParameterDefinition);
            int index2 = y.ParametersViewModel.ParameterDefinitions.IndexOf(y.ParameterDefinition);

            // Index comparison returns -1, 0 or 1 instead of subtracting the indexes, keeping the
            // sign rule plain.
            if (index1 < index2)
            {
                return -1;
            }
            else if (index1 > index2)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Compare parameters by index
        /// </summary>
        /// <param name="x">First parameter</param>
        /// <param name="y">second parameter</param>
        /// <returns>the compare result</returns>
        public int Compare(object x, object y)
        {
            // "as" turns foreign types into null, which the typed overload treats as equal.
            return this.Compare(x as ParameterDataAccess, y as ParameterDataAccess);
        }
    }
}
