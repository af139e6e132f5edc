/*
 * Holds a constant from the filter text and returns it unchanged for any context; ToString
 * requotes strings and doubles inner quotes, e.g. O'Neil prints as 'O''Neil'.
 */
using System;

namespace Privobex.ProGet.WebApplication.OData.FilterExpressions
{
	internal sealed class LiteralFilterExpression<TValue> : FilterExpression
	{
		public LiteralFilterExpression(TValue value)
		{
			this.Value = value;
		}

		public TValue Value { get; private set; }

		public override object Evaluate(object context)
		{
			return this.Value;
		}

		public override string ToString()
		{
			if (typeof(TValue) == typeof(string))
				return string.Format("'{0}'", this.Value.ToString().Replace("'", "''"));
			else
				return this.Value.ToString();
		}
	}
}
