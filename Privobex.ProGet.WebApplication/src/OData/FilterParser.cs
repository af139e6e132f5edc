/*
 * Filters a sequence with an OData-style filter string: blank filters return the source as is,
 * otherwise the text is parsed once and each item is kept only when the tree evaluates to boxed
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Privobex.ProGet.WebApplication.OData.FilterExpressions;

namespace Privobex.ProGet.WebApplication.OData
{
	internal static class FilterParser
	{
		public static IEnumerable<T> ApplyODataFilter<T>(this IEnumerable<T> source, string filter)
		{
			if (source == null)
				throw new ArgumentNullException("source");

			if (string.IsNullOrWhiteSpace(filter))
				return source;

			var expression = ExpressionBuilder.Parse(filter);

			return from i in source
				   where object.Equals(expression.Evaluate(i), true)
				   select i;
		}
	}
}
