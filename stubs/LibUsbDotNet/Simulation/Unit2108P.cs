// Stand-in, not a real instrument: the simulated DI2108P.
using System.Collections.Generic;

namespace LibUsbDotNet.Simulation
{
    /// <summary>
    /// Eight analog inputs, entry ch | g &lt;&lt; 8 with g 0-4 = ±10, ±5, ±2.5 V, 0-10, 0-5 V on the
    /// full 16-bit span. Scans per second: 120 MHz / srate / dec / entries, where firmware below
    /// 0x6E takes srate as the divisor less one.
    /// </summary>
    public class Unit2108P : Unit
    {
        static readonly double[,] Ranges = { { -10, 10 }, { -5, 5 }, { -2.5, 2.5 }, { 0, 10 }, { 0, 5 } };

        public Unit2108P(string serial) : base(0x2109, "2109", serial, 2048, 65535) { }

        protected override string Commands { get { return "info ps slist srate dec filter ffl led endo dout din reset syncget syncset syncstart start stop"; } }

        protected override int Analog(int entry)
        {
            int gain = entry >> 8 & 7;
            return Lin(Volts[entry & 7], Ranges[gain, 0], Ranges[gain, 1], -32768, 32767);
        }

        protected override double ScansPerSecond(IReadOnlyList<int> scanList)
        {
            return 1.2e8 / (Srate + (Firmware < 0x6E ? 1 : 0)) / Dec / scanList.Count;
        }
    }
}
