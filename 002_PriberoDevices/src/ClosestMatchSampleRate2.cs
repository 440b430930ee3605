/*
 * Chooses a clock divisor and acquisition-mode sample count for two device types, so that the base
 * clock divided by samples, divisor and the number of counted input channels lands nearest a
 * requested rate. Both public methods check the exact device type against the table and the rate
 * against a supported range. They then get a channel count from a device-specific method and call
 * SampleRateParameters. That method compares four candidates from DecAqModeSamples and
 * IncClockDivisor and reruns one helper to settle the remaining value. The divisor goes to the
 * device's first clock divisor slot and the count to acquisition modes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Pribero.Collections;

namespace Pribero.Devices
{
    public static class ClosestMatchSampleRate2
    {
        /// <summary>
        /// Lookups use the exact runtime type, so only these two device classes pass; the channel
        /// lists also allow subclasses.
        /// </summary>
        public static IReadOnlyDictionary<Type, IReadOnlyList<Type>> SupportedDeviceAndChannelTypes { get; private set; }

        static ClosestMatchSampleRate2()
        {
            SupportedDeviceAndChannelTypes = new Dictionary<Type, IReadOnlyList<Type>>
            {
                { typeof(DI2008.Device), new List<Type>()
                                         {
                                             typeof(DI2008.AnalogVoltageIn),
                                             typeof(DI2008.DigitalIn),
                                             typeof(DI2008.CounterIn),
                                             typeof(DI2008.FrequencyIn),
                                             typeof(DI2008.ThermocoupleIn)
                                         }
                },
                { typeof(DI2108P.Device), new List<Type>()
                                         {
                                             typeof(DI2108P.AnalogVoltageIn),
                                             typeof(DI2108P.DigitalIn),
                                             typeof(DI2108P.CounterIn),
                                             typeof(DI2108P.FrequencyIn),
                                         }
                }
            };
        }

        /// <summary>
        /// Every check throws before any write, so a rejected device, channel or rate leaves
        /// settings untouched.
        /// </summary>
        public static void SetSampleRateOnInputChannel(IDevice device, IChannelIn channel, double sampleRate)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (channel == null) throw new ArgumentNullException("channel");
            IReadOnlyList<Type> channelTypes;
            if (!SupportedDeviceAndChannelTypes.TryGetValue(device.GetType(), out channelTypes)) throw new NotSupportedException("Unsupported device.");
            bool channelSupported = false;
            foreach(Type chanT in channelTypes)
            {
                // Any listed type that the channel's type can be assigned to marks it supported;
                // the loop does not stop early.
                if (chanT.GetTypeInfo().IsAssignableFrom(channel.GetType().GetTypeInfo()))
                    channelSupported = true;
            }
            if (!channelSupported) throw new NotSupportedException("Unsupported channel.");
            IReadOnlyDeviceBaseClock deviceBaseClock = device as IReadOnlyDeviceBaseClock;
            IClockDivisors deviceClockDivisors = device as IClockDivisors;
            IChannelSampleRate channelSampleRate = channel as IChannelSampleRate;
            IAcquisitionMode channelAcqMode = channel as IAcquisitionMode;
            // The table check above admits only DI2008.Device and DI2108P.Device, so one of the
            // two branches below sets this count.
            int channels = 0;
            DI2008.Device di2008 = device as DI2008.Device;
            // DI2008 counts analog inputs and DI2108P counts scan inputs. The count multiplies
            // into every rate formula, so more channels give a lower rate for the same divisor and
            // sample count.
            if(di2008 != null)
                channels = di2008.CountAnalogChannelsIn();
            else
            {
                DI2108P.Device di2108p = device as DI2108P.Device;
                if(di2108p != null)
                    channels = di2108p.CountScanChannelsIn();
            }
            // The range is the channel's fixed SupportedSampleRateRange property; the
            // multi-channel method instead computes it with the device.
            if (!((IReadOnlyChannelSampleRate)channelSampleRate).SupportedSampleRateRange.ContainsValue(sampleRate))
                throw new ArgumentOutOfRangeException("sampleRate");
            // Both starting values are placeholders, replaced by the out arguments on every path.
            int aqModeSamples = 1;
            int clockDivisor = checked((int)deviceClockDivisors.SupportedClockDivisorsRange[0].Maximum);
            SampleRateParameters(deviceBaseClock.BaseClock, deviceClockDivisors.SupportedClockDivisorsRange[0],
                                 channelAcqMode, sampleRate, channels, out aqModeSamples, out clockDivisor);
            
            // Only ClockDivisors[0] is written, and the sample count only when the channel has an
            // acquisition mode.
            deviceClockDivisors.ClockDivisors[0] = (double)clockDivisor;
            if (channelAcqMode != null)
                channelAcqMode.AcquisitionMode.Samples = aqModeSamples;
        }

        /// <summary>
        /// One rate for the whole device. The range and count limits come from the first suitable
        /// input channels, and the count is written to every channel with an acquisition mode.
        /// </summary>
        public static void SetSampleRateOnInputChannels(IDevice device, double sampleRate)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (!SupportedDeviceAndChannelTypes.ContainsKey(device.GetType()))
                throw new NotSupportedException("Unsupported device.");
            IReadOnlyDeviceBaseClock deviceBaseClock = device as IReadOnlyDeviceBaseClock;
            IClockDivisors deviceClockDivisors = device as IClockDivisors;
            Devices.Dynamic.IClockDivisors dynamicClockDivisors = device as Devices.Dynamic.IClockDivisors;
            Devices.Dynamic.IReadOnlyChannelSampleRate channelSampleRate = null;
            IAcquisitionMode channelAcqMode = null;
            int channels = 0;

            DI2008.Device di2008 = device as DI2008.Device;
            if(di2008 != null)
                channels = di2008.CountAnalogChannelsIn();
            else
            {
                DI2108P.Device di2108p = device as DI2108P.Device;
                if(di2108p!=null)
                    channels = di2108p.CountScanChannelsIn();
            }

            int x;
            // On break, x points at the first input channel that offers the dynamic sample-rate
            // interface.
            for(x=0; x<device.Channels.Count; x = checked(x+1))
            {
                channelSampleRate = device.Channels[x] as Devices.Dynamic.IReadOnlyChannelSampleRate;
                channelAcqMode = device.Channels[x] as IAcquisitionMode;
                if (device.Channels[x] is IChannelIn && channelSampleRate != null)
                    break;
            }

            // Resumes at that index, so that channel's own acquisition mode is preferred over a
            // later input's.
            for(; x<device.Channels.Count; x = checked(x+1))
            {
                channelAcqMode = device.Channels[x] as IAcquisitionMode;
                if (device.Channels[x] is IChannelIn && channelAcqMode != null)
                    break;
            }

            if (channelSampleRate == null) throw new NotSupportedException("No supported channels found.");
            // The range is computed with the device as an argument.
            if (!channelSampleRate.GetSupportedSampleRateRange(device).ContainsValue(sampleRate))
                throw new ArgumentOutOfRangeException("sampleRate");
            int aqModeSamples = 1;
            // Limits come from the dynamic divisor interface, while the result is stored through
            // the static one.
            int clockDivisor = checked((int)dynamicClockDivisors.SupportedClockDivisorsRange[0].Minimum);
            SampleRateParameters(deviceBaseClock.BaseClock, dynamicClockDivisors.SupportedClockDivisorsRange[0],
                                 channelAcqMode, sampleRate, channels, out aqModeSamples, out clockDivisor);
            
            deviceClockDivisors.ClockDivisors[0] = (double)clockDivisor;
            foreach(IChannel chan in device.Channels)
            {
                channelAcqMode = chan as IAcquisitionMode;
                if (channelAcqMode != null)
                    channelAcqMode.AcquisitionMode.Samples = aqModeSamples;
            }
        }

        //This method attempts to find the best AqModeSamples size and ClockDivisor to get the closest sample rate match possible
        private static void SampleRateParameters(double baseClock, IReadOnlyRange<double> clockDivisorsRange,
                                                 IAcquisitionMode channelAcqMode,
                                                 double sampleRate, int channels, out int aqModeSamples, out int clockDivisor)
        {
            //a, b, c and d represent adjusting some of the different final sampling rate options in
            //different ways based on the sampling rate. The best option is picked for each. aqSamplesMin
            //aqSamplesMax clkDivMin and clkDivMax are the corresponding aqModeSamples and clockDivisors
            //for the a, b, c, and d final sampling rates, set by the corresponding *AqModeSamples and
            //*ClockDivisor functions.
            int aqSamplesMin = 1, aqSamplesMax = 1, clkDivMin = 0, clkDivMax = 0;
            // channels is only passed on to the helpers; the choice among candidates is the same
            // as without it.
            double a = 0.0, b = 0.0, c = 0.0, d = 0.0;

            if (channelAcqMode != null)
            {
                // a and b search the sample count at the smallest and largest divisor; c and d
                // search the divisor at the largest and smallest count.
                a = DecAqModeSamples(baseClock, clockDivisorsRange.Minimum, channelAcqMode.AcquisitionMode.SupportedSamplesRange, sampleRate, channels, out aqSamplesMin);
                b = DecAqModeSamples(baseClock, clockDivisorsRange.Maximum, channelAcqMode.AcquisitionMode.SupportedSamplesRange, sampleRate, channels, out aqSamplesMax);
                c = IncClockDivisor(baseClock, clockDivisorsRange, channelAcqMode.AcquisitionMode.SupportedSamplesRange.Maximum, sampleRate, channels, out clkDivMax);
                d = IncClockDivisor(baseClock, clockDivisorsRange, channelAcqMode.AcquisitionMode.SupportedSamplesRange.Minimum, sampleRate, channels, out clkDivMin);

                if (Math.Abs(a - sampleRate) < Math.Abs(b - sampleRate)) //determine which AqModeSamples will be used
                {
                    if (Math.Abs(d - sampleRate) < Math.Abs(c - sampleRate)) //determine which clockDivisor will be used
                    {
                        // Strict less-than means ties favour the second operand in each of the
                        // three comparisons.
                        if (Math.Abs(a - sampleRate) < Math.Abs(d - sampleRate)) //determine which final sampling rate will be used
                        {
                            aqModeSamples = aqSamplesMin;
                            // The kept sample count is paired with a fresh divisor search from the
                            // range minimum; the returned rate is ignored.
                            IncClockDivisor(baseClock, clockDivisorsRange, aqModeSamples, sampleRate, channels, out clockDivisor);
                        }
                        else
                        {
                            clockDivisor = clkDivMin;
                            DecAqModeSamples(baseClock, clockDivisor, channelAcqMode.AcquisitionMode.SupportedSamplesRange, sampleRate, channels, out aqModeSamples);
                        }
                    }
                    else
                    {
                        if (Math.Abs(a - sampleRate) < Math.Abs(c - sampleRate)) //determine which final sampling rate will be used
                        {
                            aqModeSamples = aqSamplesMin;
                            IncClockDivisor(baseClock, clockDivisorsRange, aqModeSamples, sampleRate, channels, out clockDivisor);
                        }
                        else
                        {
                            clockDivisor = clkDivMax;
                            DecAqModeSamples(baseClock, clockDivisor, channelAcqMode.AcquisitionMode.SupportedSamplesRange, sampleRate, channels, out aqModeSamples);
                        }
                    }
                }
                else
                {
                    if (Math.Abs(d - sampleRate) < Math.Abs(c - sampleRate)) //determine which clockDivisor will be used
                    {
                        if (Math.Abs(b - sampleRate) < Math.Abs(d - sampleRate)) //determine which final sampling rate will be used
                        {
                            aqModeSamples = aqSamplesMax;
                            IncClockDivisor(baseClock, clockDivisorsRange, aqModeSamples, sampleRate, channels, out clockDivisor);
                        }
                        else
                        {
                            clockDivisor = clkDivMin;
                            DecAqModeSamples(baseClock, clockDivisor, channelAcqMode.AcquisitionMode.SupportedSamplesRange, sampleRate, channels, out aqModeSamples);
                        }
                    }
                    else
                    {
                        if (Math.Abs(b - sampleRate) < Math.Abs(c - sampleRate)) //determine which final sampling rate will be used
                        {
                            aqModeSamples = aqSamplesMax;
                            IncClockDivisor(baseClock, clockDivisorsRange, aqModeSamples, sampleRate, channels, out clockDivisor);
                        }
                        else
                        {
                            // Example: base 1000, 2 channels, divisors 1 to 10, counts 1 to 4,
                            // target 30 gives a=62.5, b=25 (2 samples), c=31.25 (divisor 4) and
                            // d=50. Then b beats a, c beats d and c beats b, so divisor 4 is kept
                            // and the rerun picks 4 samples, giving 31.25.
                            clockDivisor = clkDivMax;
                            DecAqModeSamples(baseClock, clockDivisor, channelAcqMode.AcquisitionMode.SupportedSamplesRange, sampleRate, channels, out aqModeSamples);
                        }
                    }
                }
            }
            else
            {
                // With no acquisition mode, one sample is assumed and only the divisor is
                // searched.
                aqModeSamples = 1;
                IncClockDivisor(baseClock, clockDivisorsRange, aqModeSamples, sampleRate, channels, out clockDivisor);
            }
        }

        /// <summary>
        /// Walks the sample count down from its maximum, raising the rate, until it reaches the
        /// target. The product is a double, so no overflow check applies here.
        /// </summary>
        private static double DecAqModeSamples(double baseClock, double clockDivisor,
                                               IReadOnlyRange<int> aqModeSamplesRange, double sampleRate, int channels, out int aqModeSamples)
        {
            aqModeSamples = aqModeSamplesRange.Maximum;
            double tempSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);
            while (aqModeSamples > aqModeSamplesRange.Minimum && tempSampleRate < sampleRate) //decrement AqModeSamples until sample rate reaches desired sample rate
            {
                aqModeSamples = checked(aqModeSamples - 1);
                tempSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);
            }
            // Takes the next higher count back when its shortfall is strictly smaller than the
            // current overshoot.
            if ((aqModeSamples < aqModeSamplesRange.Maximum) &&
                ((sampleRate - (baseClock / (checked(aqModeSamples + 1) * clockDivisor * channels))) < (tempSampleRate - sampleRate)))
            {
                aqModeSamples = checked(aqModeSamples + 1);
                tempSampleRate = baseClock / (aqModeSamples * clockDivisor * channels);
            }
            return tempSampleRate;

        }

        /// <summary>
        /// Walks the divisor up from its truncated minimum, lowering the rate. The int products
        /// include the channel count and throw OverflowException when they exceed int range.
        /// </summary>
        private static double IncClockDivisor(double baseClock, IReadOnlyRange<double> clockDivisorsRange,
                                              int aqModeSamples, double sampleRate, int channels, out int clockDivisor)
        {
            clockDivisor = checked((int)clockDivisorsRange.Minimum);
            double tempSampleRate = baseClock / checked(aqModeSamples * clockDivisor * channels);
            while (clockDivisor < clockDivisorsRange.Maximum && tempSampleRate > sampleRate) //increment ClockDivisor until sample rate drops to desired sample rate
            {
                clockDivisor = checked(clockDivisor + 1);
                tempSampleRate = baseClock / checked(aqModeSamples * clockDivisor * channels);
            }
            // Steps back one divisor when its overshoot is strictly smaller than the current
            // shortfall, then returns the rate of the kept divisor.
            if ((clockDivisor > clockDivisorsRange.Minimum) &&
                (((baseClock / checked(aqModeSamples * (clockDivisor - 1) * channels)) - sampleRate) < (sampleRate - tempSampleRate)))
            {
                clockDivisor = checked(clockDivisor - 1);
                tempSampleRate = baseClock / checked(aqModeSamples * clockDivisor * channels);
            }
            return tempSampleRate;
        }
    }
}
