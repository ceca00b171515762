using System;
using System.Collections.Generic;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.ResultOperators;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// Turns re-linq query model clauses into the criteria parts used by entity queries.
    /// </summary>
    internal interface IQueryModelExpressionParser
    {
        /// <summary>
        /// Converts a where clause (containing a boolean) into the corresponding supported expression.
        /// </summary>
        /// <param name="whereClause">A where clause containing a boolean toevaluate</param>
        /// <returns>The transformed data.</returns>
        ICollection<string> ParseWhereClause(WhereClause whereClause);

        /// <summary>
        /// Converts an order by clause of orderings into the supported IndexKeyOrder[]
        /// </summary>
        /// <param name="orderByClause">The order by clause containing the ordering jobs to process.</param>
        /// <returns>The transformed ordering jobs to process.</returns>
        ICollection<SortDefinition> ParseOrderByClause(OrderByClause orderByClause);

        /// <summary>
        /// Converts a select clause into the name of the project to access.
        /// </summary>
        /// <param name="selectClause">The select clause. This would contain an expression tree
        /// which could be as complicated as contains a record mile long with nested contains etc.
        /// </param>
        /// <returns>the name of the project to access.</returns>
        string ParseSelectClause(SelectClause selectClause);

        /// <summary>
        /// Handles scalar functions (count)
        /// </summary>
        /// <param name="resultOperators">Result operators like the count.</param>
        /// <returns>The number of items to skip and take respectively.</returns>
        Tuple<int, int> ParseResultOperators(IEnumerable<ResultOperatorBase> resultOperators);
    }
}
