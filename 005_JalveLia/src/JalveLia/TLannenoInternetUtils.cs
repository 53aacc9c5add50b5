using System.Net.NetworkInformation;

namespace JalveLia.Internet
{
    public static class TLannenoInternetUtils
    {
        /// <summary>
        /// True when a network connection is up.
        /// </summary>
        public static bool HasInternetConnection()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
