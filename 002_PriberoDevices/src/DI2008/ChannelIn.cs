/*
 * Base class for input channels. It holds the channel number, data range, collected input values
 * and chosen acquisition mode, and works out sample rates from a Device's clock settings.
 * Subclasses fill SupportedAcquisitionModes in their constructors, and the AcquisitionMode setter
 * accepts only instances of those types. Setting a rate checks the value against a fixed range
 * built at construction and then hands it to ClosestMatchSampleRate2. The dynamic interface
 * instead returns a range that depends on how many analog inputs the device counts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Pribero.Collections;
using Pribero.Protocols.DI2008;
using IDynamicAcquisitionMode = Pribero.Devices.Dynamic.IAcquisitionMode;
using IDynamicReadOnlyChannelSampleRate = Pribero.Devices.Dynamic.IReadOnlyChannelSampleRate;


namespace Pribero.Devices.DI2008
{
	public abstract class ChannelIn : IChannelIn, IAcquisitionMode, IChannelSampleRate, IDynamicAcquisitionMode, IDynamicReadOnlyChannelSampleRate
	{
		// ------------------------------------
		// PUBLIC INTERFACE
		// ------------------------------------
		#region


		// ------------------------------------
		// IChannelIn IMPLEMENTATION
		// ------------------------------------
		#region


		// IChannelIn Methods
		public abstract Double ConvertFromRawData( Int16 sample );


		// IChannelIn Properties
		public IList< Double > DataIn { get; private set; }

		#endregion


		// ------------------------------------
		// IChannel IMPLEMENTATION
		// ------------------------------------
		#region


		// IChannel Properties
		public virtual Int32 Number { get; protected set; }
		public virtual IReadOnlyRange< Double > DataRange { get; protected set; }

		#endregion


		// ------------------------------------
		// IAcquisitionMode IMPLEMENTATION
		// ------------------------------------
		#region


		// IAcquisitionMode Properties
		public virtual IReadOnlyIndexerProperty< Type > SupportedAcquisitionModes { get; protected set; }

		public virtual IAcquisitionModeType AcquisitionMode
		{
			get
			{
				return mAcquisitionMode;
			}

			set
			{
				if ( value == null )
				{
					throw new ArgumentNullException( "value" );
				}


				// IsAssignableFrom also lets subclasses of a listed mode type through. The first
				// match stores the value and returns, and if nothing matches the exception below
				// is thrown. If a subclass never set SupportedAcquisitionModes, the foreach throws
				// on null.
				foreach ( var supportedAcquisitionMode in SupportedAcquisitionModes )
				{
					if ( supportedAcquisitionMode.GetTypeInfo().IsAssignableFrom( value.GetType().GetTypeInfo() ) )
					{
						mAcquisitionMode = value;
						return;
					}
				}


				throw new ArgumentOutOfRangeException( "value" );
			}
		}

		#endregion


		// ------------------------------------
		// IChannelSampleRate IMPLEMENTATION
		// ------------------------------------
		#region


		// IChannelSampleRate Methods
		public virtual Double GetSampleRate( IDevice device )
		{
			if ( device == null )
			{
				throw new ArgumentNullException( "device" );
			}


			var priberoDevice = device as Device;
			if ( priberoDevice == null )
			{
				throw new ArgumentException( "unsupported device type", "device" );
			}


			// Rate per channel is base clock / first clock divisor / samples per reading / number
			// of analog inputs. For example, a clock of 60000 with divisor 10, Samples 1 and three
			// analog inputs gives 2000.
			return ( priberoDevice.BaseClock / priberoDevice.ClockDivisors[ 0 ] / AcquisitionMode.Samples
				/ priberoDevice.CountAnalogChannelsIn() );
		}

		public virtual void SetSampleRate( IDevice device, Double sampleRate )
		{
			if ( device == null )
			{
				throw new ArgumentNullException( "device" );
			}

			var priberoDevice = device as Device;
			if ( priberoDevice == null )
			{
				throw new ArgumentException( "unsupported device type", "device" );
			}


			// Checked against the fixed SupportedSampleRateRange, not the device-dependent range
			// from DynamicGetSupportedSampleRateRange.
			if ( !SupportedSampleRateRange.ContainsValue( sampleRate ) )
			{
				throw new ArgumentOutOfRangeException( "sampleRate" );
			}


			ClosestMatchSampleRate2.SetSampleRateOnInputChannel( priberoDevice, this, sampleRate );
		}


		// IChannelSampleRate Properties
		public virtual IReadOnlyRange< Double > SupportedSampleRateRange { get; protected set; }

		#endregion


		// ------------------------------------
		// IDynamicAcquisitionMode IMPLEMENTATION
		// ------------------------------------
		#region


		// IDynamicAcquisitionMode Properties
		IReadOnlyIndexerProperty< Type > IDynamicAcquisitionMode.SupportedAcquisitionModes
		{
			get
			{
				return DynamicSupportedAcquisitionModes;
			}
		}

		#endregion


		// ------------------------------------
		// IDynamicReadOnlyChannelSampleRate IMPLEMENTATION
		// ------------------------------------
		#region


		// IDynamicReadOnlyChannelSampleRate Methods
		IReadOnlyRange< Double > IDynamicReadOnlyChannelSampleRate.GetSupportedSampleRateRange( IDevice device )
		{
			if ( device == null )
			{
				throw new ArgumentNullException( "device" );
			}

			if ( !( device is Device ) )
			{
				throw new ArgumentException( "unsupported device type", "device" );
			}


			return DynamicGetSupportedSampleRateRange( device );
		}

		#endregion

		#endregion



		// ------------------------------------
		// PROTECTED INTERFACE
		// ------------------------------------
		#region

		protected ChannelIn()
		{
			DataIn = new List< Double >();
			// The lower bound uses BaseClock2 with the largest scan rate and decimation factor,
			// divided again by 8. The upper bound uses BaseClock1 with the smallest of both.
			// Together they give the widest span the class accepts.
			SupportedSampleRateRange = new ReadOnlyRange< Double >( Protocol.BaseClock2 / Protocol.ScanRateRange.Maximum / Protocol.DecimationFactorRange.Maximum / 8,
				Protocol.BaseClock1 / Protocol.ScanRateRange.Minimum / Protocol.DecimationFactorRange.Minimum );
			// Written to the field, not through the AcquisitionMode setter. The base constructor
			// runs before the subclass body sets SupportedAcquisitionModes, so the setter's loop
			// would hit null here.
			mAcquisitionMode = new LastSample();
			// Both bounds use BaseClock1; this range is returned when the device counts at most
			// one analog input.
			_OneAnalogSupportedSampleRateRange = new ReadOnlyRange< Double >( Protocol.BaseClock1 / Protocol.ScanRateRange.Maximum / Protocol.DecimationFactorRange.Maximum,
				Protocol.BaseClock1 / Protocol.ScanRateRange.Minimum / Protocol.DecimationFactorRange.Minimum );
		}


		// ------------------------------------
		// PROTECTED IMPLEMENTATION PROPERTIES
		// ------------------------------------
		#region

		protected IReadOnlyIndexerProperty< Type > DynamicSupportedAcquisitionModes
		{
			get
			{
				return SupportedAcquisitionModes;
			}
		}

		#endregion


		// ------------------------------------
		// PROTECTED IMPLEMENTATION METHODS
		// ------------------------------------
		#region

		protected IReadOnlyRange< Double > DynamicGetSupportedSampleRateRange( IDevice device )
		{
			if ( device == null )
			{
				throw new ArgumentNullException( "device" );
			}

			var priberoDevice = device as Device;
			if ( priberoDevice == null )
			{
				throw new ArgumentException( "unsupported device type", "device" );
			}

			var countAnalogChannelsIn = priberoDevice.CountAnalogChannelsIn();
			// With two or more analog inputs, both bounds come from BaseClock2 and are shared
			// across the channel count. A count of zero or one falls through to the cached
			// single-input range.
			if ( countAnalogChannelsIn > 1 )
			{
				return new ReadOnlyRange< Double >( Protocol.BaseClock2 / Protocol.ScanRateRange.Maximum / Protocol.DecimationFactorRange.Maximum / countAnalogChannelsIn,
					Protocol.BaseClock2 / Protocol.ScanRateRange.Minimum / Protocol.DecimationFactorRange.Minimum / countAnalogChannelsIn );
			}


			return _OneAnalogSupportedSampleRateRange;
		}

		#endregion


		#endregion


		protected IAcquisitionModeType mAcquisitionMode;
		/// <summary>
		/// Built once in the constructor and returned as the same object on every call for devices
		/// with at most one analog input.
		/// </summary>
		IReadOnlyRange< Double > _OneAnalogSupportedSampleRateRange;
	}
}
