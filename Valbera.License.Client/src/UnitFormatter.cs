/*
 * Turns a consumption amount into short readable text for its unit type. Format picks a helper per
 * type: counted units go to FormatNumber with singular and plural words, file size to FormatMb,
 * and seconds to FormatSeconds. Unknown types fall back to "unit". Each helper formats with N1 in
 * the current culture, then trims trailing zeros and the separator, so whole values print without
 * decimals.
 */
namespace Valbera.License.Client;

public static class UnitFormatter
{
    public static string Format(ConsumptionUnitValues unitType, int units)
        => unitType switch
        {
            ConsumptionUnitValues.JOB => FormatNumber(units, "job", "jobs"),
            ConsumptionUnitValues.FILE_COUNT => FormatNumber(units, "file", "files"),
            ConsumptionUnitValues.FILE_SIZE_MB => FormatMb(units),
            ConsumptionUnitValues.CONVERSIONS => FormatNumber(units, "conversion", "conversions"),
            ConsumptionUnitValues.CHARACTERS => FormatNumber(units, "character", "characters"),
            ConsumptionUnitValues.WORDS => FormatNumber(units, "word", "words"),
            ConsumptionUnitValues.SECONDS => FormatSeconds(units),
            ConsumptionUnitValues.MINUTES => FormatNumber(units, "minute", "minutes"),
            ConsumptionUnitValues.JOB_MINUTES => FormatNumber(units, "minute", "minutes"),
            ConsumptionUnitValues.TOKENS => FormatNumber(units, "token", "tokens"),
            ConsumptionUnitValues.IMAGES => FormatNumber(units, "image", "images"),
            _ => FormatNumber(units, "unit", "units")
        };

    private static string FormatMb(int mbs)
    {
        // 1500 MB gives 1.5 and prints "1.5 GB"; 2000 MB gives "2.0", trimmed to "2 GB".
        string T(string x) => x.TrimEnd('0').TrimEnd(',').TrimEnd('.');

        if (mbs < 1000)
            return T(mbs.ToString("N1")) + " MB";

        var gb = mbs / 1000.0;

        if (gb < 1000)
            return T(gb.ToString("N1")) + " GB";

        return T((gb / 1000.0).ToString("N1")) + " TB";
    }

    private static string FormatSeconds(int seconds)
    {
        string T(string x) => x.TrimEnd('0').TrimEnd(',').TrimEnd('.');

        // 90 seconds prints "1.5 minutes" and 3600 prints "1 hour". N1 rounds, so 119 seconds
        // (1.983 minutes) prints "2 minutes".
        if (seconds < 60)
            return seconds == 1 ? "1 second" : $"{seconds} seconds";

        var minutes = seconds / 60.0;
        if (minutes < 60)
            return minutes == 1 ? "1 minute" : T(minutes.ToString("N1")) + " minutes";

        var hours = minutes / 60.0;
        if (hours < 24)
            return hours == 1 ? "1 hour" : T(hours.ToString("N1")) + " hours";

        var days = hours / 24.0;
        return days == 1 ? "1 day" : T(days.ToString("N1")) + " days";
    }

    private static string FormatNumber(int units, string singular, string plural)
    {
        string T(string x) => x.TrimEnd('0').TrimEnd(',').TrimEnd('.');

        // 1500 prints "1.5k files" and 12000 prints "12k files".
        if (units > 999)
            return T((units / 1000.0).ToString("N1")) + "k " + plural;

        // Zero is plural, so 0 prints "0 jobs".
        if (units == 1)
            return $"{units} {singular}";

        return T(units.ToString("N1")) + " " + plural;
    }
}
