// Stand-in, not a real instrument: the simulated DI1110.
using System.Collections.Generic;

namespace LibUsbDotNet.Simulation
{
    /// <summary>
    /// Four ±10 V inputs as 12-bit counts in bits 15-4 of their word (entry ch, no gain); digital,
    /// rate and counter words as the family's. Scans per second: 60 MHz / srate.
    /// </summary>
    public class Unit1110 : Unit
    {
        public Unit1110(string serial) : base(0x1110, "1110", serial, 512, 65535) { }

        /// <summary>The divisor srate it was sent.</summary>
        public int ScanRate { get { return Srate; } }

        protected override string Commands { get { return "info ps slist srate ffl endo dout din reset start stop"; } }

        protected override int Analog(int entry) { return Lin(Volts[entry & 7], -10, 10, -2048, 2047) << 4; }

        protected override double ScansPerSecond(IReadOnlyList<int> scanList) { return 6e7 / Srate; }
    }
}
