/*
 * Stand-in for Unity's Localization package: the selected locale and the game's string table, which the game
 * stand-in fills with its entries per locale code.
 */
using System.Collections.Generic;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public string Code;
    }

    public sealed class Locale
    {
        public Locale(string code) => Identifier = new LocaleIdentifier { Code = code };
        public LocaleIdentifier Identifier { get; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public sealed class LocalizedStringDatabase
    {
        /// <summary>Entries by locale code, then by key.</summary>
        public readonly Dictionary<string, Dictionary<string, string>> Tables = new();

        public string GetLocalizedString(string key)
        {
            var code = LocalizationSettings.SelectedLocale?.Identifier.Code ?? "en";
            return Tables.TryGetValue(code, out var table) && table.TryGetValue(key, out var text)
                ? text
                : $"No translation found for '{key}' in {code}";
        }
    }

    public static class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; }
        public static LocalizedStringDatabase StringDatabase { get; } = new();
    }
}
