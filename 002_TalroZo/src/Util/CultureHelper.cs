using System.Globalization;
using System.Threading;

namespace TalroZo.Util
{
    public static class CultureHelper
    {
        /// <summary>
        /// Makes the invariant culture the default of every thread, so numbers and dates are
        /// parsed and written the same way on any machine.
        /// </summary>
        public static void SetInvariantDefaultCulture()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
        }
    }
}
