using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;

using DRADEREX.AddIns.Tower.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ui
{
    // Tower's own three-language string pack: one .resx per language, selected
    // at run time by this class.
    internal static class Strings
    {
        /// <summary>
        /// Each language is its own base-named resource rather than a satellite, so these names
        /// must match the embedded resources exactly.
        /// </summary>
        private static readonly ResourceManager English = new ResourceManager(
            "AMS.AddIns.Tower.Resources.StringsEn", typeof(Strings).Assembly);
        private static readonly ResourceManager Arabic = new ResourceManager(
            "AMS.AddIns.Tower.Resources.StringsAr", typeof(Strings).Assembly);
        private static readonly ResourceManager Russian = new ResourceManager(
            "AMS.AddIns.Tower.Resources.StringsRu", typeof(Strings).Assembly);

        // The languages Tower provides packs for.
        public static readonly AmsLanguage[] Supported = {
            AmsLanguage.EnUs, AmsLanguage.ArSa, AmsLanguage.RuRu
        };

        private static AmsLanguage language = AmsLanguage.EnUs;

        // An unknown id normalizes to English, so a stale UI pick never switches
        // strings off entirely.
        public static AmsLanguage Normalize(AmsLanguage value) =>
            Array.IndexOf(Supported, value) < 0 ? AmsLanguage.EnUs : value;

        /// <summary>
        /// The setter normalizes, so language is always one of Supported.
        /// </summary>
        public static AmsLanguage Language { get => language; set => language = Normalize(value); }
        public static bool IsRightToLeft => AmsLanguages.IsRightToLeft(language);

        private static ResourceManager Manager(AmsLanguage lang)
        {
            switch (Normalize(lang))
            {
                case AmsLanguage.ArSa: return Arabic;
                case AmsLanguage.RuRu: return Russian;
                default: return English;
            }
        }

        public static string Get(string key) => GetFor(language, key);

        public static string GetFor(AmsLanguage lang, string key)
        {
            // The language's pack first, then English; the key itself when
            // neither has it.
            string value = Manager(lang).GetString(key, CultureInfo.InvariantCulture)
                ?? English.GetString(key, CultureInfo.InvariantCulture);
            // Returning the key makes a missing entry visible on screen instead of blank.
            return value ?? key;
        }

        // Lookup in the active pack only — null when it has none.
        public static string LookupValidation(string key) =>
            Manager(language).GetString(key, CultureInfo.InvariantCulture);

        // Re-render a file-translation failure in the active language.
        public static string Describe(TowerFileException ex)
        {
            if (ex == null) return "";
            if (string.IsNullOrEmpty(ex.Key)) return ex.Message;
            // Only the first argument is used, rendered in the current culture; a null or empty
            // Args gives "".
            string detail = ex.Args != null && ex.Args.Length > 0
                ? Convert.ToString(ex.Args[0], CultureInfo.CurrentCulture) : "";
            return Format("File_" + ex.Key, detail);
        }

        // A keyed string formatted with arguments; the unformatted string when
        // the format does not fit.
        public static string Format(string key, params object[] args)
        {
            // Placeholders that need more arguments than given, or a malformed pattern, throw
            // FormatException; the raw pattern is returned instead. Numbers follow CurrentCulture,
            // not the selected language.
            try { return string.Format(CultureInfo.CurrentCulture, Get(key), args); }
            catch (FormatException) { return Get(key); }
        }

        // Every key of the language's pack once.
        public static Dictionary<string, string> GetAll(AmsLanguage lang)
        {
            var all = new Dictionary<string, string>(StringComparer.Ordinal);
            // createIfNotExists is true and parents are not tried. A non-string value is stored as
            // null, and a later duplicate key overwrites the earlier one.
            foreach (System.Collections.DictionaryEntry entry in Manager(lang).GetResourceSet(CultureInfo.InvariantCulture, true, false))
                all[(string)entry.Key] = entry.Value as string;
            return all;
        }
    }
}
