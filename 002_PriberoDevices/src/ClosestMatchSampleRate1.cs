/*
 * Picks a clock divisor and an acquisition-mode sample count so that the base clock divided by
 * their product comes as close as it can to a requested sample rate, then writes both to a device.
 * Each public method checks the device's exact runtime type against a fixed table and the
 * requested rate against a supported range. It then passes the base clock, the first divisor range
 * and any acquisition mode to SampleRateParameters. That method scores four candidates built by
 * DecAqModeSamples and IncClockDivisor, keeps the closest, and reruns one helper to settle the
 * other value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Pribero.Collections;

namespace Pribero.Devices
{
    public static class ClosestMatchSampleRate1
    {
        /// <summary>
        /// Keyed by exact device runtime type, because lookups use GetType(), so a subclass of a
        /// listed device is rejected. Each value lists the channel types accepted for that device.
        /// </summary>
        public static IReadOnlyDictionary<Type, IReadOnlyList<Type>> SupportedDeviceAndChannelTypes { get; private set; }

        /// <summary>
        /// Fills the table once before the class is first used; the private setter means nothing
        /// outside the class can replace it.
        /// </summary>
        static ClosestMatchSampleRate1()
        {
            SupportedDeviceAndChannelTypes = new Dictionary<Type, IReadOnlyList<Type>>
            {
                { typeof(DI1100.Device), new List<Type>()
                                           {
                                               typeof(DI1100.AnalogVoltageIn),
                                               typeof(DI1100.DigitalIn)
                                           }
                },
                { typeof(DI1110.Device), new List<Type>()
                                           {
                                               typeof(DI1110.AnalogVoltageIn),
                                               typeof(DI1110.DigitalIn),
                                               typeof(DI1110.CounterIn),
                                               typeof(DI1110.FrequencyIn)
                                           }
                },
                { typeof(DI1120.Device), new List<Type>()
                                           {
                                               typeof(DI1120.AnalogVoltageIn),
                                               typeof(DI1120.DigitalIn),
                                               typeof(DI1120.CounterIn),
                                               typeof(DI1120.FrequencyIn)
                                           }
                },
                { typeof(DI2108.Device), new List<Type>()
                                           {
                                               typeof(DI2108.AnalogVoltageIn),
                                               typeof(DI2108.DigitalIn),
                                               typeof(DI2108.CounterIn),
                                               typeof(DI2108.FrequencyIn)
                                           }
                },
                { typeof(DI4108.Device), new List<Type>()
                                           {
                                               typeof(DI4108.AnalogVoltageIn),
                                               typeof(DI4108.DigitalIn),
                                               typeof(DI4108.CounterIn),
                                               typeof(DI4108.FrequencyIn)
                                           }
                },
                { typeof(DI4208.Device), new List<Type>()
                                           {
                                               typeof(DI4208.AnalogVoltageIn),
                                               typeof(DI4208.DigitalIn),
                                               typeof(DI4208.CounterIn),
                                               typeof(DI4208.FrequencyIn)
                                           }
                }
            };
        }

        /// <summary>
        /// All argument, device, channel and range checks throw before anything is written, so a
        /// rejected call leaves the device unchanged.
        /// </summary>
        public static void SetSampleRateOnInputChannel(IDevice device, IChannelIn channel, double sampleRate)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (channel == null) throw new ArgumentNullException("channel");
            IReadOnlyList<Type> channelTypes;
            if (!SupportedDeviceAndChannelTypes.TryGetValue(device.GetType(), out channelTypes)) throw new NotSupportedException("Unsupported device.");
            bool channelSupported = false;
            // The channel may be an instance of a listed type or of a subclass, and the loop keeps
            // running after a match.
            foreach(Type chanT in channelTypes)
            {
                if (chanT.GetTypeInfo().IsAssignableFrom(channel.GetType().GetTypeInfo()))
                    channelSupported = true;
            }
            if (!channelSupported) throw new NotSupportedException("Unsupported channel.");
            IReadOnlyDeviceBaseClock deviceBaseClock = device as IReadOnlyDeviceBaseClock;
            IClockDivisors deviceClockDivisors = device as IClockDivisors;
            IChannelSampleRate channelSampleRate = channel as IChannelSampleRate;
            IAcquisitionMode channelAcqMode = channel as IAcquisitionMode;
            // The allowed range is read from the channel's own SupportedSampleRateRange property,
            // not computed with the device as in SetSampleRateOnInputChannels.
            if (!((IReadOnlyChannelSampleRate)channelSampleRate).SupportedSampleRateRange.ContainsValue(sampleRate))
                throw new ArgumentOutOfRangeException("sampleRate");
            // Both starting values are overwritten, because SampleRateParameters assigns its out
            // parameters on every path.
            int aqModeSamples = 1;
            int clockDivisor = checked((int)deviceClockDivisors.SupportedClockDivisorsRange[0].Maximum);
            SampleRateParameters(deviceBaseClock.BaseClock, deviceClockDivisors.SupportedClockDivisorsRange[0],
                                 channelAcqMode, sampleRate, out aqModeSamples, out clockDivisor);

            // Only the first divisor slot is written. The sample count is set only when the
            // channel has an acquisition mode; otherwise the search assumed a count of 1.
            deviceClockDivisors.ClockDivisors[0] = (double)clockDivisor;
            if (channelAcqMode != null)
                channelAcqMode.AcquisitionMode.Samples = aqModeSamples;
        }

        /// <summary>
        /// The rate range and the sample-count limits come from the first suitable input channel.
        /// The chosen count is then written to every channel that has an acquisition mode, input or
        /// not.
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

            int x;
            // On break, x keeps the index of the first input channel that offers the dynamic
            // sample-rate interface.
            for(x=0; x<device.Channels.Count; x = checked(x+1))
            {
                channelSampleRate = device.Channels[x] as Devices.Dynamic.IReadOnlyChannelSampleRate;
                channelAcqMode = device.Channels[x] as IAcquisitionMode;
                if (device.Channels[x] is IChannelIn && channelSampleRate != null)
                    break;
            }

            // Resumes at that same index, so the acquisition mode comes from that channel if it
            // has one, else from the next input channel after it that does.
            for(; x<device.Channels.Count; x = checked(x+1))
            {
                channelAcqMode = device.Channels[x] as IAcquisitionMode;
                if (device.Channels[x] is IChannelIn && channelAcqMode != null)
                    break;
            }

            if (channelSampleRate == null) throw new NotSupportedException("No supported channels found.");
            // The range is computed with the device as an argument rather than read from a fixed
            // property.
            if (!channelSampleRate.GetSupportedSampleRateRange(device).ContainsValue(sampleRate))
                throw new ArgumentOutOfRangeException("sampleRate");
            int aqModeSamples = 1;
            // Divisor limits come from the dynamic interface, but the result is written through
            // the static IClockDivisors.
            int clockDivisor = checked((int)dynamicClockDivisors.SupportedClockDivisorsRange[0].Minimum);
            SampleRateParameters(deviceBaseClock.BaseClock, dynamicClockDivisors.SupportedClockDivisorsRange[0],
                                 channelAcqMode, sampleRate, out aqModeSamples, out clockDivisor);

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
                                                 double sampleRate, out int aqModeSamples, out int clockDivisor)
        {
            //a, b, c and d represent adjusting some of the different final sampling rate options in
            //different ways based on the sampling rate. The best option is picked for each. aqSamplesMin
            //aqSamplesMax clkDivMin and clkDivMax are the corresponding aqModeSamples and clockDivisors
            //for the a, b, c, and d final sampling rates, set by the corresponding *AqModeSamples and
            //*ClockDivisor functions.
            int aqSamplesMin = 1, aqSamplesMax = 1, clkDivMin = 0, clkDivMax = 0;
            // Each candidate fixes one value at an end of its range and searches the other. a and
            // b search the sample count at the smallest and largest divisor; c and d search the
            // divisor at the largest and smallest count. So clkDivMax pairs with the largest count
            // and clkDivMin with the smallest.
            double a = 0.0, b = 0.0, c = 0.0, d = 0.0;

            if (channelAcqMode != null)
            {
                a = DecAqModeSamples(baseClock, clockDivisorsRange.Minimum, channelAcqMode.AcquisitionMode.SupportedSamplesRange, sampleRate, out aqSamplesMin);
                b = DecAqModeSamples(baseClock, clockDivisorsRange.Maximum, channelAcqMode.AcquisitionMode.SupportedSamplesRange, sampleRate, out aqSamplesMax);
                c = IncClockDivisor(baseClock, clockDivisorsRange, channelAcqMode.AcquisitionMode.SupportedSamplesRange.Maximum, sampleRate, out clkDivMax);
                d = IncClockDivisor(baseClock, clockDivisorsRange, channelAcqMode.AcquisitionMode.SupportedSamplesRange.Minimum, sampleRate, out clkDivMin);

                // All three comparisons use strict less-than, so a tie goes to the second operand
                // (b, then c, then the divisor-side candidate).
                if (Math.Abs(a - sampleRate) < Math.Abs(b - sampleRate)) //determine which AqModeSamples will be used
                {
                    if (Math.Abs(d - sampleRate) < Math.Abs(c - sampleRate)) //determine which clockDivisor will be used
                    {
                        // A sample-count winner keeps its count and reruns the divisor search. A
                        // divisor winner keeps its divisor and reruns the count search. The rates
                        // the reruns return are discarded.
                        if (Math.Abs(a - sampleRate) < Math.Abs(d - sampleRate)) //determine which final sampling rate will be used
                        {
                            aqModeSamples = aqSamplesMin;
                            IncClockDivisor(baseClock, clockDivisorsRange, aqModeSamples, sampleRate, out clockDivisor);
                        }
                        else
                        {
                            clockDivisor = clkDivMin;
                            DecAqModeSamples(baseClock, clockDivisor, channelAcqMode.AcquisitionMode.SupportedSamplesRange, sampleRate, out aqModeSamples);
                        }
                    }
                    else
                    {
                        if (Math.Abs(a - sampleRate) < Math.Abs(c - sampleRate)) //determine which final sampling rate will be used
                        {
                            aqModeSamples = aqSamplesMin;
                            IncClockDivisor(baseClock, clockDivisorsRange, aqModeSamples, sampleRate, out clockDivisor);
                        }
                        else
                        {
                            clockDivisor = clkDivMax;
                            DecAqModeSamples(baseClock, clockDivisor, channelAcqMode.AcquisitionMode.SupportedSamplesRange, sampleRate, out aqModeSamples);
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
                            IncClockDivisor(baseClock, clockDivisorsRange, aqModeSamples, sampleRate, out clockDivisor);
                        }
                        else
                        {
                            clockDivisor = clkDivMin;
                            DecAqModeSamples(baseClock, clockDivisor, channelAcqMode.AcquisitionMode.SupportedSamplesRange, sampleRate, out aqModeSamples);
                        }
                    }
                    else
                    {
                        if (Math.Abs(b - sampleRate) < Math.Abs(c - sampleRate)) //determine which final sampling rate will be used
                        {
                            aqModeSamples = aqSamplesMax;
                            IncClockDivisor(baseClock, clockDivisorsRange, aqModeSamples, sampleRate, out clockDivisor);
                        }
                        else
                        {
                            // Example with base clock 1000, divisors 1 to 10, counts 1 to 4 and
                            // target 30. Here a is 250 with 4 samples and b is 33.33 with 3. c is
                            // 31.25 with divisor 8 and d is 100 with divisor 10. Then b beats a, c
                            // beats d and c beats b, so this branch keeps divisor 8 and the rerun
                            // picks 4 samples, giving 31.25.
                            clockDivisor = clkDivMax;
                            DecAqModeSamples(baseClock, clockDivisor, channelAcqMode.AcquisitionMode.SupportedSamplesRange, sampleRate, out aqModeSamples);
                        }
                    }
                }
            }
            else
            {
                // With no acquisition mode the rate is simply the base clock over the divisor.
                aqModeSamples = 1;
                IncClockDivisor(baseClock, clockDivisorsRange, aqModeSamples, sampleRate, out clockDivisor);
            }
        }

        /// <summary>
        /// Fewer samples mean a higher rate, so the search walks down from the largest count. The
        /// product here is a double, so it is not overflow-checked as in IncClockDivisor.
        /// </summary>
        private static double DecAqModeSamples(double baseClock, double clockDivisor,
                                               IReadOnlyRange<int> aqModeSamplesRange, double sampleRate, out int aqModeSamples)
        {
            aqModeSamples = aqModeSamplesRange.Maximum;
            double tempSampleRate = baseClock / (aqModeSamples * clockDivisor);
            // Stops at the first count whose rate reaches the target, or at the minimum count if
            // even that stays below.
            while (aqModeSamples > aqModeSamplesRange.Minimum && tempSampleRate < sampleRate) //decrement AqModeSamples until sample rate reaches desired sample rate
            {
                aqModeSamples = checked(aqModeSamples - 1);
                tempSampleRate = baseClock / (aqModeSamples * clockDivisor);
            }
            // Steps back up when the rate one count higher misses by strictly less than the
            // current overshoot. Example at base 1000, divisor 10, target 30: the loop stops at 3
            // samples (33.33). 4 samples gives 25, short by 5 against 3.33 over, so 3 is kept.
            if ((aqModeSamples < aqModeSamplesRange.Maximum) &&
                ((sampleRate - (baseClock / (checked(aqModeSamples + 1) * clockDivisor))) < (tempSampleRate - sampleRate)))
            {
                aqModeSamples = checked(aqModeSamples + 1);
                tempSampleRate = baseClock / (aqModeSamples * clockDivisor);
            }
            return tempSampleRate;
        }

        /// <summary>
        /// Mirror search: larger divisors lower the rate, so it climbs from the range minimum,
        /// truncated to int. The conversion and the products are checked and throw
        /// OverflowException when out of int range.
        /// </summary>
        private static double IncClockDivisor(double baseClock, IReadOnlyRange<double> clockDivisorsRange,
                                              int aqModeSamples, double sampleRate, out int clockDivisor)
        {
            clockDivisor = checked((int)clockDivisorsRange.Minimum);
            double tempSampleRate = baseClock / checked(aqModeSamples * clockDivisor);
            while (clockDivisor < clockDivisorsRange.Maximum && tempSampleRate > sampleRate) //increment ClockDivisor until sample rate drops to desired sample rate
            {
                clockDivisor = checked(clockDivisor + 1);
                tempSampleRate = baseClock / checked(aqModeSamples * clockDivisor);
            }
            // Steps back one divisor when the rate there overshoots by strictly less than the
            // current shortfall. Example at base 1000, 4 samples, target 30: the loop stops at
            // divisor 9 (27.78), while 8 gives 31.25, 1.25 over against 2.22 under, so 8 is
            // returned.
            if ((clockDivisor > clockDivisorsRange.Minimum) &&
                (((baseClock / checked(aqModeSamples * (clockDivisor - 1))) - sampleRate) < (sampleRate - tempSampleRate)))
            {
                clockDivisor = checked(clockDivisor - 1);
                tempSampleRate = baseClock / checked(aqModeSamples * clockDivisor);
            }
            return tempSampleRate;
        }
    }
}
