/*
 * Evaluates trees of filter expressions against a context object, with binary nodes for equality,
 * numeric comparison, boolean logic and arithmetic. A node's Evaluate evaluates both children
 * against the same context and passes the two results to that node's EvaluateBinary, so results
 * flow bottom-up through the tree. Comparison and logic nodes return booleans and turn a null or
 * unconvertible operand into false. Arithmetic nodes bind their operator at run time from the
 * operands' actual types. ToString renders the tree as fully parenthesised infix text.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;

namespace Privobex.ProGet.WebApplication.OData.FilterExpressions
{
    /// <summary>
    /// Base of every node in a filter tree; leaves and inner nodes alike produce a value from the
    /// same context.
    /// </summary>
    internal abstract class FilterExpression
    {
        /// <summary>
        /// Returns the node's value for the given context; binary nodes return a boxed bool or an
        /// arithmetic result.
        /// </summary>
        public abstract object Evaluate(object context);
    }
    internal abstract class BinaryFilterExpression : FilterExpression
    {
        /// <summary>
        /// Being private, this constructor can only be reached from the nested operator classes
        /// below, so no other type can derive from BinaryFilterExpression.
        /// </summary>
        private BinaryFilterExpression(FilterExpression left, FilterExpression right)
        {
            this.Left = left;
            this.Right = right;
        }

        /// <summary>
        /// Uses the runtime type, so a Ne instance reports "ne" even though it derives from Eq.
        /// </summary>
        public string Operator
        {
            get { return this.GetType().Name.ToLower(); }
        }
        public FilterExpression Left { get; private set; }
        public FilterExpression Right { get; private set; }

        /// <summary>
        /// Both operands are always evaluated, left first, before the operator runs, so And and Or
        /// do not short-circuit.
        /// </summary>
        public sealed override object Evaluate(object context)
        {
            var left = this.Left.Evaluate(context);
            var right = this.Right.Evaluate(context);
            return this.EvaluateBinary(left, right);
        }
        /// <summary>
        /// Receives already-evaluated operand values, not sub-expressions.
        /// </summary>
        protected abstract object EvaluateBinary(object left, object right);
        /// <summary>
        /// Each child's own ToString is used, so a nested tree prints as, for example, "((a eq 1)
        /// and (b gt 2))".
        /// </summary>
        public sealed override string ToString()
        {
            return string.Format("({0} {1} {2})", this.Left, this.Operator, this.Right);
        }

        /// <summary>
        /// Left unsealed because Ne reuses its comparison.
        /// </summary>
        public class Eq : BinaryFilterExpression
        {
            public Eq(FilterExpression left, FilterExpression right)
                : base(left, right)
            {
            }
            protected override object EvaluateBinary(object left, object right)
            {
                // object.Equals is true when both are null or when the boxed values have the same
                // type and value, so a boxed int 1 and a boxed long 1 compare unequal; every other
                // case returns false.
                if (object.Equals(left, right))
                    return true;
                else if ((left == null) || (right == null))
                    return false;
                else
                    return false;
            }
        }
        public sealed class Ne : Eq
        {
            public Ne(FilterExpression left, FilterExpression right)
                : base(left, right)
            {
            }
            protected override object EvaluateBinary(object left, object right)
            {
                // Inverts Eq, so null ne null is false and null ne 5 is true.
                return !((bool)base.EvaluateBinary(left, right));
            }
        }
        public sealed class Gt : BinaryFilterExpression
        {
            public Gt(FilterExpression left, FilterExpression right)
                : base(left, right)
            {
            }
            protected override object EvaluateBinary(object left, object right)
            {
                // A null on either side makes the comparison false rather than throwing.
                if ((left == null) || (right == null))
                    return false;
                try
                {
                    // Both sides are widened to decimal, so int 5 and double 2.5 compare as 5m >
                    // 2.5m, giving true.
                    return Convert.ToDecimal(left) > Convert.ToDecimal(right);
                }
                catch (InvalidCastException)
                {
                    // Raised for types with no decimal conversion, such as DateTime; the
                    // comparison is then false.
                    return false;
                }
            }
        }
        public sealed class Ge : BinaryFilterExpression
        {
            public Ge(FilterExpression left, FilterExpression right)
                : base(left, right)
            {
            }
            protected override object EvaluateBinary(object left, object right)
            {
                if ((left == null) || (right == null))
                    return false;
                try
                {
                    return Convert.ToDecimal(left) >= Convert.ToDecimal(right);
                }
                catch (InvalidCastException)
                {
                    return false;
                }
            }
        }
        public sealed class Lt : BinaryFilterExpression
        {
            public Lt(FilterExpression left, FilterExpression right)
                : base(left, right)
            {
            }
            protected override object EvaluateBinary(object left, object right)
            {
                if ((left == null) || (right == null))
                    return false;
                try
                {
                    return Convert.ToDecimal(left) < Convert.ToDecimal(right);
                }
                catch (InvalidCastException)
                {
                    return false;
                }
            }
        }
        public sealed class Le : BinaryFilterExpression
        {
            public Le(FilterExpression left, FilterExpression right)
                : base(left, right)
            {
            }
            protected override object EvaluateBinary(object left, object right)
            {
                if ((left == null) || (right == null))
                    return false;
                try
                {
                    return Convert.ToDecimal(left) <= Convert.ToDecimal(right);
                }
                catch (InvalidCastException)
                {
                    return false;
                }
            }
        }
        public sealed class And : BinaryFilterExpression
        {
            public And(FilterExpression left, FilterExpression right)
                : base(left, right)
            {
            }
            protected override object EvaluateBinary(object left, object right)
            {
                if ((left == null) || (right == null))
                    return false;
                try
                {
                    // Convert.ToBoolean treats nonzero numbers as true and parses strings such as
                    // "True".
                    return Convert.ToBoolean(left) && Convert.ToBoolean(right);
                }
                catch (InvalidCastException)
                {
                    return false;
                }
            }
        }
        public sealed class Or : BinaryFilterExpression
        {
            public Or(FilterExpression left, FilterExpression right)
                : base(left, right)
            {
            }
            protected override object EvaluateBinary(object left, object right)
            {
                // A null operand gives false even when the other side is true, so null or true
                // evaluates to false.
                if ((left == null) || (right == null))
                    return false;
                try
                {
                    return Convert.ToBoolean(left) || Convert.ToBoolean(right);
                }
                catch (InvalidCastException)
                {
                    return false;
                }
            }
        }
        public sealed class Add : BinaryFilterExpression
        {
            public Add(FilterExpression left, FilterExpression right)
                : base(left, right)
            {
            }

            protected override object EvaluateBinary(object left, object right)
            {
                // A null operand yields the boolean false, not a number.
                if ((left == null) || (right == null))
                    return false;

                // The dynamic casts choose the + operator from the runtime types: 2 + 3 gives int
                // 5, int plus double gives a double, and two strings concatenate. Unsupported
                // pairs throw a RuntimeBinderException.
                return (dynamic)left + (dynamic)right;
            }
        }
        public sealed class Sub : BinaryFilterExpression
        {
            public Sub(FilterExpression left, FilterExpression right)
                : base(left, right)
            {
            }

            protected override object EvaluateBinary(object left, object right)
            {
                if ((left == null) || (right == null))
                    return false;

                // Subtraction is bound at run time just as in Add, so the result type follows the
                // operand types.
                return (dynamic)left - (dynamic)right;
            }
        }
        public sealed class Mul : BinaryFilterExpression
        {
            public Mul(FilterExpression left, FilterExpression right)
                : base(left, right)
            {
            }

            protected override object EvaluateBinary(object left, object right)
            {
                if ((left == null) || (right == null))
                    return false;

                // With two ints, a product that overflows wraps in an unchecked context instead of
                // widening.
                return (dynamic)left * (dynamic)right;
            }
        }
        public sealed class Div : BinaryFilterExpression
        {
            public Div(FilterExpression left, FilterExpression right)
                : base(left, right)
            {
            }

            protected override object EvaluateBinary(object left, object right)
            {
                if ((left == null) || (right == null))
                    return false;

                // Two ints give integer division, so 7 / 2 is 3, and an integer divisor of zero
                // throws DivideByZeroException.
                return (dynamic)left / (dynamic)right;
            }
        }
        public sealed class Mod : BinaryFilterExpression
        {
            public Mod(FilterExpression left, FilterExpression right)
                : base(left, right)
            {
            }

            protected override object EvaluateBinary(object left, object right)
            {
                if ((left == null) || (right == null))
                    return false;

                // Takes the sign of the left operand: 7 % 2 is 1 and -7 % 2 is -1.
                return (dynamic)left % (dynamic)right;
            }
        }
    }
}
