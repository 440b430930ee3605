/*
 * Closed interval over comparable values, with a linear mapping from this interval onto another
 * and an ordering by width. Bounds are compared through IComparable, but width, slope and
 * intercept use dynamic arithmetic bound at run time, so a T lacking those operators throws at
 * that point. TransposeValueBetweenRanges builds on the slope and intercept methods, and CompareTo
 * drives Equals and the comparison operators.
 */
using System;
using System.Globalization;

namespace Pribero.Collections
{
    public class ReadOnlyRange<T> : IReadOnlyRange<T>
        where T : IComparable<T>, IComparable
    {
        /// <summary>
        /// Stores the bounds as given without ordering them; IsValid reports whether Minimum is at
        /// most Maximum.
        /// </summary>
        public ReadOnlyRange(T min, T max)
        {
            this.Minimum = min;
            this.Maximum = max;
        }
        public ReadOnlyRange(IReadOnlyRange<T> other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
            this.Minimum = other.Minimum;
            this.Maximum = other.Maximum;
        }
        public T SlopeBetweenRanges(IReadOnlyRange<T> other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
            // Other width over this width, so [0,10] to [0,100] gives 10; integer T truncates, so
            // [0,3] to [0,10] gives 3, and a zero width here divides by zero.
            return ((dynamic)other.Maximum - (dynamic)other.Minimum) / ((dynamic)this.Maximum - (dynamic)this.Minimum);
        }
        public T InterceptBetweenRanges(IReadOnlyRange<T> other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
            // Offset that sends this Maximum onto the other Maximum; [0,10] to [5,25] gives slope
            // 2 and intercept 25 - 20 = 5.
            return (dynamic)other.Maximum - (dynamic)((dynamic)this.SlopeBetweenRanges(other) * (dynamic)this.Maximum);
        }
        public T TransposeValueBetweenRanges(T value, IReadOnlyRange<T> other)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
            // Computes value * slope + intercept, so with [0,10] to [5,25] the value 4 becomes 13.
            return (dynamic)((dynamic)value * (dynamic)this.SlopeBetweenRanges(other)) + (dynamic)this.InterceptBetweenRanges(other);
        }
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "[{0}, {1}]", this.Minimum, this.Maximum);
        }
        public bool IsValid()
        {
            return this.Minimum.CompareTo(this.Maximum) <= 0;
        }
        public bool ContainsValue(T value)
        {
            // Both ends are inclusive, and an inverted range matches no value.
            return this.Minimum.CompareTo(value) <= 0 && value.CompareTo(this.Maximum) <= 0;
        }
        public bool ContainsRange(IReadOnlyRange<T> other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
            // Returns false if either range is inverted, even when its bounds would otherwise fall
            // inside.
            return this.IsValid() && other.IsValid() && this.ContainsValue(other.Minimum) && this.ContainsValue(other.Maximum);
        }
        public T Minimum
        {
            get;
            protected set;
        }
        public T Maximum
        {
            get;
            protected set;
        }
        public int CompareTo(IReadOnlyRange<T> other)
        {
            if (other == null)
            {
                // A null range sorts before every range.
                return 1;
            }
            T width1 = (dynamic)this.Maximum - (dynamic)this.Minimum;
            T width2 = (dynamic)other.Maximum - (dynamic)other.Minimum;
            // Orders by width first and then by Minimum, so [0,5] sorts after [10,12] because 5
            // exceeds 2.
            int result = width1.CompareTo(width2);
            if (result == 0)
            {
                result = this.Minimum.CompareTo(other.Minimum);
            }
            return result;
        }
        public bool Equals(IReadOnlyRange<T> other)
        {
            // Equal width and equal Minimum count as equal; null gives false because CompareTo
            // returns 1.
            return this.CompareTo(other) == 0;
        }
        public static bool operator <(ReadOnlyRange<T> left, IReadOnlyRange<T> right)
        {
            // A null left side is less than any non-null right side, matching how CompareTo places
            // null first.
            return left == null ? right != null : left.CompareTo(right) < 0;
        }
        public static bool operator <=(ReadOnlyRange<T> left, IReadOnlyRange<T> right)
        {
            return left == null || left.CompareTo(right) <= 0;
        }
        public static bool operator >(ReadOnlyRange<T> left, IReadOnlyRange<T> right)
        {
            return left != null && left.CompareTo(right) > 0;
        }
        public static bool operator >=(ReadOnlyRange<T> left, IReadOnlyRange<T> right)
        {
            // A null left side is at least the right side only when that side is also null.
            return left == null ? right == null : left.CompareTo(right) >= 0;
        }
        /// <summary>
        /// Leaves both bounds at default(T) so subclasses can assign them through the protected
        /// setters.
        /// </summary>
        protected ReadOnlyRange()
        {
        }
    }
}
