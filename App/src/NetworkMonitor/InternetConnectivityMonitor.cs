using System;
using Windows.Networking.Connectivity;

namespace NetworkMonitor
{
    /// <summary>
    /// Monitors internet connectivity and raises events when connectivity status changes.
    /// </summary>
    public class InternetConnectivityMonitor : IDisposable
    {
        private bool _disposed;

        /// <summary>
        /// Event raised when internet connectivity status changes.
        /// </summary>
        public event EventHandler<InternetStatusEventArgs>? StatusChanged;

        /// <summary>
        /// Initializes a new instance of the InternetConnectivityMonitor class.
        /// </summary>
        public InternetConnectivityMonitor()
        {
            // No one can have subscribed to StatusChanged yet, so the caller raises the initial
            // status with RaiseCurrentStatus once it has.
            NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;
        }

        /// <summary>
        /// Windows may raise this on a background thread, so StatusChanged handlers can run off the
        /// caller's thread.
        /// </summary>
        private void OnNetworkStatusChanged(object? sender)
        {
            RaiseCurrentStatus();
        }

        public void RaiseCurrentStatus()
        {
            var status = GetCurrentInternetStatus();
            StatusChanged?.Invoke(this, new InternetStatusEventArgs(status));
        }

        /// <summary>
        /// Gets the current internet connectivity status.
        /// </summary>
        /// <returns>The current internet connectivity level.</returns>
        public InternetConnectivityLevel GetCurrentInternetStatus()
        {
            try
            {
                var profile = NetworkInformation.GetInternetConnectionProfile();
                // A null profile means no connection is currently chosen for internet traffic.
                if (profile == null)
                    return InternetConnectivityLevel.NoConnection;

                var connectivityLevel = profile.GetNetworkConnectivityLevel();
                return connectivityLevel switch
                {
                    NetworkConnectivityLevel.InternetAccess => InternetConnectivityLevel.FullInternet,
                    NetworkConnectivityLevel.ConstrainedInternetAccess => InternetConnectivityLevel.LimitedInternet,
                    NetworkConnectivityLevel.LocalAccess => InternetConnectivityLevel.LocalNetworkOnly,
                    NetworkConnectivityLevel.None => InternetConnectivityLevel.NoConnection,
                    _ => InternetConnectivityLevel.NoConnection
                };
            }
            catch
            {
                // Any failure of the platform query is reported as no connection rather than
                // thrown to the event source.
                return InternetConnectivityLevel.NoConnection;
            }
        }

        /// <summary>
        /// Disposes the monitor and unregisters event handlers.
        /// </summary>
        public void Dispose()
        {
            // Makes Dispose safe to call twice without detaching the handler again.
            if (_disposed) return;
            NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
            _disposed = true;
        }
    }
}
