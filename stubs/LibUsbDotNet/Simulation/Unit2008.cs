// Stand-in, not a real instrument: the simulated DI2008.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LibUsbDotNet.Simulation
{
    /// <summary>
    /// Eight inputs, each analog or thermocouple. Analog entry ch | 0x800 | g &lt;&lt; 8 with g 0-5 =
    /// ±50, ±25, ±10, ±5, ±2.5, ±1 V, or ch | g &lt;&lt; 8 for ±500, ±250, ±100, ±50, ±25, ±10 mV, on
    /// the full 16-bit span; thermocouple entry ch | 0x1000 | t &lt;&lt; 8 with t 0-7 = type B, E, J,
    /// K, N, R, S, T, their range on -32767..32766. Scans per second: 8000 Hz (800 Hz with more
    /// than one analog or thermocouple entry) / srate / dec / those entries. An open thermocouple
    /// (Open[i]) reads -32768; with ColdJunctionFault every thermocouple entry reads 32767.
    /// </summary>
    public class Unit2008 : Unit
    {
        internal static readonly double[] High = { 50, 25, 10, 5, 2.5, 1 };
        internal static readonly double[] Low = { 0.5, 0.25, 0.1, 0.05, 0.025, 0.01 };
        internal static readonly double[,] Thermocouples = { { 250, 1820 }, { -200, 1000 }, { -210, 1200 }, { -200, 1372 }, { -200, 1300 }, { -50, 1768 }, { -50, 1768 }, { -200, 400 } };

        public Unit2008(string serial) : base(0x2008, "2008", serial, 128, 2232) { }

        /// <summary>Thermocouple i is open.</summary>
        public bool[] Open { get; } = new bool[8];
        /// <summary>The cold junction is at fault.</summary>
        public bool ColdJunctionFault { get; set; }

        protected override string Commands { get { return "info ps slist srate dec filter ffl led endo dout din reset cjcdelta syncget syncset syncstart start stop"; } }

        protected override int Analog(int entry)
        {
            int gain = entry >> 8 & 7;
            if ((entry & 0x1000) != 0) return Open[entry & 7] ? -32768 : ColdJunctionFault ? 32767 : Lin(Celsius[entry & 7], Thermocouples[gain, 0], Thermocouples[gain, 1], -32767, 32766);
            double range = (entry & 0x800) != 0 ? High[gain] : Low[gain];
            return Lin(Volts[entry & 7], -range, range, -32768, 32767);
        }

        protected override double ScansPerSecond(IReadOnlyList<int> scanList)
        {
            int analog = scanList.Count(entry => (entry & 0xF) < 8);
            return (analog <= 1 ? 8000.0 : 800.0) / Srate / Dec / Math.Max(1, analog);
        }
    }
}
