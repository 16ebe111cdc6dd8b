// Stand-in for Xamarin.Android's Java.Util.Locale, from .NET's current culture.
using System.Globalization;

namespace Java.Util
{
    public class Locale
    {
        public static Locale Default
        {
            get { return new Locale(); }
        }

        public string ISO3Country { get; }
        public string ISO3Language { get; }

        Locale()
        {
            // The invariant culture (and invariant globalization mode) has no region.
            try
            {
                var culture = CultureInfo.CurrentCulture;
                ISO3Country = new RegionInfo(culture.Name).ThreeLetterISORegionName;
                ISO3Language = culture.ThreeLetterISOLanguageName;
            }
            catch
            {
                ISO3Country = "USA";
                ISO3Language = "eng";
            }
        }
    }
}
