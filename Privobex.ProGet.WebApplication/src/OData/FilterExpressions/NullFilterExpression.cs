/*
 * Stands for the filter literal null, evaluating to null for any context.
 */
namespace Privobex.ProGet.WebApplication.OData.FilterExpressions
{
	internal sealed class NullFilterExpression : FilterExpression
	{
		public NullFilterExpression()
		{ }

		public override object Evaluate(object context)
		{
			return null;
		}

		public override string ToString()
		{
			return "null";
		}
	}
}
