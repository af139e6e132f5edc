/*
 * Resolves a bare name in a filter to that property's value on each filtered item.
 */
namespace Privobex.ProGet.WebApplication.OData.FilterExpressions
{
	internal sealed class PropertyFilterExpression : FilterExpression
	{
		public PropertyFilterExpression(string property)
		{
			this.PropertyName = property;
		}

		public string PropertyName { get; private set; }

		public override string ToString()
		{
			return this.PropertyName;
		}

		/// <summary>
		/// Reflection runs on every call against the context's runtime type; the name must match a
		/// public property exactly, case included.
		/// </summary>
		public override object Evaluate(object context)
		{
			// Get the property from the context
			return context.GetType().GetProperty(this.PropertyName).GetValue(context, null);
		}
	}
}
