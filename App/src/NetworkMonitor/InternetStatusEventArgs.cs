using System;

namespace NetworkMonitor
{
    /// <summary>
    /// Event arguments for internet connectivity status changes.
    /// </summary>
    public class InternetStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the current internet connectivity level.
        /// </summary>
        public InternetConnectivityLevel Level { get; }

        /// <summary>
        /// Gets a value indicating whether there is any internet access.
        /// </summary>
        public bool HasInternet => Level == InternetConnectivityLevel.FullInternet || Level == InternetConnectivityLevel.LimitedInternet;

        /// <summary>
        /// Initializes a new instance of the InternetStatusEventArgs class.
        /// </summary>
        /// <param name="level">The internet connectivity level.</param>
        public InternetStatusEventArgs(InternetConnectivityLevel level)
        {
            // The level is fixed at construction, so each event carries the status read at the
            // moment it was raised.
            Level = level;
        }
    }
}
