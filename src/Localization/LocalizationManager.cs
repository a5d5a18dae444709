using System;
using System.Collections.Generic;
using System.IO;
using AntiChatter.Config;
using MelonLoader;
using Newtonsoft.Json;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace AntiChatter.Localization
{
    /// <summary>
    /// Loads embedded locale JSON resources and serves localized strings.
    /// The mod is fully self-contained: all locales are bundled in the DLL,
    /// and the displayed language is driven by the game's own <see cref="RDString.language"/>.
    /// </summary>
    public static class LocalizationManager
    {
        /// <summary>Locale used when no embedded file matches the current language.</summary>
        private const string DefaultLocale = "en";

        /// <summary>
        /// Case-insensitive, so a locale taken from a resource name matches regardless of letter
        /// case.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Tables =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The game language currently in effect.</summary>
        public static SystemLanguage CurrentLanguage { get; private set; } = SystemLanguage.English;

        /// <summary>The locale code currently in effect (e.g. "en", "ko").</summary>
        public static string CurrentLocale { get; private set; } = DefaultLocale;

        /// <summary>
        /// Raised when the language changes (after the tables are switched).
        /// UI registered here can re-translate itself.
        /// </summary>
        public static event Action<SystemLanguage>? OnLanguageChanged;

        /// <summary>
        /// Loads all embedded locale resources and synchronizes with the game's language.
        /// Call once when the mod initializes. The game's <see cref="RDString.language"/>
        /// is consulted on every language change via the Harmony patch.
        /// </summary>
        public static void Initialize()
        {
            LoadEmbeddedLocales();
            // Forcing makes OnLanguageChanged fire even when the detected language equals the
            // default English.
            SetLanguage(DetectGameLanguage(), force: true);
        }

        /// <summary>
        /// Switches the active locale. Determines the locale file from the language enum.
        /// </summary>
        public static void SetLanguage(SystemLanguage language, bool force = false)
        {
            string locale = LanguageToLocaleCode(language);
            // Tables are not reloaded here; only the current locale changes.
            if (!force && CurrentLanguage == language && CurrentLocale == locale)
            {
                return;
            }

            CurrentLanguage = language;
            CurrentLocale = locale;

            OnLanguageChanged?.Invoke(language);
        }

        /// <summary>
        /// Gets a localized string by key from the current locale.
        /// <para>
        /// Falls back to the English table when the current locale lacks the entry,
        /// and to the key itself when neither has it. Empty <paramref name="args"/> returns the
        /// raw format string; otherwise the string is formatted with the supplied arguments,
        /// and the raw string is returned if formatting fails.
        /// </para>
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            string? value = null;
            if (Tables.TryGetValue(CurrentLocale, out var table) && table != null)
            {
                table.TryGetValue(key, out value);
            }

            // Falls back to the English table when the current locale is missing or lacks the key.
            if (value == null && Tables.TryGetValue(DefaultLocale, out var fallback) && fallback != null)
            {
                fallback.TryGetValue(key, out value);
            }

            if (value == null)
            {
                value = key;
            }

            // With no args the string is returned raw, so literal braces in it are never parsed as
            // format items.
            if (args.Length == 0)
            {
                return value;
            }

            try
            {
                // Invariant culture keeps number formatting the same whatever the system locale
                // is.
                return string.Format(CultureInfo.InvariantCulture, value, args);
            }
            catch (FormatException)
            {
                return value;
            }
        }

        /// <summary>
        /// Maps a <see cref="SystemLanguage"/> enum value to a locale code matching the
        /// embedded filenames (minus the .json extension).
        /// <para>
        ///     Keep this switch in sync with the number of embedded language resources.
        /// </para>
        /// </summary>
        private static string LanguageToLocaleCode(SystemLanguage language)
        {
            // Every language except Korean maps to the default locale.
            switch (language)
            {
                case SystemLanguage.Korean:
                    return "ko";

                default:
                    return DefaultLocale;
            }
        }

        /// <summary>
        /// Determines which game language to use: the live value of
        /// <see cref="RDString.language"/>, falling back to
        /// <see cref="Persistence.language"/> and finally to English.
        /// </summary>
        private static SystemLanguage DetectGameLanguage()
        {
            // If reading RDString.language throws, the empty catch moves on to
            // Persistence.language.
            try
            {
                return RDString.language;
            }
            catch
            {
            }

            try
            {
                return Persistence.language;
            }
            catch
            {
                return SystemLanguage.English;
            }
        }

        /// <summary>
        /// Enumerates every embedded *.json under the Locale/ folder, parses it as
        /// <c>{ "KEY": "Value", ... }</c>, and stores it keyed by locale code (file name).
        /// </summary>
        private static void LoadEmbeddedLocales()
        {
            // Clearing first means a second load never keeps tables from an earlier one.
            Tables.Clear();

            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (var resourceName in assembly.GetManifestResourceNames())
            {
                if (!resourceName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Example: "AntiChatter.Locale.ko.json" gives "ko.json" and then locale "ko".
                // Resources outside Locale are skipped.
                int localeStart = resourceName.IndexOf(
                    ".Locale.",
                    StringComparison.OrdinalIgnoreCase
                );
                if (localeStart < 0)
                {
                    continue;
                }

                string fileName = resourceName.Substring(localeStart + ".Locale.".Length);
                // Strip the ".json" extension to get the locale code ("en", "ko", ...).
                string locale = Path.GetFileNameWithoutExtension(fileName);

                using Stream? stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                {
                    continue;
                }

                using var reader = new StreamReader(stream, Encoding.UTF8);
                string json = reader.ReadToEnd();

                try
                {
                    var table = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                    if (table != null)
                    {
                        // If two resources map to the same locale, ignoring case, the later one
                        // replaces the earlier.
                        Tables[locale] = table;
                    }
                }
                catch (Exception ex)
                {
                    // A locale that fails to parse is logged and skipped. Get then falls back to
                    // English or to the key itself.
                    Melon<AntiChatterMod>.Logger.Error($"Failed to load locale resource '{resourceName}': {ex}");
                }
            }
        }
    }
}
