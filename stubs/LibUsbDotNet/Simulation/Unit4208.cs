// Stand-in, not a real instrument: the simulated DI4208.
using System.Collections.Generic;

namespace LibUsbDotNet.Simulation
{
    /// <summary>
    /// Eight analog inputs, entry ch | g &lt;&lt; 8 with g 0-5 = ±100, ±50, ±20, ±10, ±5, ±2 V on
    /// the full 16-bit span. Scans per second: 60 MHz / srate / dec.
    /// </summary>
    public class Unit4208 : Unit
    {
        static readonly double[] Ranges = { 100, 50, 20, 10, 5, 2 };

        public Unit4208(string serial) : base(0x4208, "4208", serial, 2048, 65535) { }

        protected override string Commands { get { return "info ps slist srate dec filter ffl endo dout din reset syncget syncset syncstart start stop"; } }

        protected override int Analog(int entry)
        {
            double range = Ranges[entry >> 8 & 7];
            return Lin(Volts[entry & 7], -range, range, -32768, 32767);
        }

        protected override double ScansPerSecond(IReadOnlyList<int> scanList) { return 6e7 / Srate / Dec; }
    }
}
