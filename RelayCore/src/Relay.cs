namespace RelayCore
{
    /// <summary>Sends one request to a backend and returns its response.</summary>
    public delegate CanvioResponse CanvioTransport(string method, string path, byte[] body, string contentType, int timeoutSec);

    /// <summary>Machine-readable causes attached to a failed backend call.</summary>
    public static class CauseCodes
    {
        /// <summary>
        /// Wire values for a failed call's cause; renaming them changes what readers of the cause
        /// receive.
        /// </summary>
        public const string BackendUnreachable = "backend_unreachable";
        public const string BackendTimeout = "backend_timeout";
        public const string BackendError = "backend_error";
        public const string ModelNotLoaded = "model_not_loaded";
    }
}
