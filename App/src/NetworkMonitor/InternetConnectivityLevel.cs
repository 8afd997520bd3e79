namespace NetworkMonitor
{
    /// <summary>
    /// Represents the different levels of internet connectivity.
    /// </summary>
    public enum InternetConnectivityLevel
    {
        /// <summary>
        /// No network connection.
        /// </summary>
        NoConnection,
        /// <summary>
        /// Local network access only, no internet.
        /// </summary>
        LocalNetworkOnly,
        /// <summary>
        /// Limited internet access (captive portal or limited connectivity).
        /// </summary>
        LimitedInternet,
        /// <summary>
        /// Full internet access available.
        /// </summary>
        FullInternet
    }
}
