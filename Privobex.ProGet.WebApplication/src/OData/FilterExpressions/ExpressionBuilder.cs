using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.ProGet.WebApplication.OData.FilterExpressions;

namespace Privobex.ProGet.WebApplication.OData.FilterExpressions
{
	internal sealed class ExpressionBuilder
	{
		public static FilterExpression Parse(string filter)
		{
			var queue = new Queue<Token>(Token.Tokenize(filter));
			return BuildExpression(queue);
		}

		/// <summary>
		/// An operators without an operand is actually a control structure:
		///   ( = left parenthesis
		///   ) = right parenthesis
		///   , = parameter seperator
		/// 
		/// https://en.wikipedia.org/wiki/Shunting-yard_algorithm
		/// </summary>
		private static FilterExpression BuildExpression(Queue<Token> tokens)
		{
			var expr = new Stack<FilterExpression>();
			var opr = new Stack<string>();

			var popOperator = new Action(() =>
			{
				string op = opr.Pop();
				FilterExpression right;

				if (BinaryOperators.Contains(op))
				{
					right = expr.Pop();
					FilterExpression left = expr.Pop();

					expr.Push(CreateBinaryOperatorExpression(op, left, right));
				}
				else
				{
					// Must be unary operator (like 'not')
					right = expr.Pop();

					expr.Push(CreateUnaryOperatorExpression(op, right));
				}
			});

			while (tokens.Count > 0)
			{
				Token token = tokens.Dequeue();
				if (token.IsLiteral)
				{
					expr.Push(ParseLiteral(token.Value));
				}
				else if (token.Value == ")")
				{
					// Pops every operator back to the matching "(" and then discards the "("
					// itself; a ")" with no "(" before it empties the stack and Peek throws.
					while (opr.Peek() != "(")
						popOperator();
					opr.Pop();
				}
				else if (token.Value == "(")
				{
					opr.Push(token.Value);
				}
				else if (BinaryOperators.Contains(token.Value) || token.Value == "not")
				{
					// Lower number means tighter binding here, so operators already on the stack
					// with an equal or smaller number are reduced first, which makes
					// equal-precedence chains left-associative.
					while (opr.Count > 0 && opr.Peek() != "(" && GetPrecedence(opr.Peek()) <= GetPrecedence(token.Value))
						popOperator();

					opr.Push(token.Value);
				}
				else
				{
					// Either property or user-defined method call
					if (tokens.Count > 0 && tokens.Peek().Value == "(")
					{
						// Method call
						expr.Push(ParseMethod(token.Value, tokens));
					}
					else
					{
						// Property
						expr.Push(new PropertyFilterExpression(token.Value));
					}
				}
			}

			// Any "(" still on the stack at this point reaches GetPrecedence through popOperator
			// and throws.
			while (opr.Count > 0)
				popOperator();

			// Anything other than exactly one expression left over means operands and operators
			// did not pair up, for example "a b" or an empty filter.
			if (expr.Count != 1)
				throw new InvalidOperationException();
			return expr.Pop();
		}

		private static FilterExpression CreateUnaryOperatorExpression(string op, FilterExpression operand)
		{
			switch (op)
			{
				case "not":
					return new UnaryFilterExpression.Not(operand);
				default:
					throw new ArgumentException("Unknown unary operator.");
			}
		}

		private static readonly HashSet<string> BinaryOperators = new HashSet<string>
    {
        "eq", "ne", "gt", "ge", "lt", "le",
        "and", "or",
        "add", "sub", "mul", "div", "mod"
    };
		/// <summary>
		/// Operator names map to the nested types of BinaryFilterExpression by case-insensitive
		/// name, so a new operator needs both a nested type and an entry in BinaryOperators.
		/// </summary>
		private static FilterExpression CreateBinaryOperatorExpression(string op, FilterExpression left, FilterExpression right)
		{
			Type type = typeof(BinaryFilterExpression).GetNestedTypes().Where(t => t.Name.Equals(op, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
			if (type == null)
				throw new ArgumentException("Unknown binary operator.");

			return (FilterExpression)Activator.CreateInstance(type, left, right);
		}

		private static FilterExpression ParseMethod(string methodName, Queue<Token> tokens)
		{
			// Read the opening parenthesis
			tokens.Dequeue();

			var parameters = new List<FilterExpression>();
			var paramTokens = new Queue<Token>();

			// Read the parameters
			Token token = tokens.Dequeue();
			// depth counts unmatched "(" inside the argument list; only a "," or ")" seen at depth
			// 1 belongs to this call.
			for (int depth = 1; true; token = tokens.Dequeue())
			{
				// If this token is an opening parenthese we need to track the depth
				// This ensures that we can successfuly parse nested method calls
				// Since we need to keep these tokens to pass them down later we increment before we add the token
				if (token.Value == "(")
				{
					depth++;
					paramTokens.Enqueue(token);
				}
				else if (depth == 1 && token.Value == ",")
				{
					// We're at the top level of this method and we hit a parameter seperator
					// Parse the parameter and then we clear the tokens to start the next one
					parameters.Add(BuildExpression(paramTokens));
					// BuildExpression has already dequeued every token, so Clear only restates the
					// empty queue for the next argument.
					paramTokens.Clear();
				}
				else if (depth == 1 && (token.Value == ")"))
				{
					// We hit end of the parameters of this method. Parse the last paramter seperately and end the loop.
					parameters.Add(BuildExpression(paramTokens));
					break;
				}
				// If this token is a closing parenthese we need to track the depth
				// This ensures that we properly match up the method closing parenthesis
				// Since we need to keep these tokens to pass them down later we decrement after we add the token
				else if (token.Value == ")")
				{
					depth--;
					paramTokens.Enqueue(token);
				}
				else
				{
					// We're just dealing with a token inside this method or one of its nested methods. Just add it to the queue.
					paramTokens.Enqueue(token);
				}
			}

			// Method names resolve by case-insensitive match against nested types of
			// MethodFilterExpression, so "SubstringOf" and "substringof" find the same class.
			Type type = typeof(MethodFilterExpression).GetNestedTypes().Where(t => t.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
			if (type == null)
				throw new ArgumentException("Unknown method.");

			return (FilterExpression)Activator.CreateInstance(type, parameters);
		}

		private static FilterExpression ParseLiteral(string value)
		{
			// Is a string
			if (value.StartsWith("'"))
				return new LiteralFilterExpression<string>(value.Substring(1, value.Length - 2).Replace("''", "'"));
			// Is a null
			else if (string.Equals(value, "null", StringComparison.OrdinalIgnoreCase))
				return new NullFilterExpression();

			// Try to parse int
			int @int;
			// Order matters: int is tried before long and decimal so small whole numbers stay int,
			// for example 5 is int and 5000000000 is long.
			if (int.TryParse(value, out @int))
				return new LiteralFilterExpression<int>(@int);

			// Try to parse long
			long @long;
			if (long.TryParse(value, out @long))
				return new LiteralFilterExpression<long>(@long);

			// Try to parse decimal
			decimal @decimal;
			if (decimal.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out @decimal))
				return new LiteralFilterExpression<decimal>(@decimal);

			// Try to parse boolean
			bool @bool;
			if (bool.TryParse(value, out @bool))
				return new LiteralFilterExpression<bool>(@bool);

			// Returning null here pushes a null expression onto the stack, and evaluating it later
			// fails.
			return null;
		}

		private static int GetPrecedence(string op)
		{
			// "or" gets the largest number, so it binds loosest, then "and", then the comparisons;
			// mod gets the smallest, so it binds tightest.
			switch (op)
			{
				case "eq":
				case "ne":
				case "gt":
				case "ge":
				case "lt":
				case "le":
					return 9;
				case "and":
					return 10;
				case "or":
					return 11;
				case "not":
					return 8;
				case "add":
				case "sub":
					return 7;
				case "mul":
				case "div":
					return 6;
				case "mod":
					return 5;
				default:
					throw new ArgumentException();
			}
		}

		private sealed class Token
		{
			/// <summary>
			/// Numbers may start with a dot, such as ".5", but carry no sign; a leading "-" is not
			/// matched by any literal pattern.
			/// </summary>
			private static readonly Regex NumericRegex = new Regex(@"^\d*\.?\d+", RegexOptions.Compiled);
			private static readonly Regex StringRegex = new Regex(@"^'(''|[^'])*'", RegexOptions.Compiled);
			private static readonly Regex BooleanRegex = new Regex(@"^(true|false)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
			private static readonly Regex SymbolRegex = new Regex(@"^\w+\b", RegexOptions.Compiled);

			private Token()
			{
			}

			public string Value { get; private set; }
			public bool IsLiteral { get; private set; }

			public static IEnumerable<Token> Tokenize(string expression)
			{
				string str = expression.Trim();
				// Each branch consumes the matched text and trims, so every pass shortens the
				// string until it is empty.
				while (str != "")
				{
					// Parse a literal
					var match = NumericRegex.Match(str);
					if (!match.Success)
						match = StringRegex.Match(str);
					if (!match.Success)
						match = BooleanRegex.Match(str);

					if (match.Success)
					{
						string literal = match.Value;
						str = str.Substring(literal.Length).Trim();

						yield return new Token()
						{
							IsLiteral = true,
							Value = literal
						};
					}
					// Operator or control structure?
					else if (str.IndexOfAny(new[] { '(', ')', ',' }) == 0)
					{
						// Only "(", ")" and "," are single-character tokens; other punctuation
						// falls through to SymbolRegex and fails there.
						string opr = str[0].ToString();
						str = str.Substring(1).Trim();

						yield return new Token()
						{
							Value = opr
						};
					}
					// Has to be some sort of symbol that is either a property name, method name or contains a logical operator (eq/ne/gt/ge/lt/le)
					else
					{
						match = SymbolRegex.Match(str);
						if (!match.Success)
							throw new InvalidDataException("Could not parse " + str);

						string symbol = match.Value;
						str = str.Substring(symbol.Length).Trim();

						yield return new Token()
						{
							Value = symbol,
							IsLiteral = symbol.Equals("null", StringComparison.OrdinalIgnoreCase)
						};
					}
				}
			}

			public override string ToString()
			{
				return Value;
			}
		}
	}
}
