using TM1.Interfaces;

namespace StatusDisplay
{
    internal class RoundrobinPingProvider : IPingProvider
    {
        private readonly IPingProvider[] _providers;
        /// <summary>
        /// Any start value at or above the array length wraps to 0 on the first call, so the first
        /// ping uses provider 0.
        /// </summary>
        private int _index = 100; // We do this so that we start with 0 at the first incement

        public RoundrobinPingProvider(IPingProvider[] pingProviders)
        {
            _providers = pingProviders;
        }

        public bool PingServer()
        {
            _index += 1;
            // Wraps after the last provider, e.g. with 3 providers the order is 0, 1, 2, 0.
            if (_index >= _providers.Length)
                _index = 0;
            return _providers[_index].PingServer();
        }
    }
}
