using System;
using System.Collections.Generic;
using System.Linq;
using Pribero.Collections;

namespace Pribero.Devices
{
    /// <summary>
    /// Provides properties used to track exceptions that occur during read operations from the specified channel
    /// </summary>
    public interface IExceptionsIn : IChannelIn
    {
        /// <summary>
        /// Exceptions from reads on this channel are collected here when IsExceptionsInEnabled is
        /// true.
        /// </summary>
        IList<Exception> ExceptionsIn { get; }
        bool IsExceptionsInEnabled { get; set; }
    }
}
