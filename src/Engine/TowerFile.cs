/*
 * Converts tower parameters to and from an indented JSON envelope that carries a schema version
 * and a generator tag. ToJson and Save wrap the parameters, while Load reads the text and passes
 * it to FromJson. FromJson parses the text and rejects empty, malformed, parameter-less or
 * newer-schema files with a keyed TowerFileException. It then back-fills nulls and zero defaults
 * so that files from older schemas load. Both directions use the same Settings, so enum-as-string
 * and replace-on-read apply to each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>User-facing error with an English message; the UI layer localises it by key.</summary>
    public sealed class TowerFileException : Exception
    {
        public string Key { get; private set; }
        public object[] Args { get; private set; }

        /// <summary>
        /// This constructor leaves Key and Args null, so the UI has no localisation key and can
        /// only show the English message.
        /// </summary>
        public TowerFileException(string message, Exception inner = null) : base(message, inner) { }
        /// <summary>
        /// Key selects the localised text, and Args holds the values it formats, such as a schema
        /// number or an inner error message.
        /// </summary>
        public TowerFileException(string key, string englishMessage, Exception inner, params object[] args)
            : base(englishMessage, inner) { Key = key; Args = args; }
    }

    /// <summary>Reads and writes a <see cref="TowerParameters"/> set as a .tower.json file.</summary>
    public static class TowerFile
    {
        /// <summary>
        /// FromJson rejects files stamped above this value and back-fills files stamped at or below
        /// it.
        /// </summary>
        public const int CurrentSchemaVersion = 8;
        public const string Extension = ".tower.json";

        /// <summary>
        /// Returns a new settings object on each call, so callers never share or mutate one
        /// instance.
        /// </summary>
        private static JsonSerializerSettings Settings()
        {
            return new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                // ObjectCreationHandling.Replace: on read, always create a fresh collection
                // instead of MERGING default items into a populated one (Newtonsoft's default for
                // initialized properties). Otherwise a file's own groupSections / crossArms get
                // appended onto the defaults and round-tripping is not a fixed point.
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                Converters = { new StringEnumConverter() }
            };
        }

        public static string ToJson(TowerParameters parameters)
        {
            if (parameters == null) throw new ArgumentNullException("parameters");
            var env = new Envelope { SchemaVersion = CurrentSchemaVersion, Generator = "DRADEREX Tower generator", Parameters = parameters };
            return JsonConvert.SerializeObject(env, Settings());
        }

        public static TowerParameters FromJson(string json)
        {
            // A whitespace-only file counts as empty, so it does not reach the parser.
            if (string.IsNullOrWhiteSpace(json))
                throw new TowerFileException("Empty", "The file is empty.", null);
            Envelope env;
            try { env = JsonConvert.DeserializeObject<Envelope>(json, Settings()); }
            catch (JsonException ex)
            {
                // The parser message appears in the English text and is also passed as the only
                // argument for the localised text.
                throw new TowerFileException("Invalid", "The file is not a valid tower parameter file: " + ex.Message, ex, ex.Message);
            }
            // A document that is just the JSON literal null gives a null envelope, and a document
            // without a parameters property gives null Parameters.
            if (env == null || env.Parameters == null)
                throw new TowerFileException("NoParameters", "The file does not contain tower parameters.", null);
            // Equal or lower versions pass, so a schema-9 file is rejected here with Args {9}
            // while a schema-5 file continues.
            if (env.SchemaVersion > CurrentSchemaVersion)
                throw new TowerFileException("Newer", "The file was written by a newer version (schema " + env.SchemaVersion + ").", null, env.SchemaVersion);

            TowerParameters p = env.Parameters;
            // Back-fill anything missing for files written at a lower schema version.
            if (p.MainLevels == null) p.MainLevels = new List<MainLevel>();
            // Null entries are removed here so the triangle back-fill loop below can read every
            // level without a null check.
            p.MainLevels.RemoveAll(x => x == null);
            if (p.SubDivisionsPerSection == null) p.SubDivisionsPerSection = new List<int>();
            if (p.BracingTypesPerSection == null) p.BracingTypesPerSection = new List<BracingType>();
            if (p.RedundantLevelsPerSection == null) p.RedundantLevelsPerSection = new List<int>();
            if (p.RedundantDiagonalsPerSection == null) p.RedundantDiagonalsPerSection = new List<bool>();
            if (p.LegExtensions == null) p.LegExtensions = new List<double>();
            if (p.AttachmentHeights == null) p.AttachmentHeights = new List<double>();
            if (p.GroupSections == null) p.GroupSections = new List<GroupSection>();
            // Entries with a blank key are dropped because they could never match a group key.
            p.GroupSections.RemoveAll(s => s == null || string.IsNullOrWhiteSpace(s.Key));
            if (p.CrossArms == null) p.CrossArms = new List<CrossArm>();
            p.CrossArms.RemoveAll(a => a == null); // drop any null entry a hand-edited file might carry
            // A missing prefix key falls back to "Tower".
            if (p.GroupPrefix == null) p.GroupPrefix = TowerGroups.DefaultPrefix;
            // A Monopole block is created only for monopole towers; for other types a missing
            // block stays null.
            if (p.TowerType == TowerType.Monopole && p.Monopole == null) p.Monopole = new MonopoleParameters();
            if (p.Monopole != null)
            {
                if (p.Monopole.SegmentData == null) p.Monopole.SegmentData = new List<MonopoleSegment>();
                p.Monopole.SegmentData.RemoveAll(x => x == null);
                if (p.Monopole.Platforms == null) p.Monopole.Platforms = new List<MonopolePlatform>();
                p.Monopole.Platforms.RemoveAll(x => x == null);
            }
            if (p.TowerType == TowerType.Guyed && p.Guyed == null) p.Guyed = new GuyedParameters();
            if (p.Guyed != null)
            {
                if (p.Guyed.Levels == null) p.Guyed.Levels = new List<GuyLevel>();
                p.Guyed.Levels.RemoveAll(x => x == null);
            }
            // A stored 0 counts as unset, so an explicit 0 in a file never survives a load and
            // comes back as 4.
            if (p.LegCount == 0) p.LegCount = 4;
            if (p.MastSegments == 0) p.MastSegments = 1;
            // Under the same rule, a saved HipFraction of exactly 0.0 reloads as 0.3.
            if (p.HipFraction == 0) p.HipFraction = 0.3; // files written before the hip-plan feature
            // Files written before triangle support: no triangle heights.
            foreach (MainLevel lv in p.MainLevels)
            {
                if (lv.TriangleStiffeningHeights == null) lv.TriangleStiffeningHeights = new List<double>();
                if (lv.TriangleConnectionHeights == null) lv.TriangleConnectionHeights = new List<double?>();
            }
            return p;
        }

        public static void Save(string path, TowerParameters parameters)
        {
            // Writes UTF-8 without a byte-order mark and overwrites any existing file. Write
            // errors are not wrapped in TowerFileException.
            File.WriteAllText(path, ToJson(parameters), new UTF8Encoding(false));
        }

        public static TowerParameters Load(string path)
        {
            string json;
            // Only I/O and access errors become ReadFailed; any other exception from the read
            // propagates unchanged.
            try { json = File.ReadAllText(path, Encoding.UTF8); }
            catch (IOException ex) { throw new TowerFileException("ReadFailed", "The file could not be read: " + ex.Message, ex, ex.Message); }
            catch (UnauthorizedAccessException ex) { throw new TowerFileException("ReadFailed", "The file could not be read: " + ex.Message, ex, ex.Message); }
            // Parse, version and back-fill errors come from FromJson, so Load and FromJson report
            // the same keys.
            return FromJson(json);
        }

        /// <summary>
        /// The JsonProperty names fix the file layout, and the tower parameters sit nested under
        /// "parameters".
        /// </summary>
        private sealed class Envelope
        {
            [JsonProperty("schemaVersion")] public int SchemaVersion { get; set; }
            [JsonProperty("generator")] public string Generator { get; set; }
            [JsonProperty("parameters")] public TowerParameters Parameters { get; set; }
        }
    }
}
