// Stand-in, not a real instrument: the simulated DI1100.
using System.Collections.Generic;

namespace LibUsbDotNet.Simulation
{
    /// <summary>
    /// Four ±10 V inputs as 12-bit counts in bits 15-4 of each word; the two digital inputs,
    /// inverted, in bits 1-0 of every word. Scans per second: 60 MHz / srate.
    /// </summary>
    public class Unit1100 : Unit
    {
        public Unit1100(string serial) : base(0x1100, "1100", serial, 2048, 65535) { }

        protected override string Commands { get { return "info ps slist srate led start stop"; } }

        protected override int Analog(int entry)
        {
            return Lin(Volts[entry & 7], -10, 10, -2048, 2047) << 4 | (Inputs[0] ? 0 : 1) | (Inputs[1] ? 0 : 2);
        }

        protected override double ScansPerSecond(IReadOnlyList<int> scanList) { return 6e7 / Srate; }
    }
}
