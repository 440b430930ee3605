/*
 * Exercises the range and indexer-property collection types through their public behaviour alone.
 * Ranges contain values and other ranges inclusively, and they order by width before minimum, with
 * null handled in the comparison operators. A value can be carried linearly from one range to
 * another. An indexer property wraps a list, and its null getter, setter or count delegate falls
 * back to the list itself. Each fact builds its own values, so the facts share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pribero.Collections;
using Xunit;

namespace Pribero.Tests
{
    public class CollectionsTests
    {
        [Fact]
        public void RangeContainmentIsInclusiveAndRejectsInvertedRanges()
        {
            // Both ends count as inside, so 4 and 2232 are contained while 3 and 2233 are not.
            var range = new ReadOnlyRange<int>(4, 2232);
            Assert.True(range.ContainsValue(4));
            Assert.True(range.ContainsValue(2232));
            Assert.False(range.ContainsValue(3));
            Assert.False(range.ContainsValue(2233));
            Assert.True(range.ContainsRange(new ReadOnlyRange<int>(4, 4)));
            // 0..10 overlaps 4..2232 but starts below 4, so it is not contained.
            Assert.False(range.ContainsRange(new ReadOnlyRange<int>(0, 10)));
            // An inverted range such as (100, 10) is never contained, and an inverted container
            // contains nothing and reports itself invalid.
            Assert.False(range.ContainsRange(new ReadOnlyRange<int>(100, 10)));
            Assert.False(new Range<int>(10, 5).ContainsRange(new Range<int>(6, 7)));
            Assert.False(new Range<int>(10, 5).IsValid());
            Assert.Throws<ArgumentNullException>(() => range.ContainsRange(null));
            Assert.Throws<ArgumentNullException>(() => new Range<int>(0, 1).ContainsRange(null));
        }

        [Fact]
        public void RangesOrderByWidthThenMinimumAndEqualityFollowsTheOrder()
        {
            // Width decides first: 5..6 has width 1 and sorts below 0..10 with width 10, despite
            // its larger minimum.
            Assert.True(new Range<int>(5, 6) < new Range<int>(0, 10));
            // The widths tie at 2, so the minimums 0 and 1 decide, and this holds across Range and
            // ReadOnlyRange.
            Assert.True(new Range<int>(0, 2) < new ReadOnlyRange<int>(1, 3));
            Assert.True(new ReadOnlyRange<int>(1, 3) > new Range<int>(0, 2));
            Assert.True(new Range<int>(1, 3).Equals(new ReadOnlyRange<int>(1, 3)));
            Assert.False(new ReadOnlyRange<int>(1, 3).Equals(new ReadOnlyRange<int>(1, 4)));
            Assert.Equal(1, new ReadOnlyRange<int>(0, 1).CompareTo(null));
            Range<int> none = null;
            ReadOnlyRange<int> noneReadOnly = null;
            // A null operand sorts below any range, while null compared with null is equal: < is
            // false and >= is true.
            Assert.True(none < new Range<int>(0, 1));
            Assert.False(none < null);
            Assert.True(noneReadOnly < new Range<int>(0, 1));
            Assert.True(noneReadOnly >= null);
            Assert.False(noneReadOnly > new Range<int>(0, 1));
        }

        [Fact]
        public void RangesTransposeValuesLinearly()
        {
            var volts = new ReadOnlyRange<double>(-10, 10);
            var counts = new Range<double>(-32768, 32767);
            // -0.5 is the midpoint of -32768..32767, since (-32768 + 32767) / 2 = -0.5, so it maps
            // to the midpoint of -10..10, which is 0.
            Assert.Equal(10, counts.TransposeValueBetweenRanges(32767, volts), 6);
            Assert.Equal(-32768, volts.TransposeValueBetweenRanges(-10, counts), 6);
            Assert.Equal(0, counts.TransposeValueBetweenRanges(-0.5, volts), 3);
            // 5 sits halfway along 0..10, so it lands halfway along 100..200, which is 150.
            Assert.Equal(150, new Range<int>(0, 10).TransposeValueBetweenRanges(5, new ReadOnlyRange<int>(100, 200)));
            Assert.Equal(150, new ReadOnlyRange<int>(0, 10).TransposeValueBetweenRanges(5, new ReadOnlyRange<int>(100, 200)));
            Assert.Throws<ArgumentNullException>(() => volts.SlopeBetweenRanges(null));
        }

        [Fact]
        public void IndexerPropertyRunsItsDelegatesAndFallsBackToTheList()
        {
            // As the devices build ClockDivisors: a setter that rounds to whole divisors.
            IIndexerProperty<double> divisors = new IndexerProperty<double>(
                new List<double> { 2232 },
                null,
                (source, index, value) => source[index] = Math.Round(value, MidpointRounding.AwayFromZero),
                null);
            // The setter delegate rounds 2.5 away from zero to 3 before storing it, and the null
            // count delegate leaves Count at the list's count of 1.
            divisors[0] = 2.5;
            Assert.Equal(3, divisors[0]);
            Assert.Equal(1, divisors.Count);

            var list = new List<int> { 1, 2, 3 };
            // The count delegate reports one less than the list holds, so enumeration yields only
            // the first two elements, doubled. The null setter writes straight into the list.
            var doubled = new IndexerProperty<int>(list, (source, index) => source[index] * 2, null, source => source.Count - 1);
            Assert.Equal(new[] { 2, 4 }, doubled.ToArray());
            doubled[2] = 9;
            Assert.Equal(9, list[2]);
            // The parameterless constructor wraps an empty list, so index 0 is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => new IndexerProperty<int>()[0]);

            // With a null getter the list is read directly, and the count delegate limits
            // enumeration to the first element.
            var readOnly = new ReadOnlyIndexerProperty<int>(list, null, source => 1);
            Assert.Equal(new[] { 1 }, readOnly.ToArray());
        }
    }
}
