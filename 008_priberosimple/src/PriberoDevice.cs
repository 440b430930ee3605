/*
 * Builds a simplified wrapper around one Pribero device. The constructor scans the Pribero
 * assembly for concrete device classes, creates the one whose name matches the model string, and
 * arranges its channels into a per-model slot list. Callers set up the connection (ComPort, or
 * IPAddress and Port) and call Connect, which hooks the device's NewData and Gap events and
 * re-raises them with this object as sender. They then call Start, read data with
 * NumberOfScansAvailable and GetInterleavedBinaryData, and finish with Stop and Disconnect. Most
 * members test the runtime type of the device, connection or channel and throw
 * NotImplementedException when the needed interface is missing, while several turn exceptions into
 * result codes or -1. The nested PriberoChannel wraps one library channel in the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pribero.Connections;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Pribero.Common;

namespace pribero.simple
{
    /// <summary>
    /// Wraps one device from the Pribero library, created by model name. Channels are exposed through
    /// a fixed per-model slot layout that can contain null placeholders. Connection, sampling and
    /// data calls are passed on to that device.
    /// </summary>
    public class PriberoDevice
    {
        #region CTOR
        /// <summary>
        /// Sets every field to an empty default; the public constructor chains here so _ChannelList
        /// exists before the slot layout is built into it.
        /// </summary>
        private PriberoDevice()
        {
            _baseDevice = null;
            _commPort = "";
            _serialNumber = "";
            _newDataMinimum = 0;
            _sampleRatePerChannel = 0;
            _ChannelList = new List<PriberoChannel>();
            _modelNumber = "";
            _availableScans = 0;
            _numberOfChannelsEnabled = 0;
            _port = 0;
            _IPAddress = "";
        }

        /// <summary>
        /// Model must be spelled as FindModelFromString produces it, for example "DI-145", and the
        /// same exact, case-sensitive string picks the slot layout in the switch below. With no
        /// matching class, index 0 is used, so the first concrete IDevice class returned by
        /// reflection is created and the default layout applies. If the name lookup throws, the
        /// index -1 makes the list access below throw, so construction fails.
        /// </summary>
        public PriberoDevice(string Model) : this()
        {

            #region Constructor
            int i;
            int _matchedIndex;
            System.Reflection.Assembly _PriberoAssembly = System.Reflection.Assembly.GetAssembly(typeof(Pribero.Devices.DI145));
            // Collects every concrete class in the Pribero assembly that implements IDevice; DI145
            // serves only to locate that assembly.
            List<Type> _deviceTypes = (from t in _PriberoAssembly.GetTypes() where (typeof(Pribero.Devices.IDevice).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract) select t).ToList();
            PriberoChannel _dqChannel;

            _commPort = "";
            _serialNumber = "";
            _newDataMinimum = 10;
            _sampleRatePerChannel = 0;
            _numberOfChannelsEnabled = 0;

            i = 0;

            _matchedIndex = this.FindModelFromString(_deviceTypes, Model);
            _modelNumber = Model;

            // Uses the parameterless constructor; a matched class without a public one makes this
            // throw out of the constructor.
            _baseDevice = (Pribero.Devices.IDevice)System.Activator.CreateInstance(_deviceTypes[_matchedIndex]);

            _ChannelList.Clear();

            // Each named model gets twelve slots, so a slot index means the same position across
            // these models, and null entries mark positions the model has no channel for. Example
            // for DI-145: slots 0-3 wrap base channels 0-3, slots 4-7 are null, slot 8 wraps base
            // channel 4, and slots 9-11 are null.
            switch (Model)
            {

                case "DI-145":

                    for (i = 0; i <= 3; i++)
                    {
                        _dqChannel = new PriberoChannel(_baseDevice.Channels[i]);
                        _ChannelList.Add(_dqChannel);
                    }

                    for (i = 4; i <= 7; i++)
                    {
                        _dqChannel = null;
                        _ChannelList.Add(_dqChannel);
                    }


                    _dqChannel = new PriberoChannel(_baseDevice.Channels[4]);
                    _ChannelList.Add(_dqChannel);

                    for (i = 9; i <= 11; i++)
                    {
                        _dqChannel = null;
                        _ChannelList.Add(_dqChannel);
                    }

                    break;

                case "DI-245":

                    for (i = 0; i <= 3; i++)
                    {
                        _dqChannel = new PriberoChannel(_baseDevice.Channels[i]);
                        _ChannelList.Add(_dqChannel);
                    }

                    for (i = 4; i <= 7; i++)
                    {
                        _dqChannel = null;
                        _ChannelList.Add(_dqChannel);
                    }


                    _dqChannel = new PriberoChannel(_baseDevice.Channels[4]);
                    _ChannelList.Add(_dqChannel);

                    for (i = 9; i <= 11; i++)
                    {
                        _dqChannel = null;
                        _ChannelList.Add(_dqChannel);
                    }

                    break;

                // DI-149 fills all twelve slots, with slot n wrapping base channel n, so the
                // device must expose at least twelve channels or an index here throws.
                case "DI-149":

                    for (i = 0; i <= 7; i++)
                    {
                        _dqChannel = new PriberoChannel(_baseDevice.Channels[i]);
                        _ChannelList.Add(_dqChannel);
                    }

                    _dqChannel = new PriberoChannel(_baseDevice.Channels[8]);
                    _ChannelList.Add(_dqChannel);
                    _dqChannel = new PriberoChannel(_baseDevice.Channels[9]);
                    _ChannelList.Add(_dqChannel);
                    _dqChannel = new PriberoChannel(_baseDevice.Channels[10]);
                    _ChannelList.Add(_dqChannel);
                    _dqChannel = new PriberoChannel(_baseDevice.Channels[11]);
                    _ChannelList.Add(_dqChannel);
                    break;

                // DI-155 matches DI-145 for slots 0-8 but fills slots 9-11 with base channels 5-7,
                // so it has no trailing placeholders.
                case "DI-155":


                    for (i = 0; i <= 3; i++)
                    {
                        _dqChannel = new PriberoChannel(_baseDevice.Channels[i]);
                        _ChannelList.Add(_dqChannel);
                    }

                    for (i = 4; i <= 7; i++)
                    {
                        _dqChannel = null;
                        _ChannelList.Add(_dqChannel);
                    }

                    _dqChannel = new PriberoChannel(_baseDevice.Channels[4]);
                    _ChannelList.Add(_dqChannel);
                    _dqChannel = new PriberoChannel(_baseDevice.Channels[5]);
                    _ChannelList.Add(_dqChannel);
                    _dqChannel = new PriberoChannel(_baseDevice.Channels[6]);
                    _ChannelList.Add(_dqChannel);
                    _dqChannel = new PriberoChannel(_baseDevice.Channels[7]);
                    _ChannelList.Add(_dqChannel);
                    break;
                // Any other model gets one slot per base channel in device order, with no null
                // placeholders.
                default:

                    foreach (Pribero.Channels.IChannel _channel in _baseDevice.Channels)
                    {
                        _dqChannel = new PriberoChannel(_channel);
                        _ChannelList.Add(_dqChannel);
                    }
                    break;
            }

            
            // Gives the device the same minimum that was cached in _newDataMinimum; the
            // NewDataMinimum property reads and writes the device, not that field.
            _baseDevice.NewDataMinimum = 10;

            #endregion

        }
        #endregion

        #region Methods
        /// <summary>
        /// Passes straight through to the device. Because _baseDevice is typed IDevice, the type
        /// test holds for any non-null device, and a null device gives a NullReferenceException
        /// from GetType.
        /// </summary>
        public int NewDataMinimum
        {
            get
            {

                if (typeof(Pribero.Devices.IDevice).IsAssignableFrom(_baseDevice.GetType()))
                {
                    return _baseDevice.NewDataMinimum;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
            set
            {

                if (typeof(Pribero.Devices.IDevice).IsAssignableFrom(_baseDevice.GetType()))
                {
                    _baseDevice.NewDataMinimum = value;
                }
            }
        }

        /// <summary>
        /// Reports the smallest Available count among enabled base channels, since a full
        /// interleaved scan needs a sample from each. Example: enabled channels holding 12 and 7
        /// samples give 7. With no enabled channels the running value stays -1 and 0 is returned.
        /// Any exception, such as an enabled channel that is not IIn failing the cast, gives -1, so
        /// a negative result is an error rather than a count.
        /// </summary>
        public int NumberOfScansAvailable
        {
            get
            {
                try
                {
                    int _numberOfScansAvailable = -1;
                    foreach (Pribero.Channels.IChannel _channel in _baseDevice.Channels)
                    {
                        if (_channel.Enabled)
                        {
                            // The "< 0" test treats the running value as unset, so the first
                            // enabled channel always seeds it, and a later one never replaces a
                            // count of 0. The non-short-circuit "|" evaluates both sides.
                            if (((Pribero.Channels.IIn)_channel).Available < _numberOfScansAvailable | _numberOfScansAvailable < 0)
                            {

                                _numberOfScansAvailable = ((Pribero.Channels.IIn)_channel).Available;
                            }
                        }
                    }
                    return _numberOfScansAvailable < 0 ? 0 : _numberOfScansAvailable;
                }

                catch (Exception ex)
                {
                    return -1;
                }


            }

        }

        /// <summary>
        /// Counts over the slot layout and skips null placeholders, so base channels with no slot
        /// are not counted; GetScanListSize counts over all base channels instead. Each loop pass
        /// builds a fresh copy through ChannelArray.
        /// </summary>
        public int NumberOfChannelsEnabled
        {
            get
            {
                int _numberOfChannelsEnabled = 0;
                for (int i = 0; i <= ChannelArray.GetUpperBound(0); i++)
                {
                    if (ChannelArray[i] != null)
                    {
                        if (ChannelArray[i].Enabled)
                            _numberOfChannelsEnabled += 1;
                    }
                }

                return _numberOfChannelsEnabled;
            }
        }

        /// <summary>
        /// Throws NullReferenceException if the device's Connection is null.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _baseDevice.Connection.IsConnected;
            }
        }

        public Pribero.Connections.IConnection Connection
        {
            get
            {
                return this._baseDevice.Connection;
            }

            // Exceptions from the assignment are discarded, so a rejected connection is not
            // reported; read Connection or IsConnected afterward when the outcome matters.
            set
            {
                try
                {
                    _baseDevice.Connection = value;
                }
                catch (Exception ex)
                {

                }
            }
        }

        /// <summary>
        /// The getter reports base channel 0's rate for the whole device, and an empty Channels
        /// collection makes the index throw.
        /// </summary>
        public double SampleRatePerChannel
        {
            get
            {
                if (typeof(Pribero.Channels.IChannel).IsAssignableFrom(_baseDevice.Channels[0].GetType()))
                {
                    return _baseDevice.Channels[0].SampleRate;
                }
                else
                {
                    throw new NotImplementedException();
                }

            }
            set
            {
                if (typeof(Pribero.Channels.IChannel).IsAssignableFrom(_baseDevice.Channels[0].GetType()))
                {
                    Pribero.Channels.IChannel dqchannel;

                    // Zero, negative and NaN values all fail this test and raise
                    // ArgumentException. A positive value is written to every base channel,
                    // including disabled ones and those with no slot, so all channels stay at one
                    // rate.
                    if (value > 0)
                    {
                        foreach (Pribero.Channels.IChannel dqchannel_loopVariable in _baseDevice.Channels)
                        {
                            dqchannel = dqchannel_loopVariable;
                            dqchannel.SampleRate = value;
                        }

                    }
                    else
                    {
                        throw new ArgumentException();
                    }

                }
                else
                {
                    throw new NotImplementedException();
                }
            }

        }

        /// <summary>
        /// Accepts UsbConnection and any subclass and returns its Port as a string. Any other
        /// connection type throws NotImplementedException, and a null connection throws
        /// NullReferenceException.
        /// </summary>
        public string ComPort
        {
            get
            {
                if (typeof(Pribero.Connections.UsbConnection).IsAssignableFrom(_baseDevice.Connection.GetType()))
                {
                    return Convert.ToString(((Pribero.Connections.UsbConnection)_baseDevice.Connection).Port);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
            set
            {

                if (typeof(Pribero.Connections.UsbConnection).IsAssignableFrom(_baseDevice.Connection.GetType()))
                {
                    ((Pribero.Connections.UsbConnection)_baseDevice.Connection).Port = value;
                    // Connect writes this cached value back onto a UsbConnection. A port set
                    // directly on the connection object is therefore replaced by the last value
                    // set here, and kept if none was set.
                    _commPort = value;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// The getter copies the connection's IPAddress into _IPAddress before returning it. Both
        /// accessors need a TCPConnection or subclass and throw NotImplementedException otherwise.
        /// </summary>
        public string IPAddress
        {
            get
            {
                if (typeof(Pribero.Connections.TCPConnection).IsAssignableFrom(_baseDevice.Connection.GetType()))
                {
                    _IPAddress = ((Pribero.Connections.TCPConnection)_baseDevice.Connection).IPAddress;
                    return _IPAddress;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
            set
            {
                if (typeof(Pribero.Connections.TCPConnection).IsAssignableFrom(_baseDevice.Connection.GetType()))
                    ((Pribero.Connections.TCPConnection)_baseDevice.Connection).IPAddress = value;
                else
                {
                    throw new NotImplementedException();
                }
            }

        }

        /// <summary>
        /// Follows the IPAddress pattern: the getter refreshes _port from the TCPConnection, and
        /// the setter writes the connection without caching. Non-TCP connections throw
        /// NotImplementedException.
        /// </summary>
        public int Port
        {
            get
            {
                if (typeof(Pribero.Connections.TCPConnection).IsAssignableFrom(_baseDevice.Connection.GetType()))
                {
                    _port = ((Pribero.Connections.TCPConnection)_baseDevice.Connection).Port;
                    return _port;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
            set
            {
                if (typeof(Pribero.Connections.TCPConnection).IsAssignableFrom(_baseDevice.Connection.GetType()))
                    ((Pribero.Connections.TCPConnection)_baseDevice.Connection).Port = value;
                else
                {
                    throw new NotImplementedException();
                }
            }

        }

        /// <summary>
        /// The type test only requires a non-null connection; the value is read from the device and
        /// cached in _serialNumber, and a null connection throws NullReferenceException.
        /// </summary>
        public string SerialNumber
        {

            get
            {
                if (typeof(Pribero.Connections.IConnection).IsAssignableFrom(_baseDevice.Connection.GetType()))
                {
                    _serialNumber = _baseDevice.SerialNumber;
                    return _serialNumber;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }

        }

        /// <summary>
        /// Returns the string given to the constructor, even when it matched no device class and a
        /// fallback class was created.
        /// </summary>
        public string Model
        {
            get
            {
                return this._modelNumber;
            }
        }

        /// <summary>
        /// Returns a new array on each call, so reordering or replacing its entries leaves the
        /// device's slots unchanged. The PriberoChannel objects themselves are shared, and
        /// placeholder slots come back as null.
        /// </summary>
        public PriberoChannel[] ChannelArray
        {
            get
            {
                if (typeof(Pribero.Devices.IDevice).IsAssignableFrom(_baseDevice.GetType()))
                {
                    PriberoChannel[] _returnedArray = (PriberoChannel[])this._ChannelList.ToArray().Clone();
                    return _returnedArray;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Any exception from the device's Start is swallowed and reported as GeneralFailure, so
        /// its cause is lost; Success means only that Start returned without throwing.
        /// </summary>
        public StartResultCode Start()
        {

            try
            {
                if (typeof(Pribero.Devices.IDevice).IsAssignableFrom(_baseDevice.GetType()))
                {
                    _baseDevice.Start();
                    return StartResultCode.Success;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
            catch (Exception ex)
            {
                return StartResultCode.GeneralFailure;
            }


        }

        /// <summary>
        /// Unlike Start, exceptions from the device's Stop reach the caller.
        /// </summary>
        public void Stop()
        {

            if (typeof(Pribero.Devices.IDevice).IsAssignableFrom(_baseDevice.GetType()))
            {
                _baseDevice.Stop();
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The return value is numberOfScans as passed in, not a count reported by the device, and
        /// any exception during the copy gives -1. Read NumberOfScansAvailable first to choose a
        /// count that is ready.
        /// </summary>
        public int GetInterleavedBinaryData(short[] destination, int offset, int numberOfScans)
        {
            try
            {
                if (typeof(Pribero.Devices.IDevice).IsAssignableFrom(_baseDevice.GetType()))
                    _baseDevice.GetInterleavedData<short>(destination, offset, numberOfScans);
                return numberOfScans;
            }
            catch (Exception exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Handlers are attached before Connection.Connect is called. Any exception, including one
        /// from a null connection, becomes GeneralFailure.
        /// </summary>
        public ConnectResultCode Connect()
        {
            try
            {
                if (typeof(Pribero.Connections.IConnection).IsAssignableFrom(_baseDevice.Connection.GetType()))
                {


                    // Exact type match, so only a plain UsbConnection gets the cached port
                    // reapplied, and only when ComPort set one.
                    if (_baseDevice.Connection.GetType() == typeof(Pribero.Connections.UsbConnection) && !string.IsNullOrEmpty(_commPort))
                    {

                        ((Pribero.Connections.UsbConnection)_baseDevice.Connection).Port = _commPort;

                    }

                    // Removing before adding keeps one subscription of each handler per
                    // PriberoDevice, so calling Connect again does not make NewData or Gap fire
                    // twice.
                    _baseDevice.NewData -= new Pribero.Devices.NewDataEventHandler(this.OnNewData);
                    _baseDevice.NewData += new Pribero.Devices.NewDataEventHandler(this.OnNewData);

                    _baseDevice.Gap -= new Pribero.Devices.GapEventHandler(this.OnGap);
                    _baseDevice.Gap += new Pribero.Devices.GapEventHandler(this.OnGap);

                    _baseDevice.Connection.Connect();
                    return ConnectResultCode.Success;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
            catch (Exception ex)
            {
                return ConnectResultCode.GeneralFailure;
            }

        }

        /// <summary>
        /// Only closes the connection. The NewData and Gap handlers stay attached, and a later
        /// Connect replaces them rather than adding more. Exceptions become GeneralFailure.
        /// </summary>
        public ConnectResultCode Disconnect()
        {
            try
            {
                if (typeof(Pribero.Connections.IConnection).IsAssignableFrom(_baseDevice.Connection.GetType()))
                {
                    _baseDevice.Connection.Disconnect();

                    return ConnectResultCode.Success;

                }
                else
                {
                    throw new NotImplementedException();
                }

            }
            catch (Exception ex)
            {
                return ConnectResultCode.GeneralFailure;
            }
        }

        /// <summary>
        /// Copies Scans and ChannelsEnabled from the library's event arguments into a new
        /// NewDataEventArgs and re-raises NewData with this PriberoDevice as sender. The cast
        /// expects Pribero.Devices.NewDataEventArgs, and any other argument type throws
        /// InvalidCastException inside the device's event call.
        /// </summary>
        private void OnNewData(System.Object Sender, System.EventArgs e)
        {
            NewDataEventArgs _NewDataArgs = new NewDataEventArgs();
            _NewDataArgs._scans = ((Pribero.Devices.NewDataEventArgs)e).Scans;
            _NewDataArgs._channelsEnabled = ((Pribero.Devices.NewDataEventArgs)e).ChannelsEnabled;

            // Copying the delegate to a local first means a subscriber removed between the null
            // test and the call cannot leave a null delegate to invoke.
            NewDataEventHandler NewDataEvent = this.NewData;
            if ((NewDataEvent != null))
            {
                NewDataEvent(this, _NewDataArgs);
            }
        }

        /// <summary>
        /// Passes the library's gap arguments through unchanged and only replaces the sender with
        /// this PriberoDevice.
        /// </summary>
        private void OnGap(object Sender, EventArgs e)
        {
            GapEventHandler GapEvent = this.Gap;
            if ((GapEvent != null))
            {
                GapEvent(this, e);
            }
        }

        public event NewDataEventHandler NewData;

        /// <summary>
        /// Declared with plain EventArgs; subscribers cast e to NewDataEventArgs to read the scan
        /// count and the enabled-channel count.
        /// </summary>
        public delegate void NewDataEventHandler(object sender, EventArgs e);
        public event GapEventHandler Gap;

        public delegate void GapEventHandler(object sender, EventArgs e);



        #endregion

        #region Private Methods

        /// <summary>
        /// Returns the SampleRate of the first entry that passes the IChannel test, or 0 when none
        /// does or the loop throws.
        /// </summary>
        private double GetActualSampleRate(double _desiredSampleRate)
        {
            try
            {

                double _highestSampleRate = 0;
                int _enabledChannelCount = 0;
                foreach (Pribero.Channels.IChannel _channel in this._ChannelList)
                {
                    if (typeof(Pribero.Channels.IChannel).IsAssignableFrom(_channel.GetType()))
                    {
                        _enabledChannelCount += 1;
                        if (_highestSampleRate == 0)
                            _highestSampleRate = _channel.SampleRate;
                    }
                }

                return _highestSampleRate;
            }
            catch (Exception ex)
            {
                return 0;
            }

        }

        /// <summary>
        /// Counts enabled channels across all base channels, including those with no slot, and
        /// returns -1 if reading the channels throws.
        /// </summary>
        private int GetScanListSize()
        {
            try
            {
                int _enabledChannels = 0;
                foreach (Pribero.Channels.IChannel _channel in this._baseDevice.Channels)
                {

                    if (_channel.Enabled) { _enabledChannels += 1; }
                }
                return _enabledChannels;
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        //_Types is List of Pribero Device Types
        private int FindModelFromString(List<Type> _types, string ModelName)
        {

            Type _thisType;
            string _name;

            try
            {
                for (int i = 0; i <= _types.Count - 1; i++)
                {
                    _thisType = _types[i];
                    // Turns a class name into the hyphenated model form by inserting "-" after the
                    // first two characters, so "DI149" becomes "DI-149". A name shorter than two
                    // characters makes Insert throw, and the method returns -1.
                    _name = (string)_thisType.Name.Insert(2, "-");

                    if (_name == ModelName)
                    {
                        return i;
                    }

                }

                // No match returns 0, the first type in the list, so callers cannot tell a miss
                // from a real match at index 0.
                return 0;
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        /// <summary>
        /// Only a device whose exact class is DI245 is handled. Any other device, or a ChannelType
        /// other than TC or AI, throws inside the try and comes back as GeneralFailure. The library
        /// call runs before the slot is rewrapped, so if rewrapping throws, the device has the new
        /// type while the slot still holds the old wrapper.
        /// </summary>
        public StartResultCode ChangeChannelType(int number, ChannelType newType)
        {
            try
            {

                PriberoChannel _dqChannel;


                if (this._baseDevice.GetType() == typeof(Pribero.Devices.DI245))
                {
                    switch (newType)
                    {

                        case ChannelType.TC:
                            ((Pribero.Devices.DI245)_baseDevice).ChangeChannelType(number, typeof(Pribero.Channels.DI245ThermocoupleIn));
                            break;

                        case ChannelType.AI:
                            ((Pribero.Devices.DI245)_baseDevice).ChangeChannelType(number, typeof(Pribero.Channels.DI245AnalogVoltageIn));
                            break;

                        default:
                            throw new NotImplementedException();

                    }


                    // number indexes the base channel. In the DI-245 layout slots 0-3 hold base
                    // channels 0-3 and slot 8 holds base channel 4.
                    _dqChannel = new PriberoChannel(_baseDevice.Channels[number]);
                    // Arrays returned earlier by ChannelArray still hold the previous
                    // PriberoChannel, so fetch ChannelArray again after a change. A number outside
                    // the layout throws and gives GeneralFailure.
                    _ChannelList[number < 4 ? number : number + 4] = _dqChannel;

                    return StartResultCode.Success;
                }


                throw new NotImplementedException();


            }
            catch (Exception ex)
            {

                return StartResultCode.GeneralFailure;
            }

        }


        #endregion

        #region Feilds
        /// <summary>
        /// The library device that every member forwards to; it is set once, in the public
        /// constructor.
        /// </summary>
        private Pribero.Devices.IDevice _baseDevice;
        /// <summary>
        /// Port string cached by the ComPort setter and reapplied by Connect; an empty string means
        /// no port was set.
        /// </summary>
        private string _commPort;
        internal string _serialNumber;
        private int _newDataMinimum;
        private double _sampleRatePerChannel;
        /// <summary>
        /// Slot layout built by the constructor, with null placeholders; after construction only
        /// ChangeChannelType replaces entries.
        /// </summary>
        private List<PriberoChannel> _ChannelList;
        internal string _modelNumber;
        private int _availableScans;
        private Pribero.Connections.IConnection _connection;
        private int _numberOfChannelsEnabled;
        private int _port;
        private string _IPAddress;
        #endregion

        #region "UDT's"

        /// <summary>
        /// Each member tests the wrapped channel's runtime type for the interface it needs and
        /// throws when that interface is missing. Instances are created only by PriberoDevice,
        /// through the internal constructor.
        /// </summary>
        public class PriberoChannel
        {
            #region CTOR
            private PriberoChannel()
            {

                this._baseChannel = null;
                _channelType = null;
                _inputRangeList = new List<Pribero.Range<double>>();
            }

            /// <summary>
            /// Finds a device class whose name is a prefix of the channel class name and keeps the
            /// remainder as ChannelType. For example, "DI245ThermocoupleIn" with device class
            /// "DI245" gives "ThermocoupleIn". The first matching class in reflection order wins,
            /// and ChannelType stays null if none matches.
            /// </summary>
            internal PriberoChannel(Pribero.Channels.IChannel BaseChannel)
            {
                _inputRangeList = new List<Pribero.Range<double>>();
                Type type = null;

                string _baseChannelName = BaseChannel.GetType().Name;
                System.Reflection.Assembly _PriberoAssembly = System.Reflection.Assembly.GetAssembly(typeof(Pribero.Devices.DI145));
                // Device classes are gathered here, not channel classes, because the prefix being
                // compared is a device class name.
                List<Type> _channelTypes = (from t in _PriberoAssembly.GetTypes() where (typeof(Pribero.Devices.IDevice).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract) select t).ToList();

                foreach (Type type_loopVariable in _channelTypes)
                {
                    type = type_loopVariable;
                    try
                    {
                        // Substring throws when the device class name is longer than the channel
                        // class name, and the empty catch then skips that class. The false
                        // argument makes the comparison case-sensitive.
                        if ((Operators.CompareString(_baseChannelName.Substring(0, type.Name.Length), type.Name, false) == 0))
                        {
                            _channelType = _baseChannelName.Substring(type.Name.Length);
                            break;
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }

                _baseChannel = BaseChannel;
            }

            #endregion Constructor


            #region Methods
            public bool Enabled
            {
                get
                {
                    if (typeof(Pribero.Channels.IChannel).IsAssignableFrom(_baseChannel.GetType()))
                    {
                        return _baseChannel.Enabled;
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }
                set
                {

                    // A null base channel throws NotImplementedException here, while the getter
                    // would throw NullReferenceException.
                    if (Information.IsNothing(_baseChannel)) throw new NotImplementedException();

                    if (typeof(Pribero.Channels.IChannel).IsAssignableFrom(_baseChannel.GetType()))
                    {
                        _baseChannel.Enabled = value;
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }
            }

            public string ChannelType
            {
                get
                {
                    return _channelType;
                }
            }

            public List<Pribero.Range<double>> ListOfInputRanges
            {
                get
                {
                    if (typeof(Pribero.Channels.IIn).IsAssignableFrom(_baseChannel.GetType()))
                    {
                        return ((Pribero.Channels.IIn)_baseChannel).PossibleInputRanges;
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }
            }

            public Pribero.Range<double> InputRange
            {
                get
                {
                    if (typeof(Pribero.Channels.IIn).IsAssignableFrom(_baseChannel.GetType()))
                    {
                        return ((Pribero.Channels.IIn)_baseChannel).InputRange;
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }
                set
                {
                    if (typeof(Pribero.Channels.IIn).IsAssignableFrom(_baseChannel.GetType()))
                    {
                        ((Pribero.Channels.IIn)_baseChannel).InputRange = value;
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }
            }

            /// <summary>
            /// Samples waiting on this channel; PriberoDevice.NumberOfScansAvailable takes the
            /// minimum of this value over enabled channels.
            /// </summary>
            public int NumberOfSamplesAvailable
            {
                get
                {
                    if (typeof(Pribero.Channels.IIn).IsAssignableFrom(_baseChannel.GetType()))
                    {
                        return ((Pribero.Channels.IIn)_baseChannel).Available;
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }
            }

            /// <summary>
            /// Returns the count reported by the library's GetData, unlike
            /// PriberoDevice.GetInterleavedBinaryData, which echoes the request.
            /// </summary>
            public int GetBinaryData(short[] destination, int offset, int count)
            {
                if (typeof(Pribero.Channels.IIn).IsAssignableFrom(_baseChannel.GetType()))
                {
                    return ((Pribero.Channels.IIn)_baseChannel).GetData<short>(destination, offset, count);
                }
                else
                {
                    throw new NotImplementedException();
                }

            }

            public void Write(short value)
            {
                // The channel must be both IDigital and IOut, and the non-short-circuit &
                // evaluates both tests. The value is sent through SetData as a one-element array.
                if ((typeof(Pribero.Channels.IDigital).IsAssignableFrom(_baseChannel.GetType()) & typeof(Pribero.Channels.IOut).IsAssignableFrom(_baseChannel.GetType())))
                {
                    short[] _sArray = { value };
                    ((Pribero.Channels.IOut)_baseChannel).SetData(_sArray, 0, 1);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }

            /// <summary>
            /// Only counter channels qualify; others throw NotSupportedException, unlike the
            /// NotImplementedException used by the other members.
            /// </summary>
            public void Reset()
            {
                if (typeof(Pribero.Channels.ICounter).IsAssignableFrom(_baseChannel.GetType()))
                    ((Pribero.Channels.ICounter)_baseChannel).Reset();
                else
                {
                    throw new NotSupportedException();
                }
            }

            /// <summary>
            /// Only thermocouple channels support this; others throw NotImplementedException from
            /// either accessor.
            /// </summary>
            public Pribero.TCTypeName TCType
            {
                get
                {
                    if (typeof(Pribero.Channels.IThermocouple).IsAssignableFrom(_baseChannel.GetType()))
                    {
                        return ((Pribero.Channels.IThermocouple)_baseChannel).Type;
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }
                set
                {

                    if (typeof(Pribero.Channels.IThermocouple).IsAssignableFrom(_baseChannel.GetType()))
                    {
                        ((Pribero.Channels.IThermocouple)_baseChannel).Type = value;
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }
            }
            #endregion

            #region Fields
            /// <summary>
            /// Set only by the internal constructor; the private constructor leaves it null.
            /// </summary>
            private Pribero.Channels.IChannel _baseChannel;
            private string _channelType;
            private List<Pribero.Range<double>> _inputRangeList;
            #endregion

        }

        #endregion
    }



}
