/*
 * Exception raised for problems in visual template XML, recording where in the file the problem
 * lies and whether it came from the parser's own checks or from schema validation. Line number and
 * position are -1 when no location is known.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
    /// <summary>
    /// Represents errors found while parsing a visual circuit or subcircuit template file.
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA2237", Justification = "No serialization needed")]
    public class VisualTemplateException : Exception
    {
        public VisualTemplateException(string message, XNode invalidNode, VisualTemplateErrorType errorType = VisualTemplateErrorType.Syntax) : base(message)
        {
            Node = invalidNode;

            // XNode implements IXmlLineInfo, but positions exist only when the XML was loaded with
            // line information, so a null node or missing positions fall back to -1.
            IXmlLineInfo lineInfo = Node;
            if (lineInfo == null || !lineInfo.HasLineInfo())
            {
                LineNumber = -1;
                LinePosition = -1;
            }
            else
            {
                LineNumber = lineInfo.LineNumber;
                LinePosition = lineInfo.LinePosition;
            }
            ErrorType = errorType;
        }

        /// <summary>
        /// Schema errors carry their own line and position; Node is left null because no XNode is
        /// given.
        /// </summary>
        public VisualTemplateException(XmlSchemaException innerException)
            : base(innerException.Message, innerException)
        {
            LineNumber = innerException.LineNumber;
            LinePosition = innerException.LinePosition;
            ErrorType = VisualTemplateErrorType.Schema;
        }

        public int LineNumber { get; private set; }

        public int LinePosition { get; private set; }

        public XNode Node { get; private set; }

        public VisualTemplateErrorType ErrorType { get; private set; }
    }
}
