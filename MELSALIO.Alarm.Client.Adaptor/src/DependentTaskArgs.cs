// Lost from this part (the client twin of 016's DependentTaskArgs, which the adaptor uses): same shape as 016's.
using System;
using System.Collections.Generic;

namespace JaldeMex.Alarm.Client.Adaptor
{
    /// <summary>
    /// Each node of a tree of pending task results holds its own value and the handle of the Cicode
    /// task blocked on it. A node built with a parent adds itself to that parent's children, which
    /// keeps it reachable from the root.
    /// </summary>
    public abstract class DependentTaskArgs<ArgType>
    {
        ArgType m_Value;
        short m_blockedCicodeHandle;
        DependentTaskArgs<ArgType> m_parent;
        System.Collections.Generic.List<DependentTaskArgs<ArgType>> m_children;

        public ArgType Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        public DependentTaskArgs(ArgType initialValue, DependentTaskArgs<ArgType> parentArgs, short blockedCicodeHandle)
        {
            m_Value = initialValue;
            m_blockedCicodeHandle = blockedCicodeHandle;

            m_parent = parentArgs;
            m_children = new List<DependentTaskArgs<ArgType>>();
            if (m_parent != null)
            {
                m_parent.m_children.Add(this);
            }
        }

        protected abstract bool IsComplete();

        /// <summary>
        /// Walks depth-first and returns true only when this node and every descendant report
        /// complete; the first incomplete node it finds ends the walk with false.
        /// </summary>
        public bool AreAllComplete()
        {
            if (IsComplete() == false)
            {
                return false;
            }
            foreach (DependentTaskArgs<ArgType> args in m_children)
            {
                if (args.AreAllComplete() == false)
                {
                    return false;
                }
            }
            GC.KeepAlive(this);
            return true;
        }

        public short BlockedCicodeHandle()
        {
            return m_blockedCicodeHandle;
        }

        /// <summary>
        /// Follows parent links up to the node that was created without a parent.
        /// </summary>
        public DependentTaskArgs<ArgType> GetRoot()
        {
            if (m_parent == null)
            {
                return this;
            }
            else
            {
                DependentTaskArgs<ArgType> result = m_parent.GetRoot();
                GC.KeepAlive(this);
                return result;
            }
        }

        /// <summary>
        /// Flattens the values of all descendants in pre-order, excluding this node's own value.
        /// For example, for a root with children A and B, where A has a child C, the list is A, C,
        /// B.
        /// </summary>
        public System.Collections.Generic.List<ArgType> GetDependentArgs()
        {
            System.Collections.Generic.List<ArgType> results = new System.Collections.Generic.List<ArgType>();
            foreach (DependentTaskArgs<ArgType> childArgs in m_children)
            {
                ArgType dependentArgs = childArgs.Value;
                results.Add(dependentArgs);
                results.AddRange(childArgs.GetDependentArgs());
            }
            GC.KeepAlive(this);
            return results;
        }
    }
}
