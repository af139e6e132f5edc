using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Privobex.ProGet.WebApplication.OData
{
	internal static class OrderByParser
	{
		public static IEnumerable<T> ApplyODataOrderBy<T>(this IEnumerable<T> source, string orderBy)
		{
			if (source == null)
				throw new ArgumentNullException("source");

			if (string.IsNullOrWhiteSpace(orderBy))
				return source;

			IOrderedEnumerable<T> @new = null;

			// Each comma-separated part is one sort key, applied in the order given, for example
			// "Id,Version desc" sorts by Id, then by Version descending.
			var statements = orderBy.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var statement in statements)
			{
				bool descending = false;
				// A blank part such as " " splits to no tokens, and tokens[0] then throws.
				var tokens = statement.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				// If the statement is in the format "propertyName Desc" then we will need to
				// do an OrderByDescending
				if (tokens.Length >= 2 && tokens[1].Equals("desc", StringComparison.OrdinalIgnoreCase))
					descending = true;

				// The first key needs OrderBy, later keys need ThenBy on the ordered result, so
				// the sort keeps the earlier keys as primary.
				if (@new == null)
					@new = ApplyOrdering(source, tokens[0], descending);
				else
					@new = ApplySubsequentOrdering(@new, tokens[0], descending);
			}

			// Falls back to the unsorted source when no statement produced an ordering.
			return @new ?? source;
		}

		private static IOrderedEnumerable<T> ApplyOrdering<T>(IEnumerable<T> source, string propertyName, bool descending)
		{
			// Determine the type of the property we're trying to sort by
			var type = typeof(T).GetProperty(propertyName).PropertyType;

			// Get the first OrderBy that we should be able to use in a LINQ sequence
			var method = typeof(OrderByParser).GetMethod("RunFirstOrderBy", BindingFlags.Static | BindingFlags.NonPublic);
			// The property type becomes TKey, so the compiled key selector returns the real type
			// and value types are not boxed for comparison.
			var genericMethod = method.MakeGenericMethod(typeof(T), type);

			// Invoke that generic method and pass in the source along with the first lambda we're expecting
			return (IOrderedEnumerable<T>)genericMethod.Invoke(null, new object[] { source, propertyName, descending });
		}

		private static IOrderedEnumerable<T> ApplySubsequentOrdering<T>(IOrderedEnumerable<T> source, string propertyName, bool descending)
		{
			// Determine the type of the property we're trying to sort by
			var type = typeof(T).GetProperty(propertyName).PropertyType;

			// Get the second OrderBy that we should be able to use in a LINQ sequence
			var method = typeof(OrderByParser).GetMethod("RunSubsequentOrderBy", BindingFlags.Static | BindingFlags.NonPublic);
			var genericMethod = method.MakeGenericMethod(typeof(T), type);

			// Run the second OrderBy on the existing sequence
			return (IOrderedEnumerable<T>)genericMethod.Invoke(null, new object[] { source, propertyName, descending });
		}

		private static IOrderedEnumerable<T> RunFirstOrderBy<T, TKey>(IEnumerable<T> source, string propertyName, bool descending)
		{
			var sourceParameter = Expression.Parameter(typeof(T));
			var propertyAccess = Expression.Property(sourceParameter, propertyName);
			// The property accessor is compiled once per sort key, not once per item.
			var lambda = Expression.Lambda<Func<T, TKey>>(propertyAccess, sourceParameter).Compile();

			// If the statement is FOO Desc, do an OrderByDescending; otherwise do an OrderBy
			return descending
				? source.OrderByDescending(lambda)
				: source.OrderBy(lambda);
		}

		private static IOrderedEnumerable<T> RunSubsequentOrderBy<T, TKey>(IOrderedEnumerable<T> source, string propertyName, bool descending)
		{
			var sourceParameter = Expression.Parameter(typeof(T));
			var propertyAccess = Expression.Property(sourceParameter, propertyName);
			var lambda = Expression.Lambda<Func<T, TKey>>(propertyAccess, sourceParameter).Compile();

			// If the statement is FOO Desc, do a ThenByDescending; otherwise do a ThenBy
			return descending
				? source.ThenByDescending(lambda)
				: source.ThenBy(lambda);
		}
	}
}
