// Stand-in, not a real instrument: a simulated unit behind the LibUsbDotNet replacement. It
// answers the instruments' ASCII commands and streams scans computed from its inputs and from
// the commands it was sent. Each model (Unit1100.cs ...) adds its product id, command set,
// analog encoding and scan clock; a model with commands of its own overrides Command.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Simulation
{
    public abstract class Unit
    {
        /// <summary>
        /// Full scale in Hz of rate range code 1..12 (bits 8-11 of a rate scan-list entry).
        /// </summary>
        static readonly double[] RateRanges = { 0, 50000, 20000, 10000, 5000, 2000, 1000, 500, 200, 100, 50, 20, 10 };
        /// <summary>
        /// The models by the name info 1 answers; a new model is one class and one line here.
        /// </summary>
        static readonly Dictionary<string, Func<string, Unit>> Models = new Dictionary<string, Func<string, Unit>>
        {
            ["1100"] = serial => new Unit1100(serial),
            ["1110"] = serial => new Unit1110(serial),
            ["1120"] = serial => new Unit1120(serial),
            ["2008"] = serial => new Unit2008(serial),
            ["2108"] = serial => new Unit2108(serial),
            ["2109"] = serial => new Unit2108P(serial),
            ["2450"] = serial => new Unit245(serial),
            ["4108"] = serial => new Unit4108(serial),
            ["4208"] = serial => new Unit4208(serial),
        };
        static readonly string[] StreamingCommands = { "led", "endo", "dout", "reset", "stop" };

        // The IN endpoint: one array per transfer; headRead bytes of the first are read.
        readonly Queue<byte[]> transfers = new Queue<byte[]>();
        int headRead;
        // OUT bytes since the last CR.
        readonly StringBuilder line = new StringBuilder();
        readonly List<int> scanList = new List<int> { 0 };
        readonly Stopwatch clock = new Stopwatch();
        long streamed;
        int packetSize, counterBase, activeConstant;

        /// <summary>
        /// packetSize and srate are the model's packet bytes and clock divisor until ps and
        /// srate are sent.
        /// </summary>
        protected Unit(int pid, string name, string serial, int packetSize, int srate)
        {
            Pid = pid;
            Name = name;
            Serial = serial;
            this.packetSize = packetSize;
            Srate = srate;
        }

        /// <summary>
        /// A unit of the model that answers info 1 with model.
        /// </summary>
        public static Unit Create(string model, string serial)
        {
            return Models[model](serial);
        }

        public int Vid { get { return 1667; } }
        public int Pid { get; private set; }
        /// <summary>The model name that info 1 answers.</summary>
        public string Name { get; private set; }
        /// <summary>info 6.</summary>
        public string Serial { get; private set; }
        /// <summary>info 2, answered in hex.</summary>
        public int Firmware { get; set; } = 0x70;

        // Inputs.
        /// <summary>Volts on each analog input.</summary>
        public double[] Volts { get; } = new double[8];
        /// <summary>Degrees Celsius at each thermocouple input.</summary>
        public double[] Celsius { get; } = new double[8];
        /// <summary>Level on each digital line not made an output by endo.</summary>
        public bool[] Inputs { get; } = new bool[7];
        /// <summary>Hz on the rate input.</summary>
        public double Frequency { get; set; }
        /// <summary>Pulses seen on the counter input; reset 1 counts from the value then.</summary>
        public int Pulses { get; set; }

        // What the unit was sent.
        public int Led { get; private set; }
        /// <summary>endo: bit i set makes digital line i an output.</summary>
        public int Directions { get; private set; }
        /// <summary>dout: bit i is the level of output line i.</summary>
        public int Outputs { get; private set; }
        public int[] CjcDelta { get; } = new int[8];
        /// <summary>The timing constant syncset sets and syncget 0 answers.</summary>
        public int SyncConstant { get; set; }
        /// <summary>The time parameter of the last syncstart.</summary>
        public int SyncTime { get; set; }
        public bool Streaming { get; private set; }
        /// <summary>Handles opened on the unit and not closed yet.</summary>
        public int Handles { get { return UsbDevice.Handles(this); } }
        /// <summary>m of the last start m: 0 normal, 2 external clock.</summary>
        public int StartMode { get; private set; }
        /// <summary>filter c m: m of analog input c.</summary>
        public int[] Filters { get; } = new int[8];

        /// <summary>
        /// N in 1..3 makes the next packet end with the trailer "stop 0N\r\0\0".
        /// </summary>
        public int Trailer { get; set; }

        /// <summary>The clock divisor and decimation sent by srate and dec.</summary>
        public int Srate { get; private set; }
        public int Dec { get; private set; } = 1;
        /// <summary>Scans per second at the srate and dec sent, for the scan list sent.</summary>
        public double ScanRate { get { return ScansPerSecond(scanList); } }

        /// <summary>The command words this model answers, separated by spaces.</summary>
        protected abstract string Commands { get; }
        /// <summary>The word of an analog or thermocouple scan-list entry (low nibble 0-7).</summary>
        protected abstract int Analog(int entry);
        protected abstract double ScansPerSecond(IReadOnlyList<int> scanList);

        /// <summary>
        /// value in [low, high] scaled linearly onto the counts [min, max], rounded and clipped.
        /// </summary>
        protected static int Lin(double value, double low, double high, int min, int max)
        {
            return (int)Math.Max(min, Math.Min(max, Math.Round(min + (value - low) * ((double)max - min) / (high - low))));
        }

        /// <summary>
        /// Level of digital line i: the output level when endo made it an output, else the input.
        /// </summary>
        protected bool Level(int i)
        {
            return (Directions >> i & 1) != 0 ? (Outputs >> i & 1) != 0 : Inputs[i];
        }

        /// <summary>
        /// Sets one input from "ain&lt;i&gt;=volts", "tc&lt;i&gt;=celsius", "din&lt;i&gt;=0|1",
        /// "freq=hz" or "count=pulses".
        /// </summary>
        internal void Set(string input)
        {
            var pair = input.Split('=');
            var name = pair[0].TrimEnd("0123456789".ToCharArray());
            int i = name.Length < pair[0].Length ? int.Parse(pair[0].Substring(name.Length), CultureInfo.InvariantCulture) : 0;
            double value = double.Parse(pair[1], CultureInfo.InvariantCulture);
            switch (name)
            {
                case "ain": Volts[i] = value; break;
                case "tc": Celsius[i] = value; break;
                case "din": Inputs[i] = value != 0; break;
                case "freq": Frequency = value; break;
                case "count": Pulses = (int)value; break;
                default: throw new FormatException("PRIBERO_SIM_USB: unknown input " + input);
            }
        }

        short Word(int entry)
        {
            switch (entry & 0xF)
            {
                case 8:
                    int word = 0;
                    for (int i = 0; i < Inputs.Length; i++)
                        if (Level(i)) word |= 0x100 << i;
                    return (short)word;
                case 9: return (short)(Lin(Frequency, 0, RateRanges[entry >> 8 & 0xF], 0, 65535) - 32768);
                case 10: return (short)(((Pulses - counterBase) & 0xFFFF) - 32768);
                default: return (short)Analog(entry);
            }
        }

        /// <summary>Queues text and a CR as one IN transfer.</summary>
        protected void Send(string text) { transfers.Enqueue(Encoding.ASCII.GetBytes(text + "\r")); }

        /// <summary>
        /// Carries out one command line: idle, it echoes the line, with " value" for a query;
        /// streaming, it applies led/endo/dout/reset 1 silently and ignores all else but stop.
        /// start and syncstart are never echoed, and stop is always answered by "stop\r".
        /// </summary>
        protected virtual void Command(string text)
        {
            var word = text.Split(' ');
            if (!Commands.Split(' ').Contains(word[0]) || Streaming && !StreamingCommands.Contains(word[0])) return;
            Func<int, int> arg = i => int.Parse(word[i], CultureInfo.InvariantCulture);
            string value = null;
            switch (word[0])
            {
                case "info":
                    value = new[] { "PRIBERO", Name, Firmware.ToString("X"), null, null, null, Serial }[arg(1)];
                    if (value == null) return;
                    break;
                case "ps": packetSize = 16 << arg(1); break;
                // slist i v sets entry i and ends the list there, as the host sends 0..n-1.
                case "slist":
                    scanList.RemoveRange(arg(1), scanList.Count - arg(1));
                    scanList.Add(arg(2));
                    break;
                case "srate": Srate = arg(1); break;
                case "dec": Dec = arg(1); break;
                // The filters leave a steady input as it is.
                case "filter": Filters[arg(1)] = arg(2); break;
                case "ffl": break;
                case "led": Led = arg(1); break;
                case "endo": Directions = arg(1); break;
                case "dout": Outputs = arg(1); break;
                // DIO i in bit 7 - i, as the hosts decode it.
                case "din": value = Enumerable.Range(0, Inputs.Length).Sum(i => Level(i) ? 1 << 7 - i : 0).ToString(CultureInfo.InvariantCulture); break;
                case "reset": counterBase = Pulses; break;
                // -1 queries, -2 saves (the offsets are kept as set), i v sets channel i.
                case "cjcdelta":
                    if (arg(1) == -1) value = string.Join(" ", CjcDelta);
                    else if (arg(1) >= 0) CjcDelta[arg(1)] = arg(2);
                    break;
                case "syncget":
                    value = new[] { SyncConstant + "", SyncConstant + "", SyncTime + "", activeConstant + "", activeConstant + " " + SyncTime }[arg(1)];
                    break;
                case "syncset": SyncConstant = arg(1); break;
                case "syncstart":
                    SyncTime = arg(1);
                    activeConstant = SyncConstant;
                    goto case "start";
                case "start":
                    if (word[0] == "start") StartMode = arg(1);
                    Streaming = true;
                    streamed = 0;
                    clock.Restart();
                    return;
                case "stop":
                    Streaming = false;
                    Send(text);
                    return;
            }
            if (!Streaming) Send(value == null ? text : text + " " + value);
        }

        /// <summary>
        /// Queues the next packet of ps bytes once its scans are due at ScansPerSecond since
        /// start, and returns 0; otherwise returns the ms until it is due.
        /// </summary>
        int Stream()
        {
            int scanBytes = 2 * scanList.Count;
            double rate = ScansPerSecond(scanList);
            double due = Math.Ceiling((streamed + packetSize) / (double)scanBytes) / rate - clock.Elapsed.TotalSeconds;
            if (due > 0) return Math.Max(1, (int)Math.Ceiling(due * 1000));
            var packet = new byte[packetSize];
            for (int i = 0; i < packetSize; i += 2)
            {
                short word = Word(scanList[(int)((streamed + i) / 2 % scanList.Count)]);
                packet[i] = (byte)word;
                packet[i + 1] = (byte)(word >> 8);
            }
            if (Trailer != 0)
                Encoding.ASCII.GetBytes("stop 0" + Trailer + "\r\0\0").CopyTo(packet, packetSize - 10);
            Trailer = 0;
            streamed += packetSize;
            transfers.Enqueue(packet);
            return 0;
        }

        /// <summary>
        /// The host's IN transfer: waits up to timeout ms for a transfer, then copies at most
        /// count bytes of the first one; the rest of it stays for the next read.
        /// </summary>
        internal ErrorCode Receive(byte[] buffer, int offset, int count, int timeout, Func<bool> aborted, out int length)
        {
            length = 0;
            var waited = Stopwatch.StartNew();
            lock (transfers)
            {
                while (true)
                {
                    if (aborted()) return ErrorCode.IoCancelled;
                    int wait = timeout - (int)waited.ElapsedMilliseconds;
                    if (transfers.Count == 0 && Streaming) wait = Math.Min(wait, Stream());
                    if (transfers.Count > 0)
                    {
                        var head = transfers.Peek();
                        length = Math.Min(count, head.Length - headRead);
                        Array.Copy(head, headRead, buffer, offset, length);
                        headRead += length;
                        if (headRead == head.Length)
                        {
                            transfers.Dequeue();
                            headRead = 0;
                        }
                        return ErrorCode.Success;
                    }
                    if (wait <= 0) return ErrorCode.IoTimedOut;
                    Monitor.Wait(transfers, wait);
                }
            }
        }

        /// <summary>
        /// The host's OUT transfer: carries out each command completed by a CR.
        /// </summary>
        internal void Take(byte[] buffer, int offset, int count)
        {
            lock (transfers)
            {
                foreach (char c in Encoding.ASCII.GetString(buffer, offset, count))
                {
                    if (c != '\r')
                    {
                        line.Append(c);
                        continue;
                    }
                    // A command the unit cannot parse gets no answer.
                    try { Command(line.ToString()); }
                    catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException) { }
                    line.Clear();
                }
                Monitor.PulseAll(transfers);
            }
        }

        internal void Discard()
        {
            lock (transfers)
            {
                transfers.Clear();
                headRead = 0;
            }
        }

        internal void Wake()
        {
            lock (transfers) Monitor.PulseAll(transfers);
        }
    }
}
