/*
 * Tests of the Wdq file class: each test builds a file with Create in its own temporary directory,
 * then either checks it in place or closes it and reopens it with OpenRead or Open to see what was
 * kept. xunit makes a new instance for each test, so each test gets a fresh directory, and Dispose
 * deletes it with everything in it.
 */
using System;
using System.IO;
using System.Linq;
using Pribero.Exceptions;
using Pribero.Files.Wdq;
using Xunit;

namespace Pribero.Tests
{
    public class WdqTests : IDisposable
    {
        /// <summary>
        /// Fixed UTC start time that every seek-by-time and mark timestamp below is measured from.
        /// </summary>
        static readonly DateTime Started = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        string File => Path.Combine(dir, "a.wdq");

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Opens a.wdq with Overwrite and sets the rate and start time; the caller must close it.
        /// </summary>
        Wdq Create(byte channels, double rate)
        {
            Wdq wdq = Wdq.Open(File, OpenMode.Overwrite, OpenType.Wdq, channels);
            wdq.Header.SampleRate = rate;
            wdq.Header.TimeStarted = Started;
            return wdq;
        }

        [Fact]
        public void CreatedFileReopensWithItsSamplesAndSettings()
        {
            Wdq wdq = Create(3, 250);
            Channel[] channels = wdq.Channels;
            // Units comes back cut to "milliv", so the stored field holds six characters.
            channels[0].Units = "millivolts";
            channels[1].Units = "µV";
            // Read back before saving, so the test expects whatever the setter keeps for "µV", not
            // the literal.
            string units = channels[1].Units;
            channels[1].Annotation = "pressure";
            channels[2].ScaleSlope = 0.5f;
            channels[2].ScaleIntercept = -1f;
            // Six samples are two scans of three channels.
            Assert.Equal(6u, wdq.Append(new short[] { 1, 2, 3, -4, -5, -6 }, 6));
            // Channel 2 turns 9 into (9 - -1) / 0.5 = 20 counts; channels 0 and 1 keep their
            // default scaling, so 7 and 8 are stored unchanged.
            Assert.Equal(3u, wdq.AppendEu(new double[] { 7, 8, 9 }, 3));
            wdq.Save();
            wdq.Close(true);

            wdq = Wdq.OpenRead(File);
            Assert.Equal(File, wdq.Filename);
            Assert.Equal(250, wdq.Header.SampleRate);
            Assert.Equal(Started, wdq.Header.TimeStarted);
            channels = wdq.Channels;
            Assert.Equal(new[] { "milliv", units, "" }, channels.Select(c => c.Units));
            Assert.Equal(new[] { "", "pressure", "" }, channels.Select(c => c.Annotation));
            Assert.Equal((0.5f, -1f), (channels[2].ScaleSlope, channels[2].ScaleIntercept));
            short[] data = new short[12];
            // Only 9 of the 12 slots are filled and the rest stay zero; the next read at the end
            // returns 0.
            Assert.Equal(9u, wdq.Read(data, 12));
            Assert.Equal(new short[] { 1, 2, 3, -4, -5, -6, 7, 8, 20, 0, 0, 0 }, data);
            Assert.Equal(0u, wdq.Read(data, 12));
            wdq.Close(true);
        }

        [Fact]
        public void ReadsEngineeringUnitsAndSeeksBySampleAndTime()
        {
            Wdq wdq = Create(2, 10);
            wdq.Channels[0].ScaleSlope = 2;
            wdq.Channels[0].ScaleIntercept = 1;
            // 60 samples over 2 channels at 10 Hz give 30 scans, 3 seconds.
            wdq.Append(Enumerable.Range(0, 60).Select(i => (short)i).ToArray(), 60);
            // Seek counts scans: scan 5 holds 10 and 11, so ReadEu gives 2*10+1 = 21 and 11, then
            // 25 and 13 from scan 6.
            Assert.Equal(5, wdq.Seek(5, SeekOrigin.Begin));
            double[] eu = new double[4];
            Assert.Equal(4u, wdq.ReadEu(eu, 4));
            Assert.Equal(new double[] { 21, 11, 25, 13 }, eu);
            // Reading two scans left the position at 7.
            Assert.Equal(6, wdq.Seek(-1, SeekOrigin.Current));
            Assert.Equal(28, wdq.Seek(-2, SeekOrigin.End));
            // 2.9 s lands on the scan at 2 s, scan 20, whose samples are 40 and 41.
            Assert.Equal(Started.AddSeconds(2), wdq.SeekTime(TimeSpan.FromSeconds(2.9), SeekOrigin.Begin));
            short[] scan = new short[2];
            wdq.Read(scan, 2);
            Assert.Equal(new short[] { 40, 41 }, scan);
            // The end is at 3 s, so 2 s back is 1 s.
            Assert.Equal(Started.AddSeconds(1), wdq.SeekTime(TimeSpan.FromSeconds(-2), SeekOrigin.End));
            wdq.Close(true);
        }

        [Fact]
        public void MarksSetStartedAndDeletedShowAfterARead()
        {
            Wdq wdq = Create(2, 10);
            wdq.Append(new short[40], 40);
            string tz = Environment.GetEnvironmentVariable("TZ");
            // Etc/GMT-2 is two hours ahead of UTC; ClearCachedData makes ToLocalTime use it.
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT-2");
            TimeZoneInfo.ClearCachedData();
            wdq.Header.TimeStarted = Started.ToLocalTime();
            wdq.Header.TimeStopped = Started.AddSeconds(4).ToLocalTime();
            Mark set = new Mark { Sample = 15, Comment = "valve open", Slope = MarkSlope.Negative };
            Mark start = new Mark { Sample = 3, Timestamp = Started.AddSeconds(100).ToLocalTime(), Slope = MarkSlope.Negative };
            Assert.Equal(0, wdq.MarkSet(ref set));
            Assert.Equal(0, wdq.MarkStart(ref start));
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
            // With TZ restored the stop time still equals the same instant, so the header keeps
            // the moment, not the local clock reading.
            Assert.Equal(Started.AddSeconds(4), wdq.Header.TimeStopped);
            Assert.Equal(0, wdq.MarkSet(ref set));
            // Two set marks exist here, and the delete leaves one of them.
            Assert.Equal(0, wdq.MarkDelete());
            wdq.Read(new short[2], 2);
            // Sample 15 at 10 Hz is 1.5 s, kept as 1 s; the start mark keeps its timestamp but
            // comes back with a positive slope.
            Mark[] expected =
            {
                new Mark { Sample = 15, Timestamp = Started.AddSeconds(1), Comment = "valve open", Slope = MarkSlope.Negative },
                new Mark { Sample = 3, Timestamp = Started.AddSeconds(100), Slope = MarkSlope.Positive },
            };
            Assert.Equal(expected, wdq.Marks);
            wdq.Close(true);

            wdq = Wdq.OpenRead(File);
            wdq.Read(new short[2], 2);
            Assert.Equal(expected, wdq.Marks);
            wdq.Close(true);
        }

        [Fact]
        public void NormalCloseSavesOrRefusesAnInvalidFileAndForcedCloseKeepsOnlyWhatWasFlushed()
        {
            Wdq wdq = Create(2, 50);
            Assert.Equal(ValidateResults.OK, wdq.Validate());
            wdq.Save();
            wdq.Append(new short[] { 1, 2, 3, 4 }, 4);
            // Only these four samples are flushed; the next two are not.
            wdq.Flush();
            wdq.Append(new short[] { 5, 6 }, 2);
            wdq.Header.SampleRate = 0;
            Assert.Equal(ValidateResults.SampleRate, wdq.Validate());
            // Close(true) refuses the invalid header and leaves the file open, so Close(false) can
            // still discard it.
            Assert.Equal(22, Assert.Throws<ErrnoException>(() => wdq.Close(true)).Errno);
            wdq.Close(false);

            // A channel count of 0 with Normal mode takes the channels from the file.
            wdq = Wdq.Open(File, OpenMode.Normal, OpenType.Wdq, 0);
            Assert.Equal(50, wdq.Header.SampleRate);
            short[] data = new short[6];
            Assert.Equal(4u, wdq.Read(data, 6));
            wdq.Header.GraphicsWidth = 640;
            wdq.Close(true);
            wdq = Wdq.OpenRead(File);
            Assert.Equal(640, wdq.Header.GraphicsWidth);
            wdq.Close(true);
        }

        [Fact]
        public void MissingFileFullMarksNoMarkAndClosedFileAreReported()
        {
            string missing = Path.Combine(dir, "missing.wdq");
            // Both ways of opening a file report the missing file with errno 2.
            Assert.Equal(2, Assert.Throws<ErrnoException>(() => Wdq.Open(missing, OpenMode.Normal, OpenType.Wdq, 0)).Errno);
            Assert.Equal(2, Assert.Throws<ErrnoException>(() => Wdq.OpenRead(missing)).Errno);

            Wdq wdq = Create(1, 10);
            Assert.Equal(2, wdq.MarkDelete());
            Mark mark = new Mark { Timestamp = Started };
            int ret = 0, set = 0;
            // Marks are set until the file refuses one, with a cap of 100 so the loop ends even if
            // it never does.
            while (set < 100 && (ret = wdq.MarkSet(ref mark)) == 0)
                set++;
            Assert.Equal(17, ret);
            Assert.Equal(17, wdq.MarkStart(ref mark));
            Assert.Equal(set, wdq.Marks.Length);
            wdq.Close(true);
            // After a close, both reading and closing again throw.
            Assert.Throws<MissingMemberException>(() => wdq.Read(new short[1], 1));
            Assert.Throws<MissingMemberException>(() => wdq.Close(false));
        }
    }
}
