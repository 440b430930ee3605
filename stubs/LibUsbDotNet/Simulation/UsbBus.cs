// Stand-in, not a real USB bus: the simulated bus that the LibUsbDotNet replacement enumerates.
using System;
using System.Collections.Generic;

namespace LibUsbDotNet.Simulation
{
    /// <summary>
    /// The units plugged into the simulated bus: those PRIBERO_SIM_USB names, then those attached
    /// by a call. PRIBERO_SIM_USB="2008:A1B2C3D4E5F6;1100:12345678:ain0=1.5,ain1=-2.25" plugs in
    /// one unit per ';'-separated entry: its model name (as info 1 answers), its serial, and
    /// optionally ','-separated inputs (Unit.Set).
    /// </summary>
    public static class UsbBus
    {
        static readonly List<Unit> Plugged = new List<Unit>();
        static bool seeded;

        /// <summary>
        /// Plugs a unit in until the result is disposed.
        /// </summary>
        public static IDisposable Attach(Unit unit)
        {
            lock (Plugged)
            {
                Seed();
                Plugged.Add(unit);
            }
            return new Plug(unit);
        }

        internal static Unit[] Units
        {
            get { lock (Plugged) { Seed(); return Plugged.ToArray(); } }
        }

        static void Seed()
        {
            if (seeded) return;
            seeded = true;
            foreach (var entry in (Environment.GetEnvironmentVariable("PRIBERO_SIM_USB") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = entry.Split(':');
                var unit = Unit.Create(fields[0], fields[1]);
                if (fields.Length > 2)
                    foreach (var input in fields[2].Split(',')) unit.Set(input);
                Plugged.Add(unit);
            }
        }

        sealed class Plug : IDisposable
        {
            readonly Unit unit;

            public Plug(Unit unit) { this.unit = unit; }

            public void Dispose() { lock (Plugged) Plugged.Remove(unit); }
        }
    }
}
