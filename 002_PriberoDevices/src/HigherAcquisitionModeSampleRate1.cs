/*
 * Finds a sample count per acquisition block and a device clock divisor whose achieved rate,
 * baseClock / (samples * divisor), comes closest to a requested sample rate, then writes both
 * values back. A static table lists the exact device types that are handled and the channel types
 * each one accepts, and both public entry points check against it first.
 * SetSampleRateOnInputChannel tunes a single channel, while SetSampleRateOnInputChannels applies
 * one sample count to every channel with an acquisition mode. Both pass the search to
 * SampleRateParameters and write the divisor into slot 0 of the device's divisor list, not into a
 * channel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Pribero.Devices
{
    public static class HigherAcquisitionModeSampleRate1
    {
        static HigherAcquisitionModeSampleRate1()
        {
            // Keys are matched against device.GetType() exactly, so a subclass of a listed device
            // is rejected; the channel lists are tested with IsAssignableFrom instead, so derived
            // channel types are accepted.
            SupportedDeviceAndChannelTypes = new Dictionary<Type, IReadOnlyList<Type>>
            {
                [typeof(DI1120.Device)] = new List<Type>
                {
                    typeof(DI1120.AnalogVoltageIn),
                    typeof(DI1120.DigitalIn),
                    typeof(DI1120.CounterIn),
                    typeof(DI1120.FrequencyIn)
                },
                [typeof(DI2108.Device)] = new List<Type>
                {
                    typeof(DI2108.AnalogVoltageIn),
                    typeof(DI2108.DigitalIn),
                    typeof(DI2108.CounterIn),
                    typeof(DI2108.FrequencyIn)
                },
                [typeof(DI2108P.Device)] = new List<Type>
                {
                    typeof(DI2108P.AnalogVoltageIn),
                    typeof(DI2108P.DigitalIn),
                    typeof(DI2108P.CounterIn),
                    typeof(DI2108P.FrequencyIn)
                },
                [typeof(DI4108.Device)] = new List<Type>
                {
                    typeof(DI4108.AnalogVoltageIn),
                    typeof(DI4108.DigitalIn),
                    typeof(DI4108.CounterIn),
                    typeof(DI4108.FrequencyIn)
                },
                [typeof(DI4208.Device)] = new List<Type>
                {
                    typeof(DI4208.AnalogVoltageIn),
                    typeof(DI4208.DigitalIn),
                    typeof(DI4208.CounterIn),
                    typeof(DI4208.FrequencyIn)
                }
            };

        }

        /// <summary>
        /// Set once by the static constructor and read by both public methods; the private setter
        /// keeps callers from replacing the table.
        /// </summary>
        public static IReadOnlyDictionary<Type, IReadOnlyList<Type>> SupportedDeviceAndChannelTypes { get; private set; }

        /// <summary>
        /// Checks the arguments, the device type and the channel type, then checks the requested
        /// rate against the channel's own range before searching. ArgumentNullException,
        /// NotSupportedException and ArgumentOutOfRangeException are all thrown before anything is
        /// written. On success the divisor goes to device slot 0 and the sample count goes to this
        /// channel only.
        /// </summary>
        public static void SetSampleRateOnInputChannel(IDevice device, IChannelIn channel, Double sampleRate)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            if (channel == null)
                throw new ArgumentNullException(nameof(channel));

            IReadOnlyList<Type> supportedChannelTypes;

            if (!SupportedDeviceAndChannelTypes.TryGetValue(device.GetType(), out supportedChannelTypes))
                throw new NotSupportedException("Unsupported device.");

            var supported = false;
            foreach (var t in supportedChannelTypes)
            {
                // Any listed type that the channel's runtime type equals or derives from counts as
                // a match; letting the loop run to the end does not change the outcome.
                if (t.GetTypeInfo().IsAssignableFrom(channel.GetType().GetTypeInfo()))
                    supported = true;
            }

            if (!supported)
                throw new NotSupportedException("Unsupported channel.");

            // These casts are not null-checked, so the device must implement
            // IReadOnlyDeviceBaseClock and IClockDivisors, and the channel must implement
            // IChannelSampleRate and IAcquisitionMode.
            var _device = device as IReadOnlyDeviceBaseClock;
            var _clockDivisors = device as IClockDivisors;

            var _sampleRate = channel as IChannelSampleRate;
            var _aqMode = channel as IAcquisitionMode;

            # region Exception Handling
            if (!_sampleRate.SupportedSampleRateRange.ContainsValue(sampleRate))
                throw new ArgumentOutOfRangeException(nameof(sampleRate));
            #endregion

            // These starting values do not reach the device, because SampleRateParameters assigns
            // both out parameters.
            int colAqMode = _aqMode.AcquisitionMode.SupportedSamplesRange.Maximum;
            int colClockDivisor = (int)_clockDivisors.SupportedClockDivisorsRange[0].Maximum;

            SampleRateParameters(_device.BaseClock, _clockDivisors.SupportedClockDivisorsRange[0], _aqMode, sampleRate, out colAqMode, out colClockDivisor);

            // Both writes come after every check and the search, so input that fails validation
            // leaves the device and channel unchanged.
            _clockDivisors.ClockDivisors[0] = colClockDivisor;
            _aqMode.AcquisitionMode.Samples = colAqMode;
        }

        /// <summary>
        /// Applies one rate to the whole device. It takes the rate range and acquisition-mode
        /// limits from the first suitable input channel, runs the same search, writes one divisor
        /// to device slot 0, and gives every channel that has an acquisition mode the same sample
        /// count.
        /// </summary>
        public static void SetSampleRateOnInputChannels(IDevice device, double sampleRate)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            if (!SupportedDeviceAndChannelTypes.ContainsKey(device.GetType()))
                throw new NotSupportedException("Unsupported device.");

            var _device = device as IReadOnlyDeviceBaseClock;
            var _clockDivisors = device as IClockDivisors;
            var _dy_clockDivisors = device as Dynamic.IClockDivisors;

            Dynamic.IReadOnlyChannelSampleRate _sampleRate = null;
            IAcquisitionMode _aqMode = null;

            // Breaks at the first channel that is an input and exposes both a dynamic sample-rate
            // range and an acquisition mode; that channel's sample-count limits drive the search
            // for all channels.
            for (int ch = 0; ch < device.Channels.Count; ch++)
            {
                _sampleRate = device.Channels[ch] as Dynamic.IReadOnlyChannelSampleRate;
                _aqMode = device.Channels[ch] as IAcquisitionMode;

                if (device.Channels[ch] is IChannelIn 
                    && _sampleRate != null 
                    && _aqMode != null)
                    break;
            }
            
            // When the device has no channels the loop never runs, both stay null, and this
            // throws.
            if (_sampleRate == null
                || _aqMode == null)
                throw new NotSupportedException("No supported channels found.");

            # region Exception Handling
            // The range is requested with the device passed in, whereas the single-channel method
            // reads SupportedSampleRateRange directly from the channel.
            if (!_sampleRate.GetSupportedSampleRateRange(device).ContainsValue(sampleRate))
                throw new ArgumentOutOfRangeException(nameof(sampleRate));
            #endregion

            int colAqMode = _aqMode.AcquisitionMode.SupportedSamplesRange.Maximum;
            int colClockDivisor = (int)_dy_clockDivisors.SupportedClockDivisorsRange[0].Minimum;

            // The divisor range comes from the Dynamic.IClockDivisors view, but the result is
            // written through IClockDivisors, so the device must implement both.
            SampleRateParameters(_device.BaseClock, _dy_clockDivisors.SupportedClockDivisorsRange[0], _aqMode, sampleRate, out colAqMode, out colClockDivisor);

            _clockDivisors.ClockDivisors[0] = colClockDivisor;

            // Channels without IAcquisitionMode are skipped; every other channel, input or not,
            // gets the same sample count.
            foreach (var channel in device.Channels)
            {
                _aqMode = channel as IAcquisitionMode;

                if (_aqMode == null)
                    continue;

                _aqMode.AcquisitionMode.Samples = colAqMode;
            }
        }

        /// <summary>
        /// Runs two greedy searches over sample count and divisor and keeps the one that lands
        /// closer to sampleRate. The first search lowers the sample count and then raises the
        /// divisor. The second raises the divisor and then lowers the sample count. Lowering
        /// samples raises the achieved rate, and raising the divisor lowers it.
        /// </summary>
        private static void SampleRateParameters(double baseClock, Collections.IReadOnlyRange<double>clockDivisorsRange, IAcquisitionMode _IAcquisitionMode, double sampleRate, out int aqModeSamples, out int clockDivisor)
        {
            aqModeSamples = _IAcquisitionMode.AcquisitionMode.SupportedSamplesRange.Maximum;
            clockDivisor = (int)clockDivisorsRange.Minimum;

            // Both searches begin from the same corner: the largest allowed sample count and the
            // smallest divisor.
            var calcSampleRate = baseClock / (aqModeSamples * clockDivisor);

            // Stops at the first count whose rate reaches the target, or at the minimum count.
            while (aqModeSamples > _IAcquisitionMode.AcquisitionMode.SupportedSamplesRange.Minimum
                && calcSampleRate < sampleRate)
            {
                aqModeSamples--;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor);
            }

            // Goes back to samples + 1 when that rate falls short of the target by less than the
            // current rate exceeds it.
            if (aqModeSamples < _IAcquisitionMode.AcquisitionMode.SupportedSamplesRange.Maximum
                && sampleRate - baseClock / ((aqModeSamples + 1) * clockDivisor) < calcSampleRate - sampleRate)
            {
                aqModeSamples++;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor);
            }

            #region Try to fill space available.
            // Stops at the first divisor whose rate is at or below the target, or at the maximum
            // divisor; with the example at the end, this reaches divisor 4 at 25.
            while (clockDivisor < clockDivisorsRange.Maximum
                && calcSampleRate > sampleRate)
            {
                clockDivisor++;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor);
            }

            // Goes back one divisor when that rate's excess is smaller than the current shortfall;
            // in the example, (10, 4) at 25 becomes (10, 3) at 33.33.
            if (clockDivisor > clockDivisorsRange.Minimum
                && baseClock / (aqModeSamples * (clockDivisor - 1)) - sampleRate < sampleRate - calcSampleRate)
            {
                clockDivisor--;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor);
            }
            #endregion

            // Keeps the first search's result while the second search reuses the out parameters.
            var temp1 = new Tuple<int, int>(aqModeSamples, clockDivisor);

            // The second search restarts from the same corner but adjusts the divisor before the
            // sample count.
            aqModeSamples = _IAcquisitionMode.AcquisitionMode.SupportedSamplesRange.Maximum;
            clockDivisor = (int)clockDivisorsRange.Minimum;

            calcSampleRate = baseClock / (aqModeSamples * clockDivisor);

            while (clockDivisor < clockDivisorsRange.Maximum
                && calcSampleRate > sampleRate)
            {
                clockDivisor++;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor);
            }

            // Compares calcSampleRate minus the rate one divisor lower against the current
            // shortfall; in the example this test does not pass, so the divisor stays at 4.
            if (clockDivisor > clockDivisorsRange.Minimum
                && calcSampleRate - baseClock / (aqModeSamples * (clockDivisor - 1)) > sampleRate - calcSampleRate)
            {
                clockDivisor--;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor);
            }

            // With the divisor fixed, the sample count is lowered; in the example it goes 10, 9, 8
            // and ends at 31.25.
            while (aqModeSamples > _IAcquisitionMode.AcquisitionMode.SupportedSamplesRange.Minimum
                && calcSampleRate < sampleRate)
            {
                aqModeSamples--;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor);
            }
            
            if (aqModeSamples < _IAcquisitionMode.AcquisitionMode.SupportedSamplesRange.Maximum 
                && sampleRate - baseClock / ((aqModeSamples + 1) * clockDivisor) < calcSampleRate - sampleRate)
            {
                aqModeSamples++;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor);
            }

            // The first result wins only if its absolute error is strictly smaller, so ties go to
            // the second. Example with baseClock 1000, samples 1..10, divisor 1..100 and target
            // 30: the first search gives (10, 3) at 33.33 with error 3.33, the second gives (8, 4)
            // at 31.25 with error 1.25, so (8, 4) is kept.
            if (Math.Abs(baseClock / (temp1.Item1 * temp1.Item2) - sampleRate) < Math.Abs(calcSampleRate - sampleRate))
            {
                aqModeSamples = temp1.Item1;
                clockDivisor = temp1.Item2;
            }
        }

        /// <summary>
        /// Lowers the sample count from its maximum, with the divisor fixed, until the rate reaches
        /// sampleRate. It steps back one count if that is closer, passes the count out and returns
        /// the achieved rate.
        /// </summary>
        private static double DecAqModeSamples(double baseClock, double clockDivisor, Collections.IReadOnlyRange<int> aqModeSamplesRange, double sampleRate, out int aqModeSamples)
        {
            aqModeSamples = aqModeSamplesRange.Maximum;
            var calcSampleRate = baseClock / (aqModeSamples * clockDivisor);

            while (aqModeSamples > aqModeSamplesRange.Minimum
                && calcSampleRate < sampleRate)
            {
                aqModeSamples--;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor);
            }

            if (aqModeSamples < aqModeSamplesRange.Maximum
                && sampleRate - baseClock / ((aqModeSamples + 1) * clockDivisor) < calcSampleRate - sampleRate)
            {
                aqModeSamples++;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor);
            }

            return calcSampleRate;
        }

        /// <summary>
        /// Raises the divisor from its minimum, with the sample count fixed, until the rate is at
        /// or below sampleRate, and may step back one divisor. It passes the divisor out and
        /// returns the resulting rate.
        /// </summary>
        private static double IncClockDivisor(double baseClock, Collections.IReadOnlyRange<double> clockDivisorsRange, int aqModeSamples, double sampleRate, out int clockDivisor)
        {
            clockDivisor = (int)clockDivisorsRange.Minimum;
            var calcSampleRate = baseClock / (aqModeSamples * clockDivisor);

            while (clockDivisor < clockDivisorsRange.Maximum
                && calcSampleRate > sampleRate)
            {
                clockDivisor++;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor);
            }

            if (clockDivisor > clockDivisorsRange.Minimum
                && calcSampleRate - baseClock / (clockDivisor - 1) > sampleRate - calcSampleRate)
            {
                clockDivisor--;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor);
            }

            return calcSampleRate;
        }
    }
}
