/*
 * Base for output channels: subclasses set the number and data range, and DataOut is created
 * empty.
 */
using System;
using System.Collections.Generic;

using Pribero.Collections;


namespace Pribero.Devices.DI2008
{
	public abstract class ChannelOut : IChannelOut
	{
		public IList< Double > DataOut { get; private set; }

		public virtual Int32 Number { get; protected set; }
		public virtual IReadOnlyRange< Double > DataRange { get; protected set; }



		protected ChannelOut()
		{
			DataOut = new List< Double >();
		}
	}
}
