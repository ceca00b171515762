/*
 * Adds a query filter that keeps only the entities whose PAGE field equals a given page name,
 * ignoring case. The filter is built as an expression tree rather than a compiled delegate, so
 * Queryable.Where hands it to the query's provider as an expression.
 */
namespace JaldeMex.CtDraw.Composition
{
	using System;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Reflection;
	using JaldeMex.SCADASystem;

	public static class PageQueryExtensions
	{
		// shortcut for putting in page comparison expression (pglibobj rows), as WhereProjectIs does for PROJECTNAME
		public static IQueryable<IEntity> WherePageIs(this IQueryable<IEntity> queryable, string pageName)
		{
			var parameter = Expression.Parameter(typeof(IEntity), "e");

			// The tree is e => ((string)e["PAGE"].Value).Equals(pageName,
			// StringComparison.OrdinalIgnoreCase). The Value getter is looked up with both Public
			// and NonPublic flags, so it is found whatever its accessibility.
			return queryable.Where(
				Expression.Lambda<Func<IEntity, bool>>(
					Expression.Call(
						Expression.Convert(
							Expression.Property(
								Expression.Call(parameter, typeof(IEntity).GetMethod("get_Item", new[] { typeof(string) }), Expression.Constant("PAGE", typeof(string))),
								typeof(IField).GetMethod("get_Value", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)),
							typeof(string)),
						typeof(string).GetMethod(nameof(string.Equals), new[] { typeof(string), typeof(StringComparison) }),
						Expression.Constant(pageName, typeof(string)),
						Expression.Constant(StringComparison.OrdinalIgnoreCase, typeof(StringComparison))),
					parameter));
		}
	}
}
