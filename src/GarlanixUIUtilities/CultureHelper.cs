using System.Globalization;

namespace GarlanixUIUtilities
{
    public class CultureHelper
    {
        public static CultureHelper Instance { get; } = new CultureHelper();

        /// <summary>
        /// The UI culture that the plugins' strings are loaded for.
        /// </summary>
        public CultureInfo CultureObject => CultureInfo.CurrentUICulture;
    }
}
