// Stand-in for the locale plug-in: the current culture's region, null where the culture names none.
using System.Globalization;

public class PreciseLocale
{
    public static string GetRegion()
    {
        string culture = CultureInfo.CurrentCulture.Name;
        return culture.Contains("-") ? new RegionInfo(culture).TwoLetterISORegionName : null;
    }
}
