// Stand-in for the host program's API (namespace AMSPRO): the add-in framework types
// (settings store, progress scope, languages, log levels) as the add-in calls them.
// It is not the host program.
using System;
using System.Threading;

namespace AMSPRO
{
    /// <summary>Per add-in key/value settings kept by the host.</summary>
    public interface IAddInSettings
    {
        T Get<T>(string key, T defaultValue);
        bool TryGet(string key, out string value);
        void Set<T>(string key, T value);
        void Save();
    }

    /// <summary>A cancellable progress display for one long operation.</summary>
    public interface IProgressScope : IDisposable
    {
        CancellationToken Token { get; }
        void Report(int percent, string status);
        void Cancel();
    }

    /// <summary>The host's user-interface languages. Arabic and Russian are the same values as ArSa and RuRu.</summary>
    public enum AmsLanguage
    {
        EnUs = 0,
        ArSa = 1,
        RuRu = 2,
        Arabic = ArSa,
        Russian = RuRu,
    }

    public static class AmsLanguages
    {
        public static bool IsRightToLeft(AmsLanguage language) => language == AmsLanguage.ArSa;
    }

    public sealed class LanguageChangedEventArgs : EventArgs
    {
        public LanguageChangedEventArgs(AmsLanguage newLanguage) { NewLanguage = newLanguage; }
        public AmsLanguage NewLanguage { get; }
    }

    /// <summary>Log levels; Message is Info and Warn is Warning under another name.</summary>
    public enum LogLevel
    {
        Info = 0,
        Warning = 1,
        Error = 2,
        Message = Info,
        Warn = Warning,
    }
}
