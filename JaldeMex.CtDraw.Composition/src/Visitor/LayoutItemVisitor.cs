using JaldeMex.CtDraw.Composition.Model;

namespace JaldeMex.CtDraw.Composition.Visitor
{
    /// <summary>
    /// Visitor pattern that support working with composition layout tree
    /// </summary>
    public abstract class LayoutItemVisitor
    {
        /// <summary>
        /// This method defines how to handle a group node
        /// </summary>
        /// <param name="group">the group within the layout to be handled by the visitor</param>
        protected internal abstract void VisitGroup(IGroup group);

        /// <summary>
        /// This method defines how to handle a content node
        /// </summary>
        /// <param name="content">the content to be handled by the visitor</param>
        protected internal abstract void VisitContent(IContent content);

        /// <summary>
        /// This is the entry point for visiting a layout item
        /// </summary>
        /// <param name="node">the layout item to be visited by the visitor</param>
        protected void Visit(IItem node)
		{
			node.Accept(this);
		}
    }
}
