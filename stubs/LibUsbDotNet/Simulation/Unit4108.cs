// Stand-in, not a real instrument: the simulated DI4108.
using System.Collections.Generic;
using System.Globalization;

namespace LibUsbDotNet.Simulation
{
    /// <summary>
    /// Eight analog inputs, entry ch | g &lt;&lt; 8 with g 0-5 = ±10, ±5, ±2, ±1, ±0.5, ±0.2 V on
    /// the full 16-bit span. Scans per second: 60 MHz / srate / dec, also after "start 2" (external
    /// clock on DIO 6), which it records with the srate, dec and filter modes it was sent.
    /// </summary>
    public class Unit4108 : Unit
    {
        static readonly double[] Ranges = { 10, 5, 2, 1, 0.5, 0.2 };

        public Unit4108(string serial) : base(0x4108, "4108", serial, 2048, 65535) { }

        /// <summary>The divisor srate and the decimation dec it was sent.</summary>
        public int ScanRate { get { return Srate; } }
        public int Decimation { get { return Dec; } }
        /// <summary>m of the last "start m": 0 internal clock, 2 external clock.</summary>
        public int StartMode { get; private set; }
        /// <summary>m of the last "filter c m" for analog input c.</summary>
        public int[] Filters { get; } = new int[8];

        protected override void Command(string text)
        {
            var word = text.Split(' ');
            if (!Streaming && word[0] == "start") StartMode = int.Parse(word[1], CultureInfo.InvariantCulture);
            if (!Streaming && word[0] == "filter") Filters[int.Parse(word[1], CultureInfo.InvariantCulture)] = int.Parse(word[2], CultureInfo.InvariantCulture);
            base.Command(text);
        }

        protected override string Commands { get { return "info ps slist srate dec filter ffl endo dout din reset syncget syncset syncstart start stop"; } }

        protected override int Analog(int entry)
        {
            double range = Ranges[entry >> 8 & 7];
            return Lin(Volts[entry & 7], -range, range, -32768, 32767);
        }

        protected override double ScansPerSecond(IReadOnlyList<int> scanList) { return 6e7 / Srate / Dec; }
    }
}
