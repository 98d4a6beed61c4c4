/*
 * Two data holders for writing a lattice tower into a model: one carries the settings, with
 * defaults set by property initializers, and the other collects counts, mode strings, flags and
 * error messages. Neither class contains logic.
 */
using System;
using System.Collections.Generic;
using DRADEREX.AddIns.Tower.Engine;

namespace DRADEREX.AddIns.Tower.Ams
{
    public sealed class TowerWriteOptions
    {
        public bool ClearModelFirst { get; set; }
        /// <summary>
        /// Defaults to 250 items per chunk. Nothing here enforces a range, so zero or negative
        /// values are stored as given.
        /// </summary>
        public int ChunkSize { get; set; } = 250;
        public string TransactionName { get; set; } = "Create lattice tower";
        public bool YieldBetweenChunks { get; set; } = true;
        /// <summary>
        /// Read from TowerGroups.DefaultPrefix once, when each options instance is constructed.
        /// </summary>
        public string GroupPrefix { get; set; } = TowerGroups.DefaultPrefix;
        public bool ApplyNestOffsets { get; set; } = true;
        public bool WriteTags { get; set; } = true;
        /// <summary>
        /// This and the three properties below have no initializer, so they start as null until
        /// assigned.
        /// </summary>
        public BaseSupport Support { get; set; }
        public List<TowerGroup> Groups { get; set; }
        /// <summary>
        /// Returns a map from int to int, the same type as TowerWriteResult.PendingSectionMap.
        /// </summary>
        public Func<Dictionary<int, int>> ResolvePendingSections { get; set; }
        public List<int> ReplaceFrames { get; set; }
    }

    public sealed class TowerWriteResult
    {
        /// <summary>
        /// Has no initializer, so it stays null unless assigned.
        /// </summary>
        public Dictionary<int, int> PendingSectionMap { get; set; }
        public string PendingSectionError { get; set; }

        public int Joints { get; set; }
        /// <summary>
        /// Get-only and created with the object, so a new result always has an empty list that can
        /// be added to but not replaced; Errors below works the same way.
        /// </summary>
        public List<KeyValuePair<string, int>> NamedJoints { get; } = new List<KeyValuePair<string, int>>();
        public int CablesDeleted { get; set; }
        public int LinksDeleted { get; set; }
        public bool ClearInTransaction { get; set; }
        public int Frames { get; set; }
        public int Skipped { get; set; }
        public int Duplicates { get; set; }
        public bool Cancelled { get; set; }
        public bool UndoSnapshotCreated { get; set; }

        public int Supports { get; set; }
        public string SupportError { get; set; }

        public int Groups { get; set; }
        public int GroupMemberships { get; set; }
        public bool GroupsUnavailable { get; set; }
        public string GroupError { get; set; }

        public string MonoSectionMode { get; set; }
        public int MonoSections { get; set; }
        public string MonoSectionNote { get; set; }

        public string GuyMode { get; set; }
        public int Guys { get; set; }
        public string GuyReleaseMode { get; set; }
        public int GuyReleases { get; set; }
        public string GuyReleaseNote { get; set; }
        public int Anchors { get; set; }

        public int AngleSectionsEnsured { get; set; }
        public int AngleSectionFixes { get; set; }
        public string AngleSectionNote { get; set; }

        public int NestOffsetsApplied { get; set; }
        public string NestOffsetNote { get; set; }

        public int Tagged { get; set; }
        public bool TagsUnavailable { get; set; }
        public string TagError { get; set; }

        public int Deleted { get; set; }
        public string ReplaceError { get; set; }

        /// <summary>
        /// Plain flags that default to false; nothing here ties them to each other.
        /// </summary>
        public bool RollbackAvailable { get; set; }
        public bool RolledBack { get; set; }
        public string RollbackError { get; set; }

        public List<string> Errors { get; } = new List<string>();
    }
}
