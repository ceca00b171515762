using System.Dynamic;

namespace JaldeMex.ValraRio.Controls
{
    // ===================================================================
    #region ExtensionMethods

    // ------------------------------------------------------------------
    /// <summary>
    /// Extension methods for description of AbstractQueryleCollectionView.LocalCollection (AKA an upcast list of derived entities)
    /// </summary>
    public static class DynamicObjectExtensions
    {
        // ==============================================================
        #region Method  

        /// <summary>
        /// Gets the value of a dynamic propertyName
        /// </summary>
        /// <typeparam name="T">type of the returned value</typeparam>
        /// <param name="obj">The dynamic object</param>
        /// <param name="propertyName">the property name to find</param>
        /// <returns>dynamic propertyName value</returns>
        public static T GetValue<T>(this DynamicObject obj, string propertyName)
        {
            // The return value of TryGetMember is ignored, so a missing member gives null or
            // default and then the cast.
            obj.TryGetMember(new Gmb(propertyName, true), out var value);

            // Casting null to a value type throws, so T must be nullable or the member must exist.
            return (T) value;
        }

        /// <summary>
        /// Sets the value of a propertyName 
        /// </summary>
        /// <param name="obj">the dynamic object</param>
        /// <param name="propertyName">property name to set</param>
        /// <param name="value">value to assign</param>
        public static void SetValue(this DynamicObject obj, string propertyName, object value)
        {
            // The result of TrySetMember is ignored; an unknown member is dropped without notice.
            obj.TrySetMember(new Smb(propertyName, true), value);
        }

        #endregion

        // ===================================================================
        #region Fake these classes upon which things get trapped

        /// <summary>
        /// Fake class needed to Fake the GetMemberBinder wiht TryBinder::((dynamic obj, out value)
        /// </summary>
        internal class Gmb : GetMemberBinder
        {
            /// <summary>
            /// Binders exist only to carry the member name and case rule to TryGetMember and
            /// TrySetMember; case is always ignored here.
            /// </summary>
            public Gmb(string name, bool ignoreCase)
            :
            base(name, ignoreCase)
            {
            }

            public override DynamicMetaObject FallbackGetMember(DynamicMetaObject target, DynamicMetaObject errorSuggestion)
            {
                // No fallback binding is provided; these binders only work through direct
                // TryGetMember and TrySetMember calls.
                return null;
            }
        }

        /// <summary>
        /// Found class needed to fake the SetMemberBinder with TryBinder::((dynamic obj, out value)
        /// </summary>
        internal class Smb : SetMemberBinder
        {
            public Smb(string name, bool ignoreCase)
            :
            base(name, ignoreCase)
            {
            }

            public override DynamicMetaObject FallbackSetMember(DynamicMetaObject target, DynamicMetaObject value, DynamicMetaObject errorSuggestion)
            {
                return null;
            }
        }

        #endregion
    }

    #endregion
}
