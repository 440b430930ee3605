// Stand-in, not a real instrument: the simulated DI2108.
using System.Collections.Generic;

namespace LibUsbDotNet.Simulation
{
    /// <summary>
    /// Eight ±10 V inputs on the full 16-bit span. Scans per second: 60 MHz / srate / dec.
    /// </summary>
    public class Unit2108 : Unit
    {
        public Unit2108(string serial) : base(0x2108, "2108", serial, 512, 65535) { }

        protected override string Commands { get { return "info ps slist srate dec filter ffl led endo dout din reset start stop"; } }

        protected override int Analog(int entry) { return Lin(Volts[entry & 7], -10, 10, -32768, 32767); }

        protected override double ScansPerSecond(IReadOnlyList<int> scanList) { return 6e7 / Srate / Dec; }
    }
}
