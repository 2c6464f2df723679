/*
 * UI texts are written in Persian in the code. T looks a text up in the translation file of the
 * UI language (lang.{code}.json beside the program, a JSON object from Persian text to
 * translation) and gives the Persian text back where no translation is held, or where the file
 * is missing or is not such a JSON object.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace SmartVpn;

public static class Localization
{
    private static readonly Lazy<Dictionary<string, string>> Texts = new(() =>
    {
        var path = Path.Combine(AppContext.BaseDirectory,
            $"lang.{CultureInfo.CurrentUICulture.TwoLetterISOLanguageName}.json");
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []; }
        catch (Exception e) when (e is IOException or JsonException) { return []; }
    });

    public static string T(string text) => Texts.Value.TryGetValue(text, out var t) ? t : text;
}
