/*
 * Models a closed interval [Minimum, Maximum] over a comparable T. It offers inclusive containment
 * tests and a linear map that carries a value from this range into another. Ranges are ordered by
 * width, then by minimum. Arithmetic goes through dynamic, so T's operators are bound at runtime.
 * Nothing keeps Minimum <= Maximum; IsValid only reports it.
 */
using System;

namespace Pribero.Collections
{
    public class Range<T> :
        IRange<T>,
        IReadOnlyRange<T>,
        IComparable<IReadOnlyRange<T>>,
        IEquatable<IReadOnlyRange<T>>
        where T : IComparable<T>, IComparable
    {
        /// <summary>
        /// Bounds stay default(T), so for numeric T this is [0, 0].
        /// </summary>
        public Range()
        {
        }

        public Range(T min, T max)
        {
            Minimum = min;
            Maximum = max;
        }

        public Range(IReadOnlyRange<T> other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other));
            Minimum = other.Minimum;
            Maximum = other.Maximum;
        }

        /// <summary>
        /// If there is one value in one range, what is the appropriate value in another range?
        /// </summary>
        /// <param name="other">The range to check against</param>
        /// <returns>Returns how different the two ranges are</returns>
        public T SlopeBetweenRanges(IReadOnlyRange<T> other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other));
            // Slope is other's width over this width, e.g. [0,10] to [0,100] gives 100/10 = 10;
            // with integer T a zero-width range here throws DivideByZeroException.
            return checked((T)(((dynamic)other.Maximum - (dynamic)other.Minimum) / ((dynamic)Maximum - (dynamic)Minimum)));
        }

        /// <summary>
        /// If there is one value in one range, what is the appropriate value in another range?
        /// </summary>
        /// <param name="other">The range to check against</param>
        /// <returns>Returns the offset between the two ranges</returns>
        /// <remarks>
        /// This is the 'b' in 'y = mx + b'
        /// </remarks>
        public T InterceptBetweenRanges(IReadOnlyRange<T> other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other));
            // Anchors the line at the two maxima: 100 - 10*10 = 0 for the example above.
            return checked((T)((dynamic)other.Maximum - SlopeBetweenRanges(other) * (dynamic)Maximum));
        }

        public T TransposeValueBetweenRanges(T value, IReadOnlyRange<T> other)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            if (other == null)
                throw new ArgumentNullException(nameof(other));
            // Maps through y = m*x + b, so 5 in [0,10] becomes 5*10 + 0 = 50 in [0,100].
            return checked((T)((dynamic)value * SlopeBetweenRanges(other) + InterceptBetweenRanges(other)));
        }

        #region Reporting and Validation

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0}, {1}]", Minimum, Maximum);
        }

        public bool IsValid()
        {
            // Equal bounds count as valid, so a single-point range is allowed.
            return Minimum.CompareTo(Maximum) <= 0;
        }

        public bool ContainsValue(T value)
        {
            // Both ends are inclusive.
            return Minimum.CompareTo(value) <= 0 && value.CompareTo(Maximum) <= 0;
        }

        public bool ContainsRange(IReadOnlyRange<T> other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other));
            // An invalid range on either side never contains or is contained.
            if (IsValid() && other.IsValid())
                return ContainsValue(other.Minimum) && ContainsValue(other.Maximum);
            return false;
        }

        #endregion

        #region General

        public T Minimum { get; set; }

        public T Maximum { get; set; }

        #endregion

        #region Comparison

        /// <summary>
        /// A null range sorts before any range.
        /// </summary>
        public int CompareTo(IReadOnlyRange<T> other)
        {
            if (other == null)
                return 1;
            // Width is the primary key, e.g. [0,5] ranks above [10,12] because 5 > 2.
            var diff = checked((T)((dynamic)Maximum - (dynamic)Minimum));
            var otherDiff = checked((T)((dynamic)other.Maximum - (dynamic)other.Minimum));
            var result = diff.CompareTo(otherDiff);
            if (result == 0)
                result = Minimum.CompareTo(other.Minimum);
            return result;
        }

        public bool Equals(IReadOnlyRange<T> other)
        {
            // Two ranges are equal exactly when both bounds match under CompareTo.
            return CompareTo(other) == 0;
        }

        public static bool
            operator <(Range<T> left, IReadOnlyRange<T> right)
        {
            // A null left side is less than any non-null right side and not less than null.
            return left != null ? left.CompareTo(right) < 0 : right == null ? false : true;
        }

        public static bool operator <=(Range<T> left, IReadOnlyRange<T> right)
        {
            return left != null ? left.CompareTo(right) <= 0 : true;
        }

        public static bool operator >(Range<T> left, IReadOnlyRange<T> right)
        {
            return left != null && left.CompareTo(right) > 0;
        }

        public static bool operator >=(Range<T> left, IReadOnlyRange<T> right)
        {
            // A null left side is greater than or equal only to another null.
            return left != null ? left.CompareTo(right) >= 0 : right == null ? true : false;
        }

        #endregion
    }
}
