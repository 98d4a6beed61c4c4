using System;
using System.Collections.Generic;
using AMSPRO;

namespace DRADEREX.AddIns.Shared.Sections
{
    /// <summary>
    /// The section picker's own texts in English, Arabic and Russian (in that order in each
    /// row), kept here because the picker is shared between add-ins and has no string pack.
    /// </summary>
    public static class SectionPickerText
    {
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Title", new[] { "Section library", "مكتبة المقاطع", "Библиотека сечений" } },
            { "Library", new[] { "Library:", "المكتبة:", "Библиотека:" } },
            { "Category", new[] { "Category:", "الفئة:", "Категория:" } },
            { "Search", new[] { "Search:", "بحث:", "Поиск:" } },
            { "Cancel", new[] { "Cancel", "إلغاء", "Отмена" } },
            { "Ok", new[] { "OK", "موافق", "ОК" } },
            { "NoLib", new[] { "No section libraries found in {0}", "لم يُعثر على مكتبات مقاطع في {0}", "Библиотеки сечений не найдены в {0}" } },
            { "All", new[] { "(all)", "(الكل)", "(все)" } },
            { "Count", new[] { "{0} of {1}", "{0} من {1}", "{0} из {1}" } },
            { "Add", new[] { "Add", "إضافة", "Добавить" } },
            { "Close", new[] { "Close", "إغلاق", "Закрыть" } },
        };

        // Keyed by the library files' category names.
        private static readonly Dictionary<string, string[]> Categories = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "STEEL_ANGLE", new[] { "Equal angles", "زوايا متساوية الأضلاع", "Равнополочные уголки" } },
            { "STEEL_UNEQUAL_ANGLE", new[] { "Unequal angles", "زوايا غير متساوية الأضلاع", "Неравнополочные уголки" } },
            { "STEEL_CHANNEL", new[] { "Channels", "مقاطع قناة", "Швеллеры" } },
            { "STEEL_I_SECTION", new[] { "I / W sections", "مقاطع I / W", "Двутавры" } },
            { "STEEL_PIPE", new[] { "Pipes", "أنابيب", "Круглые трубы" } },
            { "STEEL_BOX", new[] { "Rectangular tubes", "أنابيب مستطيلة", "Прямоугольные трубы" } },
        };

        /// <summary>The text in the language, English when the language is unknown; the key itself when missing.</summary>
        public static string Get(AmsLanguage lang, string key)
        {
            string[] row;
            return Texts.TryGetValue(key, out row) ? row[Index(lang)] : key;
        }

        /// <summary>The category's name in the language; an unknown category is shown as it is.</summary>
        public static string CategoryName(AmsLanguage lang, string category)
        {
            string[] row;
            return Categories.TryGetValue(category ?? "", out row) ? row[Index(lang)] : category;
        }

        private static int Index(AmsLanguage lang)
        {
            switch (lang)
            {
                case AmsLanguage.ArSa: return 1;
                case AmsLanguage.RuRu: return 2;
                default: return 0;
            }
        }
    }
}
