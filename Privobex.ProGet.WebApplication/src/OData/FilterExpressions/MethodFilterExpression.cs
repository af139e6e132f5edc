/*
 * Defines the function calls a parsed filter can contain, as one abstract base plus a nested
 * sealed class per function. ExpressionBuilder.ParseMethod picks the nested class whose name
 * matches the call, ignoring case, and builds it through its constructor that takes the parsed
 * argument expressions. At evaluation the base evaluates every argument against the same context
 * object, in call order, and hands the values to the subclass's EvaluateMethod. String functions
 * treat a null argument as the empty string, and date functions convert with Convert.ToDateTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ProGet.WebApplication.OData.FilterExpressions
{
	internal abstract class MethodFilterExpression : FilterExpression
	{
		/// <summary>
		/// The arguments are copied into a new list before being wrapped read-only, so later
		/// changes to the caller's list, such as the one ParseMethod fills, do not reach this
		/// expression.
		/// </summary>
		protected MethodFilterExpression(IEnumerable<FilterExpression> parameters)
		{
			this.Parameters = new List<FilterExpression>(parameters).AsReadOnly();
		}

		/// <summary>
		/// Lowercased class name, e.g. SubstringOf gives substringof; ToString uses it so the
		/// printed call matches the case-insensitive lookup in ParseMethod.
		/// </summary>
		public string MethodName
		{
			get { return GetType().Name.ToLower(); }
		}

		public IList<FilterExpression> Parameters { get; private set; }

		/// <summary>
		/// Sealed so every subclass receives plain values: all arguments are evaluated before
		/// EvaluateMethod runs, including when the subclass then throws for a wrong argument count.
		/// </summary>
		public sealed override object Evaluate(object context)
		{
			var evaluatedParameters = new List<object>();
			foreach (var param in this.Parameters)
				evaluatedParameters.Add(param.Evaluate(context));

			return this.EvaluateMethod(evaluatedParameters);
		}

		/// <summary>
		/// Receives the evaluated arguments in call order; each implementation checks the count
		/// itself and throws ArgumentException on a mismatch.
		/// </summary>
		protected abstract object EvaluateMethod(IList<object> parameters);

		/// <summary>
		/// Prints the call in filter syntax, e.g. substringof('a', Name), with each argument
		/// rendered by its own ToString.
		/// </summary>
		public sealed override string ToString()
		{
			return string.Format(
				"{0}({1})",
				MethodName,
				string.Join(", ", this.Parameters)
			);
		}

		#region Built-In Methods
		public sealed class SubstringOf : MethodFilterExpression
		{
			public SubstringOf(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 2)
					throw new ArgumentException("Function 'substringof' requires two parameters.");

				// A null argument becomes the empty string, so substringof(null, x) is true for
				// any x.
				var str1 = (parameters[0] ?? "").ToString();
				var str2 = (parameters[1] ?? "").ToString();

				// True when the second argument contains the first, e.g. substringof('ob', 'Bob')
				// is true; string.Contains compares ordinally and case-sensitively.
				return str2.Contains(str1);
			}
		}
		public sealed class EndsWith : MethodFilterExpression
		{
			public EndsWith(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 2)
					throw new ArgumentException("Function 'endswith' requires two parameters.");

				var str1 = (parameters[0] ?? "").ToString();
				var str2 = (parameters[1] ?? "").ToString();

				// True when the first argument ends with the second; string.EndsWith(string)
				// compares using the current culture.
				return str1.EndsWith(str2);
			}
		}
		public sealed class StartsWith : MethodFilterExpression
		{
			public StartsWith(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 2)
					throw new ArgumentException("Function 'startswith' requires two parameters.");

				var str1 = (parameters[0] ?? "").ToString();
				var str2 = (parameters[1] ?? "").ToString();

				// True when the first argument begins with the second, under the current culture's
				// comparison.
				return str1.StartsWith(str2);
			}
		}
		public sealed class Length : MethodFilterExpression
		{
			public Length(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 1)
					throw new ArgumentException("Function 'length' requires one parameter.");

				var str = (parameters[0] ?? "").ToString();

				// A null argument yields 0.
				return str.Length;
			}
		}
		public sealed class IndexOf : MethodFilterExpression
		{
			public IndexOf(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 2)
					throw new ArgumentException("Function 'indexof' requires two parameters.");

				var str1 = (parameters[0] ?? "").ToString();
				var str2 = (parameters[1] ?? "").ToString();

				// Zero-based position of the second argument in the first, or -1 when it is
				// absent, e.g. indexof('abc', 'c') is 2.
				return str1.IndexOf(str2);
			}
		}
		public sealed class Replace : MethodFilterExpression
		{
			public Replace(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 3)
					throw new ArgumentException("Function 'replace' requires three parameters.");

				var str1 = (parameters[0] ?? "").ToString();
				var str2 = (parameters[1] ?? "").ToString();
				var str3 = (parameters[2] ?? "").ToString();

				// Replaces every occurrence of the second argument in the first with the third; an
				// empty or null second argument becomes "", for which string.Replace throws
				// ArgumentException.
				return str1.Replace(str2, str3);
			}
		}

		public sealed class Substring : MethodFilterExpression
		{
			public Substring(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 2 && parameters.Count != 3)
					throw new ArgumentException("Function 'substring' requires two or three parameters.");

				var str = (parameters[0] ?? "").ToString();
				// Convert.ToInt32 turns null into 0 and accepts the int, long and decimal literals
				// ParseLiteral produces, rounding a decimal to a whole number.
				var index = Convert.ToInt32(parameters[1]);

				// With two arguments the rest of the string from index is returned, e.g.
				// substring('hello', 1) is 'ello'; an index past the length throws
				// ArgumentOutOfRangeException.
				if (parameters.Count == 2)
					return str.Substring(index);
				else
				{
					var len = Convert.ToInt32(parameters[2]);
					// With a length, e.g. substring('hello', 1, 3) is 'ell'; a range that runs
					// past the end throws ArgumentOutOfRangeException.
					return str.Substring(index, len);
				}
			}
		}
		public sealed class ToLower : MethodFilterExpression
		{
			public ToLower(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 1)
					throw new ArgumentException("Function 'tolower' requires one parameter.");

				var str = (parameters[0] ?? "").ToString();

				// Lowercases by the current culture's casing rules.
				return str.ToLower();
			}
		}
		public sealed class ToUpper : MethodFilterExpression
		{
			public ToUpper(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 1)
					throw new ArgumentException("Function 'toupper' requires one parameter.");

				var str = (parameters[0] ?? "").ToString();

				// Uppercases by the current culture's casing rules.
				return str.ToUpper();
			}
		}

		public sealed class Trim : MethodFilterExpression
		{
			public Trim(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 1)
					throw new ArgumentException("Function 'trim' requires one parameter.");

				var str = (parameters[0] ?? "").ToString();

				// Removes leading and trailing white space; null gives the empty string.
				return str.Trim();
			}
		}

		public sealed class Concat : MethodFilterExpression
		{
			public Concat(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 2)
					throw new ArgumentException("Function 'concat' requires two parameters.");

				var str1 = (parameters[0] ?? "").ToString();
				var str2 = (parameters[1] ?? "").ToString();

				// Null arguments add nothing, so concat(null, 'a') is 'a'.
				return str1 + str2;
			}
		}

		public sealed class Day : MethodFilterExpression
		{
			public Day(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 1)
					throw new ArgumentException("Function 'day' requires one parameter.");

				// Convert.ToDateTime returns DateTime.MinValue for null, so day(null) is 1; a
				// string argument is parsed with the current culture.
				var date = Convert.ToDateTime(parameters[0]);
				return date.Day;
			}
		}
		public sealed class Hour : MethodFilterExpression
		{
			public Hour(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 1)
					throw new ArgumentException("Function 'hour' requires one parameter.");

				var date = Convert.ToDateTime(parameters[0]);
				// hour(null) yields 0, from DateTime.MinValue.
				return date.Hour;
			}
		}
		public sealed class Minute : MethodFilterExpression
		{
			public Minute(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 1)
					throw new ArgumentException("Function 'minute' requires one parameter.");

				var date = Convert.ToDateTime(parameters[0]);
				return date.Minute;
			}
		}
		public sealed class Month : MethodFilterExpression
		{
			public Month(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 1)
					throw new ArgumentException("Function 'month' requires one parameter.");

				var date = Convert.ToDateTime(parameters[0]);
				// month(null) yields 1, from DateTime.MinValue.
				return date.Month;
			}
		}
		public sealed class Second : MethodFilterExpression
		{
			public Second(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 1)
					throw new ArgumentException("Function 'second' requires one parameter.");

				var date = Convert.ToDateTime(parameters[0]);
				return date.Second;
			}
		}
		public sealed class Year : MethodFilterExpression
		{
			public Year(IEnumerable<FilterExpression> parameters)
				: base(parameters)
			{ }

			protected override object EvaluateMethod(IList<object> parameters)
			{
				if (parameters.Count != 1)
					throw new ArgumentException("Function 'year' requires one parameter.");

				var date = Convert.ToDateTime(parameters[0]);
				// year(null) yields 1, from DateTime.MinValue.
				return date.Year;
			}
		}
		#endregion
	}
}
