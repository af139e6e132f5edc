/*
 * Wraps one operand, evaluates it first and passes its value to EvaluateUnary; Not, defined here,
 * is what ExpressionBuilder builds for the keyword not.
 */
using System;

namespace Privobex.ProGet.WebApplication.OData.FilterExpressions
{
	internal abstract class UnaryFilterExpression : FilterExpression
	{
		protected UnaryFilterExpression(FilterExpression expression)
		{
			this.Expression = expression;
		}

		public string Operator
		{
			get { return GetType().Name.ToLower(); }
		}

		public FilterExpression Expression { get; private set; }

		public sealed override object Evaluate(object context)
		{
			var expressionValue = this.Expression.Evaluate(context);
			return this.EvaluateUnary(expressionValue);
		}

		protected abstract object EvaluateUnary(object operand);

		public sealed override string ToString()
		{
			// Always parenthesized, e.g. (not x), so the grouping survives reparsing.
			return string.Format("({0} {1})", this.Operator, this.Expression);
		}

		public sealed class Not : UnaryFilterExpression
		{
			public Not(FilterExpression expression)
				: base(expression)
			{
			}

			protected override object EvaluateUnary(object operand)
			{
				// A null operand stays null, and FilterParser drops any item whose result is not
				// true.
				if (operand == null)
					return null;

				return !Convert.ToBoolean(operand);
			}
		}
	}
}
