namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    ///     Dialog Mismatch exception that can be triggered when the ValueType there is a mismatch between the INodeAction
    ///     property passed to the ActionPresenter and the <code>ViewModel</code> property corresponding to the node action
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "This is a private nested class for making the argument error easier to read.  It's necessary to ensure anyone using this is aware that it should not be visible outside the implementing assembly.")]
    [SerializableAttribute]
    internal class ActionDialogMismatchException : Exception
    {
        /// <summary>
        ///     Initializes a new instance of the <c>ActionDialogMismatchException</c> class.
        /// </summary>
        /// <param name="innerException">Inner exception to use when constructing.</param>
        public ActionDialogMismatchException(Exception innerException)
            : base("There is a mistmatch between the value type of the INodeAction property and the property in the corresponding ViewModel for the Dialog", innerException)
        {
        }
    }
}
