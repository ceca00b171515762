/*
 * Adds IQueryable<IEntity> filters that keep entities whose PROJECTNAME field value, cast to
 * string, equals a given project name ignoring case. Each method builds its predicate by hand as
 * an expression tree and passes it to Queryable.Where, so the filter becomes part of the query's
 * expression rather than a compiled delegate. The two multi-name filters wrap the same string
 * comparison in Enumerable.Any over a constant list of names. In those, the inner lambda reaches
 * back to the outer entity parameter.
 */
namespace JaldeMex.CtDraw.Composition
{
	using JaldeMex.SCADASystem;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Reflection;
	using System.Text;

	public static class GenericQueryExentensions
	{
		/// <summary>
		/// Restricts GetMethods to public static methods declared on Enumerable itself, which is
		/// the set searched for the Any overload below.
		/// </summary>
		const BindingFlags publicStaticDeclaredOnly = BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly;

        // shortcut for putting in project comparison expression
		public static IQueryable<IEntity> WhereProjectIs(this IQueryable<IEntity> queryable, string projectName)
		{
			// Builds e => ((string)e["PROJECTNAME"].Value).Equals(projectName,
			// StringComparison.OrdinalIgnoreCase), reaching the indexer through its getter
			// get_Item and Value through get_Value, public or not. For projectName "Plant", an
			// entity whose PROJECTNAME is "PLANT" passes.
			var parameter = Expression.Parameter(typeof(IEntity), "e");

			return queryable.Where(
				Expression.Lambda<Func<IEntity, bool>>(
					Expression.Call(
						Expression.Convert(
							Expression.Property(
								Expression.Call(parameter, typeof(IEntity).GetMethod("get_Item", new[] { typeof(string) })/*IEntity.this[string]*/, Expression.Constant("PROJECTNAME", typeof(string))),
									(typeof(IField).GetMethod("get_Value", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)))
						,typeof(string))
					, typeof(string).GetMethod(nameof(string.Equals), new[] { typeof(string), typeof(StringComparison) } )/*string.Equals(string, StringComparison)*/,
                        Expression.Constant(projectName, typeof(string)),
                        Expression.Constant(StringComparison.OrdinalIgnoreCase, typeof(StringComparison))
					)

				, parameter));
		}

        public static IQueryable<IEntity> WhereIsFromProjectTree(this IQueryable<IEntity> queryable, IProjectTree projectTree)
        {
            // Names are collected in breadth-first order into a list that is embedded in the query
            // as a constant; a tree with root "Plant" and child "Area1" yields ["Plant", "Area1"].
            var projects = projectTree.BreadthFirstTraversal().Select(tree => tree.ProjectName).ToList();
            var parameter = Expression.Parameter(typeof(IEntity), "e");

            var queryableExpression = queryable.Expression;
            // Single picks the one generic Any that takes (IEnumerable<T>, Func<T, bool>) and
            // returns bool, leaving out the one-argument Any(source), and throws if the match is
            // not unique. The lookup is repeated on every call.
            var anyMethod = typeof(Enumerable).GetMethods(publicStaticDeclaredOnly).Single(m => m.Name == nameof(Enumerable.Any) /*Any*/ && m.IsGenericMethodDefinition && m.IsStatic && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2 && m.ReturnType == typeof(Boolean) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { typeof(IEnumerable<>).MakeGenericType(m.GetGenericArguments()[0]), typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(Boolean)) })).MakeGenericMethod(typeof(String)); /*Enumerable.Any<string>(IEnumerable<string>, Func<string, bool>)*/
            var projectsParameter = Expression.Constant(projects);

            var projectName = Expression.Parameter(typeof(string), "projectName");

            // The inner lambda takes each listed name as its parameter but reads the entity
            // through the outer parameter e, giving e => projects.Any(projectName =>
            // ((string)e["PROJECTNAME"].Value).Equals(projectName, OrdinalIgnoreCase)).
            var anyProject =
              Expression.Lambda<Func<string, bool>>(
                  Expression.Call(
                      Expression.Convert(
                          Expression.Property(
                              Expression.Call(parameter, typeof(IEntity).GetMethod("get_Item", new[] { typeof(string) })/*IEntity.this[string]*/, Expression.Constant("PROJECTNAME", typeof(string))),
                                  (typeof(IField).GetMethod("get_Value", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)))
                      , typeof(string))
                  , typeof(string).GetMethod(nameof(string.Equals), new[] { typeof(string), typeof(StringComparison) }) /*string.Equals(string, StringComparison)*/,
                      projectName,
                      Expression.Constant(StringComparison.OrdinalIgnoreCase, typeof(StringComparison))
                  )
              , projectName);



            // An empty name list makes Any false for every entity, so nothing passes the filter.
            return queryable.Where(
                Expression.Lambda<Func<IEntity, bool>>(
                Expression.Call(
                    null,
                    anyMethod,
                    projectsParameter,
                    anyProject)
                    , parameter));
        }

        public static IQueryable<IEntity> WhereIsFromProjectCollection(this IQueryable<IEntity> queryable, List<string> projectNames)
        {
            var parameter = Expression.Parameter(typeof(IEntity), "e");

            var anyMethod = typeof(Enumerable).GetMethods(publicStaticDeclaredOnly).Single(m => m.Name == nameof(Enumerable.Any) /*Any*/ && m.IsGenericMethodDefinition && m.IsStatic && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2 && m.ReturnType == typeof(Boolean) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { typeof(IEnumerable<>).MakeGenericType(m.GetGenericArguments()[0]), typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(Boolean)) })).MakeGenericMethod(typeof(String)); /*Enumerable.Any<string>(IEnumerable<string>, Func<string, bool>)*/
            // The constant holds the caller's list itself, not a copy, so changes made to it
            // before the query runs are seen when the predicate is evaluated in memory.
            var projectsParameter = Expression.Constant(projectNames);

            var projectName = Expression.Parameter(typeof(string), "projectName");

            // Same comparison as in WhereIsFromProjectTree, with the names taken as given instead
            // of gathered from a tree.
            var anyProject =
              Expression.Lambda<Func<string, bool>>(
                  Expression.Call(
                      Expression.Convert(
                          Expression.Property(
                              Expression.Call(parameter, typeof(IEntity).GetMethod("get_Item", new[] { typeof(string) })/*IEntity.this[string]*/, Expression.Constant("PROJECTNAME", typeof(string))),
                                  (typeof(IField).GetMethod("get_Value", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)))
                      , typeof(string))
                  , typeof(string).GetMethod(nameof(string.Equals), new[] { typeof(string), typeof(StringComparison) }) /*string.Equals(string, StringComparison)*/,
                      projectName,
                      Expression.Constant(StringComparison.OrdinalIgnoreCase, typeof(StringComparison))
                  )
              , projectName);



            return queryable.Where(
                Expression.Lambda<Func<IEntity, bool>>(
                Expression.Call(
                    null,
                    anyMethod,
                    projectsParameter,
                    anyProject)
                    , parameter));
        }
    }
}
