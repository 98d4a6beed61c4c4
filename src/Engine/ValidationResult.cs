using System;
using System.Collections.Generic;
using System.Globalization;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>A name argument that is localised through its own resource key.</summary>
    public sealed class NameArg
    {
        public string Name { get; private set; }
        public string Suffix { get; private set; }   // e.g. "[0]" index designator
        public NameArg(string name, string suffix = "")
        {
            Name = name;
            Suffix = suffix ?? "";
        }

        /// <summary>Resource key of the role name.</summary>
        public string ResourceKey { get { return "Sec_" + Name.Replace(" ", ""); } }

        /// <summary>Resolve the name for display, then append the suffix.</summary>
        public string Resolve(Func<string, string> lookup)
        {
            // Falls back to Name when there is no lookup or it returns null or empty. The suffix,
            // such as "[0]", is never localised.
            string localised = lookup != null ? lookup(ResourceKey) : null;
            return (string.IsNullOrEmpty(localised) ? Name : localised) + Suffix;
        }
        public override string ToString() => Name + Suffix;
    }

    /// <summary>One localisable validation finding.</summary>
    public sealed class ValidationIssue
    {
        public IssueSeverity Severity { get; set; }
        /// <summary>Locale key; the text is looked up as "Val_" + Key, with {n} placeholders filled from Args.</summary>
        public string Key { get; set; }
        public object[] Args { get; set; }

        /// <summary>Index of the row the issue belongs to (-1 = none).</summary>
        public int Row { get; set; } = -1;
        public IssueArea Area { get; set; }
        /// <summary>Editor field name the issue should highlight.</summary>
        public string Field { get; set; }

        /// <summary>Format with an explicit string resolver.</summary>
        public string Format(Func<string, string> lookup)
        {
            // Lookup order is "Val_" + Key from the resolver, then the built-in English table,
            // then the bare Key.
            string text = lookup != null ? lookup("Val_" + Key) : null;
            if (string.IsNullOrEmpty(text) && !TowerValidator.EnglishMessages.TryGetValue(Key, out text))
                text = Key;
            object[] args = Args ?? new object[0];
            if (args.Length != 0)
            {
                // Names are resolved on a copy, so Args keeps its NameArg objects for a later call
                // with another resolver.
                args = (object[])args.Clone();
                for (int i = 0; i < args.Length; i++)
                {
                    NameArg an = args[i] as NameArg;
                    if (an != null) args[i] = an.Resolve(lookup);
                }
            }
            // A text whose placeholders do not fit Args, such as {2} with two arguments, is
            // returned unformatted instead of throwing.
            try { return string.Format(CultureInfo.CurrentCulture, text, args); }
            catch (FormatException) { return text; }
        }

        /// <summary>Englische Meldung (Protokoll und Tests).</summary>
        public string EnglishMessage { get { return Format(null); } }
    }

    /// <summary>Result of the validation: blocking errors and non-blocking warnings.</summary>
    public sealed class ValidationResult
    {
        public List<ValidationIssue> Issues { get; } = new List<ValidationIssue>();
        /// <summary>
        /// A single Error makes the result blocking; warnings alone do not.
        /// </summary>
        public bool HasErrors => Issues.Exists(i => i.Severity == IssueSeverity.Error);
        public bool HasWarnings => Issues.Exists(i => i.Severity == IssueSeverity.Warning);
    }
}
