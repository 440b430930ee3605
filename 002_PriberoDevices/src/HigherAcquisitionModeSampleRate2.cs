/*
 * Runs the same samples-and-divisor search for the DI2008 device, but with the number of analog
 * input channels as a third factor, so the achieved rate is baseClock / (samples * divisor *
 * channels). The static table holds only DI2008.Device, and its accepted channels include a
 * thermocouple input. Each public method counts the analog inputs with CountAnalogChannelsIn,
 * passes that count to SampleRateParameters, and then writes the divisor to device slot 0 and the
 * sample count to one channel or to all of them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Pribero.Devices.DI2008;

namespace Pribero.Devices
{
    public static class HigherAcquisitionModeSampleRate2
    {
        static HigherAcquisitionModeSampleRate2()
        {
            // There is one key, the exact DI2008.Device type, matched via GetType(), so derived
            // device types are not found; channel types are matched by assignability.
            SupportedDeviceAndChannelTypes = new Dictionary<Type, IReadOnlyList<Type>>
            {
                [typeof(DI2008.Device)] = new List<Type>
                {
                    typeof(DI2008.AnalogVoltageIn),
                    typeof(DI2008.DigitalIn),
                    typeof(DI2008.CounterIn),
                    typeof(DI2008.FrequencyIn),
                    typeof(DI2008.ThermocoupleIn)
                }
            };
        }

        public static IReadOnlyDictionary<Type, IReadOnlyList<Type>> SupportedDeviceAndChannelTypes { get; private set; }

        /// <summary>
        /// Single-channel entry point. After the null, device and channel checks, it counts analog
        /// inputs, validates the rate against the channel's own range and runs the search with that
        /// count. It then writes divisor slot 0 on the device and the sample count on this channel
        /// only.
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
                // a match.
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

            #region Records Analog Input Channels if possible.
            var num = 0;
            // Device resolves to DI2008.Device through the using directive; that is the only table
            // key, so a device that passed the type check always matches here.
            if (device is Device _deviceDI2008)
                num = _deviceDI2008.CountAnalogChannelsIn();
            #endregion

            # region Exception Handling
            if (!_sampleRate.SupportedSampleRateRange.ContainsValue(sampleRate))
                throw new ArgumentOutOfRangeException(nameof(sampleRate));
            #endregion

            // These starting values are overwritten, because SampleRateParameters assigns both out
            // parameters.
            int colAqMode = _aqMode.AcquisitionMode.SupportedSamplesRange.Maximum;
            int colClockDivisor = (int)_clockDivisors.SupportedClockDivisorsRange[0].Maximum;

            // num is the channels factor, so every candidate pair is judged by its rate divided by
            // the analog input count.
            SampleRateParameters(_device.BaseClock, _clockDivisors.SupportedClockDivisorsRange[0], _aqMode, sampleRate, num, out colAqMode, out colClockDivisor);

            _clockDivisors.ClockDivisors[0] = colClockDivisor;
            _aqMode.AcquisitionMode.Samples = colAqMode;
        }

        /// <summary>
        /// Whole-device version. It counts analog inputs, takes limits from the first suitable
        /// input channel, runs the search, writes one divisor to device slot 0 and gives the same
        /// sample count to every channel with an acquisition mode.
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

            #region Records Analog Input Channels if possible.
            var num = 0;
            // The count is taken from the device, not from the channel chosen below.
            if (device is Device _deviceDI2008)
                num = _deviceDI2008.CountAnalogChannelsIn();
            #endregion

            // Breaks at the first input channel that has both a dynamic rate range and an
            // acquisition mode; its sample-count limits drive the search.
            for (int ch = 0; ch < device.Channels.Count; ch++)
            {
                _sampleRate = device.Channels[ch] as Dynamic.IReadOnlyChannelSampleRate;
                _aqMode = device.Channels[ch] as IAcquisitionMode;

                if (device.Channels[ch] is IChannelIn 
                    && _sampleRate != null 
                    && _aqMode != null)
                    break;
            }

            // With no channels at all, both stay null and this throws NotSupportedException.
            if (_sampleRate == null 
                || _aqMode == null)
                throw new NotSupportedException("No supported channels found.");

            # region Exception Handling
            if (!_sampleRate.GetSupportedSampleRateRange(device).ContainsValue(sampleRate))
                throw new ArgumentOutOfRangeException(nameof(sampleRate));
            #endregion

            int colAqMode = _aqMode.AcquisitionMode.SupportedSamplesRange.Maximum;
            int colClockDivisor = (int)_dy_clockDivisors.SupportedClockDivisorsRange[0].Minimum;

            // The divisor range comes from the Dynamic.IClockDivisors view but is written through
            // IClockDivisors, so the device must implement both.
            SampleRateParameters(_device.BaseClock, _dy_clockDivisors.SupportedClockDivisorsRange[0], _aqMode, sampleRate, num, out colAqMode, out colClockDivisor);

            _clockDivisors.ClockDivisors[0] = colClockDivisor;

            // Skips channels without IAcquisitionMode; every other channel, input or not, gets
            // colAqMode.
            foreach (var channel in device.Channels)
            {
                _aqMode = channel as IAcquisitionMode;

                if (_aqMode == null)
                    continue;

                _aqMode.AcquisitionMode.Samples = colAqMode;
            }
        }

        /// <summary>
        /// Two greedy searches, each keeping its rate at baseClock / (samples * divisor *
        /// channels), with the closer result kept. If channels is 0 the int product is 0, and each
        /// rate becomes a double division by zero, which gives infinity for a positive base clock.
        /// </summary>
        private static void SampleRateParameters(double baseClock, Collections.IReadOnlyRange<double>clockDivisorsRange, IAcquisitionMode _IAcquisitionMode, double sampleRate, int channels, out int aqModeSamples, out int clockDivisor)
        {
            aqModeSamples = _IAcquisitionMode.AcquisitionMode.SupportedSamplesRange.Maximum;
            clockDivisor = (int)clockDivisorsRange.Minimum;

            // Both searches start at the largest sample count and the smallest divisor.
            var calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);

            // Lowering samples raises the rate; this stops once the target is reached or at the
            // minimum count.
            while (aqModeSamples > _IAcquisitionMode.AcquisitionMode.SupportedSamplesRange.Minimum
                && calcSampleRate < sampleRate)
            {
                aqModeSamples--;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);
            }

            // Goes back to samples + 1 when that rate's shortfall is smaller than the current
            // excess.
            if (aqModeSamples < _IAcquisitionMode.AcquisitionMode.SupportedSamplesRange.Maximum
                && sampleRate - baseClock / ((aqModeSamples + 1) * clockDivisor * channels) < calcSampleRate - sampleRate)
            {
                aqModeSamples++;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);
            }

            #region Try to fill space available.
            // Raises the divisor until the rate is at or below the target, or the maximum divisor
            // is reached.
            while (clockDivisor < clockDivisorsRange.Maximum
                && calcSampleRate > sampleRate)
            {
                clockDivisor++;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);
            }

            // Goes back one divisor when that rate's excess is smaller than the current shortfall;
            // in the example, (10, 4) at 12.5 becomes (10, 3) at 16.67.
            if (clockDivisor > clockDivisorsRange.Minimum
                && baseClock / (aqModeSamples * (clockDivisor - 1) * channels) - sampleRate < sampleRate - calcSampleRate)
            {
                clockDivisor--;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);
            }
            #endregion

            // Keeps the first result while the out parameters are reused.
            var temp1 = new Tuple<int, int>(aqModeSamples, clockDivisor);

            // The second search resets to the same corner and adjusts the divisor first.
            aqModeSamples = _IAcquisitionMode.AcquisitionMode.SupportedSamplesRange.Maximum;
            clockDivisor = (int)clockDivisorsRange.Minimum;

            calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);

            while (clockDivisor < clockDivisorsRange.Maximum
                && calcSampleRate > sampleRate)
            {
                clockDivisor++;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);
            }

            // In the example this test does not pass, so the divisor stays at 4 with a rate of
            // 12.5.
            if (clockDivisor > clockDivisorsRange.Minimum
                && calcSampleRate - baseClock / (aqModeSamples * (clockDivisor - 1) * channels) > sampleRate - calcSampleRate)
            {
                clockDivisor--;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);
            }

            // With the divisor fixed, samples go 10, 9, 8 in the example, reaching 15.63.
            while (aqModeSamples > _IAcquisitionMode.AcquisitionMode.SupportedSamplesRange.Minimum
                && calcSampleRate < sampleRate)
            {
                aqModeSamples--;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);
            }

            // In the example, 9 samples (13.89) would be further off than 8 (15.63), so no step
            // back happens.
            if (aqModeSamples < _IAcquisitionMode.AcquisitionMode.SupportedSamplesRange.Maximum
                && sampleRate - baseClock / ((aqModeSamples + 1) * clockDivisor * channels) < calcSampleRate - sampleRate)
            {
                aqModeSamples++;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);
            }

            // The first result wins only if it is strictly closer. Example with baseClock 1000,
            // channels 2, samples 1..10, divisor 1..100 and target 15: the first search gives (10,
            // 3) at 16.67 with error 1.67, the second gives (8, 4) at 15.63 with error 0.63, so
            // (8, 4) is kept.
            if (Math.Abs(baseClock / (temp1.Item1 * temp1.Item2 * channels) - sampleRate) < Math.Abs(calcSampleRate - sampleRate))
            {
                aqModeSamples = temp1.Item1;
                clockDivisor = temp1.Item2;
            }
        }

        /// <summary>
        /// Lowers samples from the maximum, with the divisor and channel count fixed, until the
        /// rate reaches sampleRate. It may step back one count, passes the count out and returns
        /// the rate.
        /// </summary>
        private static double DecAqModeSamples(double baseClock, double clockDivisor, Collections.IReadOnlyRange<int> aqModeSamplesRange, double sampleRate, int channels, out int aqModeSamples)
        {
            aqModeSamples = aqModeSamplesRange.Maximum;
            var calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);

            while (aqModeSamples > aqModeSamplesRange.Minimum
                && calcSampleRate < sampleRate)
            {
                aqModeSamples--;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);
            }

            if (aqModeSamples < aqModeSamplesRange.Maximum
                && sampleRate - baseClock / ((aqModeSamples + 1) * clockDivisor * channels) < calcSampleRate - sampleRate)
            {
                aqModeSamples++;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);
            }

            return calcSampleRate;
        }

        /// <summary>
        /// Raises the divisor from the minimum until the rate is at or below sampleRate, then steps
        /// back one divisor if that rate's excess is smaller than the current shortfall. It passes
        /// the divisor out and returns the rate.
        /// </summary>
        private static double IncClockDivisor(double baseClock, Collections.IReadOnlyRange<double> clockDivisorsRange, int aqModeSamples, double sampleRate, int channels, out int clockDivisor)
        {
            clockDivisor = (int)clockDivisorsRange.Minimum;
            var calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);

            while (clockDivisor < clockDivisorsRange.Maximum
                && calcSampleRate > sampleRate)
            {
                clockDivisor++;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);
            }

            if (clockDivisor > clockDivisorsRange.Minimum
                && calcSampleRate - baseClock / (aqModeSamples * (clockDivisor - 1) * channels) > sampleRate - calcSampleRate)
            {
                clockDivisor--;
                calcSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);
            }

            return calcSampleRate;
        }
    }
}
