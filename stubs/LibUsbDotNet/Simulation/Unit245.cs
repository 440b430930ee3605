// Stand-in, not a real instrument: the simulated DI245.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LibUsbDotNet.Simulation
{
    /// <summary>
    /// Four inputs, each analog or thermocouple, on the DI2008's ranges and thermocouple spans.
    /// Analog entry ch | 0x800 | g &lt;&lt; 8 with g 0-5 =
    /// ±50, ±25, ±10, ±5, ±2.5, ±1 V, or ch | g &lt;&lt; 8 for ±500, ±250, ±100, ±50, ±25, ±10 mV,
    /// on the full 16-bit span; thermocouple entry ch | 0x1000 | t &lt;&lt; 8 with t 0-7 = type B,
    /// E, J, K, N, R, S, T, its range on the counts -8191..8190 in bits 15..2, -32768 for an open
    /// thermocouple and 32767 for a cold-junction fault. "xrate af sf" sets the clock and
    /// "info 7" answers the calibration date as yyyy-MM-dd. Scans per second: 8000 Hz /
    /// ((af + 3) (sf + 1)), or 8000 Hz / (sf + 1) for af 0, a tenth of it with more than one analog
    /// or thermocouple entry. No ps: packets of 128 bytes.
    /// </summary>
    public class Unit245 : Unit
    {
        public Unit245(string serial) : base(0x2450, "2450", serial, 128, 0) { }

        /// <summary>What info 7 answers.</summary>
        public DateTime CalibrationDate { get; set; } = new DateTime(2024, 1, 1);
        /// <summary>Thermocouple i is open.</summary>
        public bool[] Open { get; } = new bool[4];
        /// <summary>The cold junction is at fault.</summary>
        public bool ColdJunctionFault { get; set; }
        /// <summary>The x-rate divisors xrate sent; the slowest until then.</summary>
        public int XRateAF { get; private set; } = 255;
        public int XRateSF { get; private set; } = 255;

        protected override string Commands { get { return "info slist start stop"; } }

        protected override void Command(string text)
        {
            var word = text.Split(' ');
            if (Streaming || text != "info 7" && word[0] != "xrate")
                base.Command(text);
            else if (word[0] == "xrate")
            {
                XRateAF = int.Parse(word[1], CultureInfo.InvariantCulture);
                XRateSF = int.Parse(word[2], CultureInfo.InvariantCulture);
                Send(text);
            }
            else Send(text + " " + CalibrationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        protected override int Analog(int entry)
        {
            int gain = entry >> 8 & 7;
            if ((entry & 0x1000) == 0)
            {
                double range = (entry & 0x800) != 0 ? Unit2008.High[gain] : Unit2008.Low[gain];
                return Lin(Volts[entry & 7], -range, range, -32768, 32767);
            }
            if (Open[entry & 3]) return short.MinValue;
            if (ColdJunctionFault) return short.MaxValue;
            return Lin(Celsius[entry & 7], Unit2008.Thermocouples[gain, 0], Unit2008.Thermocouples[gain, 1], -8191, 8190) << 2;
        }

        protected override double ScansPerSecond(IReadOnlyList<int> scanList)
        {
            double rate = XRateAF == 0 ? 8000.0 / (XRateSF + 1) : 8000.0 / ((XRateAF + 3) * (XRateSF + 1));
            return scanList.Count(entry => (entry & 0xF) < 8) > 1 ? rate / 10 : rate;
        }
    }
}
