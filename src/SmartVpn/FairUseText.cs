/*
 * Turns a customer's fair-use figures into the texts and numbers the UI shows. It covers byte
 * sizes, the remaining volume, the used fraction, the shaped speed, the throttle notice and the
 * extra-volume message. ThrottledNote builds on Speed, and both notices switch wording on
 * AppConfig.IsReseller and pass their text through Localization.T.
 */
using System.Globalization;

namespace SmartVpn;

/// <summary>
/// The data-cap presentation the surfaces share, so a cap reads the same
/// wherever the user looks at it: byte math, the percentage, the shaped speed,
/// the throttle notice, the extra-volume message and the amber colour.
/// </summary>
public static class FairUseText
{
    /// <summary>theme-independent</summary>
    public const string AmberHex = "#F59E0B";

    /// <summary>Bytes as GB, or as MB below one GB.</summary>
    public static string FormatBytes(long bytes)
    {
        // Invariant culture keeps the decimal point a dot whatever the user's locale.
        var inv = CultureInfo.InvariantCulture;
        // Uses binary units, so 1,610,612,736 bytes gives "1.5 GB" and 524,288,000 bytes gives
        // "500 MB".
        var gb = bytes / 1_073_741_824.0;
        return gb >= 1
            ? gb.ToString("0.#", inv) + " GB"
            : (bytes / 1_048_576.0).ToString("0", inv) + " MB";
    }

    /// <summary>
    /// Usage beyond the limit shows as 0 remaining, never negative.
    /// </summary>
    public static long Remaining(CustomerFairUse f) => Math.Max(0L, f.LimitBytes - f.UsedBytes);
    /// <summary>
    /// With 3 GB used of 4 GB the result is 0.75; a zero or negative limit counts as fully used
    /// (1).
    /// </summary>
    public static double UsedFraction(CustomerFairUse f) => f.LimitBytes > 0
        ? Math.Clamp(f.UsedBytes / (double)f.LimitBytes, 0, 1)
        : 1;

    /// <summary>The shaped speed: a number with an optional k/M/G unit is
    /// spelled out, anything else passes through as written.</summary>
    public static string? Speed(CustomerFairUse f)
    {
        // Keeps only the part before the first '/', so "2M/2M" becomes "2M".
        var raw = f.Speed?.Split('/')[0].Trim();
        if (string.IsNullOrEmpty(raw)) return null;
        // A number followed by an optional k, m or g matches; text such as "unlimited" fails the
        // match and is returned unchanged.
        var m = System.Text.RegularExpressions.Regex.Match(raw, @"^([0-9.]+)\s*([kKmMgG]?)$");
        if (!m.Success) return raw;
        var v = m.Groups[1].Value;
        // Uppercasing treats "m" and "M" alike; with no unit only the bare number is returned.
        return m.Groups[2].Value.ToUpperInvariant() switch
        {
            "K" => string.Format(Localization.T("{0} کیلوبیت"), v),
            "G" => string.Format(Localization.T("{0} گیگابیت"), v),
            "M" => string.Format(Localization.T("{0} مگابیت"), v),
            _   => v,
        };
    }

    /// <summary>The throttled notice, pointing a reseller's client to the
    /// reseller.</summary>
    public static string ThrottledNote(CustomerFairUse f)
    {
        var at = Speed(f);
        // When no speed can be read, the notice omits the parenthesised speed.
        return (at is null
            ? Localization.T("🐢 سرعت سرویس کاهش یافته است.")
            : string.Format(Localization.T("🐢 سرعت سرویس کاهش یافته است ({0})."), at))
            + " "
            + (AppConfig.IsReseller
                ? Localization.T("برای بازگشت سرعت، از نماینده خود حجم اضافه بخرید.")
                : Localization.T("برای بازگشت سرعت، حجم اضافه بخرید."));
    }

    /// <summary>The extra-volume notice: a reseller's client is sent to the
    /// reseller; otherwise the server's message, or a generic one.</summary>
    public static string BuyMessage(CustomerExtraVolume ev) => AppConfig.IsReseller
        ? Localization.T("برای خرید حجم اضافه با نماینده خود تماس بگیرید.")
        : string.IsNullOrWhiteSpace(ev?.Message)
            ? Localization.T("حجم اضافه را از پورتال یا ربات خرید کنید.")
            : ev.Message;
}
