/*
 * Builds an equality comparer from a delegate, rejecting a null one.
 */
using System;
using System.Collections.Generic;

namespace JaldeMex.Scada.EquipmentEditor.Model.Util
{
    public class DelegateComparer<TItem> : IEqualityComparer<TItem>
    {
        private readonly Func<TItem,TItem,bool> _equalityOperation;

        public DelegateComparer(Func<TItem, TItem, bool> equalityOperation)
        {
            if (equalityOperation == null)
                throw new ArgumentNullException("equalityOperation");

            _equalityOperation = equalityOperation;
        }

        public bool Equals(TItem x, TItem y)
        {
            return _equalityOperation(x, y);
        }

        public int GetHashCode(TItem obj)
        {
            //As we do not want to remove any duplicate item then return 0
            return 0;
        }
    }
}
