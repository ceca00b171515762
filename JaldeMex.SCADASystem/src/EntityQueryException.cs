namespace JaldeMex.SCADASystem
{
    using Remotion.Linq.Clauses;
    using System;
    using System.Linq.Expressions;
    using System.Security.Permissions;

    /// <summary>
    /// Exception raised when Entity query failed
    /// </summary>
    public class EntityQueryException : SCADASystemException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EntityQueryException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public EntityQueryException(string message)
            : base(new TorlerenError(ErrorCode.ReferenceParsingError) { Message = message })
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityQueryException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="expression">The expression.</param>
        public EntityQueryException(string message, Expression expression)
            : base(new TorlerenError(ErrorCode.ReferenceParsingError) { Message = message })
        {
            // Keeps the rejected expression so a caller can see which part of the query could not
            // be handled.
            this.Expression = expression;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityQueryException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="resultOperator">The result operator.</param>
        public EntityQueryException(string message, ResultOperatorBase resultOperator)
            : base(new TorlerenError(ErrorCode.ReferenceParsingError) { Message = message })
        {
            // Keeps the rejected result operator for diagnosis, in the same way the expression is
            // kept in the other overload.
            this.ResultOperator = resultOperator;
        }

        /// <summary>
        /// Gets the expression.
        /// </summary>
        /// <value>
        /// The expression.
        /// </value>
        public Expression Expression { get; private set; }

        /// <summary>
        /// Gets the result operator.
        /// </summary>
        /// <value>
        /// The result operator.
        /// </value>
        public ResultOperatorBase ResultOperator { get; private set; }
    }
}
