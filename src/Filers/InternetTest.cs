/*
 * Treats a successful DNS lookup of a configured host as being online; any exception returns
 * false.
 */
using System.Net;

namespace MelvoVan.Scripts.Filers
{
    internal class InternetTest
    {
        public static bool InternetPing()
        {
            try
            {
                Dns.GetHostEntry(LauncherConst.URL_REFERENCE);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
