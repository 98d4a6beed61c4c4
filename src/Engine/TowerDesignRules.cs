/*
 * Maps member kinds and role strings to design categories, and turns a category's connection
 * settings into DRADEREX tag key/value pairs. CategoryOf first tries to read the role as a
 * MemberKind name and otherwise falls back to the generic role string. ConnTags writes only tags
 * whose value is recognised or positive, and only for an enabled template. It converts millimetre
 * sizes to metre strings through Metres.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DRADEREX.AddIns.Tower.Engine
{
    /// <summary>
    /// Design categories of members and the connection template of a
    /// category as tags. Every tag carries a user-authored value.
    /// </summary>
    public static class TowerDesignRules
    {
        public const string KConnType = "DRADEREX.Conn.Type";
        public const string KConnLeg = "DRADEREX.Conn.Leg";
        public const string KConnHoles = "DRADEREX.Conn.Holes";
        public const string KConnHoleDia = "DRADEREX.Conn.HoleDia";
        public const string KConnLength = "DRADEREX.Conn.Length";
        public const string KAngleLeg = "DRADEREX.Angle.ConnectedLeg";
        public const string KAngleSpacing = "DRADEREX.Angle.ConnectorSpacing";
        public const string KAngleGap = "DRADEREX.Angle.Gap";

        /// <summary>All connection keys.</summary>
        public static readonly string[] ConnKeys = new[]
        {
            KConnType, KConnLeg, KConnHoles, KConnHoleDia, KConnLength,
            KAngleLeg, KAngleSpacing, KAngleGap
        };

        /// <summary>Design category of a model member (role string or
        /// generic DRADEREX role).</summary>
        public static TowerDesignCategory CategoryOf(string towerRole, string draderexRole = null)
        {
            MemberKind kind;
            // The parse is case-sensitive after trimming, so 'mainchord' fails and falls through
            // to the generic role. Enum.TryParse also accepts numeric strings such as '0'.
            if (!string.IsNullOrEmpty(towerRole) &&
                Enum.TryParse(towerRole.Trim(), false, out kind))
                return CategoryOf(kind);
            // Generic roles are compared case-insensitively; a null or unknown role gives Other,
            // and both chord and web map to Arms.
            switch ((draderexRole ?? "").Trim().ToLowerInvariant())
            {
                case "column": return TowerDesignCategory.Legs;
                case "brace": return TowerDesignCategory.Bracing;
                case "chord":
                case "web": return TowerDesignCategory.Arms;
                default: return TowerDesignCategory.Other;
            }
        }

        public static TowerDesignCategory CategoryOf(MemberKind k)
        {
            // Kinds not listed here, Guy among them, fall to Other.
            switch (k)
            {
                case MemberKind.MainChord:
                case MemberKind.AdditionalChord:
                case MemberKind.Mast:
                case MemberKind.LegExtension:
                case MemberKind.EarthPeak:
                case MemberKind.OpenLeg:
                case MemberKind.MonoPole:
                    return TowerDesignCategory.Legs;
                case MemberKind.Bracing:
                case MemberKind.TriangleStiffening:
                case MemberKind.Redundant:
                case MemberKind.ExtensionBracing:
                case MemberKind.OpenLegBracing:
                    return TowerDesignCategory.Bracing;
                case MemberKind.RingBeam:
                case MemberKind.CrossBracing:
                case MemberKind.DiamondBracing:
                case MemberKind.PlusBracing:
                case MemberKind.HipBracing:
                case MemberKind.ArmDiaphragm:
                case MemberKind.OpenLegDiaphragm:
                    return TowerDesignCategory.Horizontals;
                case MemberKind.ArmTopChord:
                case MemberKind.ArmBottomChord:
                case MemberKind.ArmBracing:
                case MemberKind.MonoPlatformArm:
                case MemberKind.MonoPlatformRing:
                    return TowerDesignCategory.Arms;
                default:
                    return TowerDesignCategory.Other;
            }
        }

        /// <summary>
        /// The connection category as DRADEREX tags (lengths in metres).
        /// Unset entries are omitted, not guessed.
        /// </summary>
        public static Dictionary<string, string> ConnTags(TowerConnSettings c)
        {
            var t = new Dictionary<string, string>(StringComparer.Ordinal);
            // A null or disabled template yields an empty dictionary, not null.
            if (c == null || !c.Enabled) return t;
            // Values are returned in their canonical spelling; anything else, null included,
            // leaves the tag out.
            string type = Norm(c.Type, "Bolted", "Welded");
            if (type != null) t[KConnType] = type;
            string leg = Norm(c.Leg, "Long", "Short");
            if (leg != null) t[KConnLeg] = leg;
            // Zero or negative counts and sizes are treated as unset and omitted.
            if (c.Holes > 0)
                t[KConnHoles] = c.Holes.ToString(CultureInfo.InvariantCulture);
            if (c.HoleDiaMm > 0)
                t[KConnHoleDia] = Metres(c.HoleDiaMm);
            if (c.LengthMm > 0)
                t[KConnLength] = Metres(c.LengthMm);
            string aleg = Norm(c.AngleLeg, "Long", "Short");
            if (aleg != null) t[KAngleLeg] = aleg;
            if (c.SpacingMm > 0)
                t[KAngleSpacing] = Metres(c.SpacingMm);
            if (c.GapMm > 0)
                t[KAngleGap] = Metres(c.GapMm);
            return t;
        }

        private static string Norm(string v, string a, string b)
        {
            // Returns the canonical casing, so 'BOLTED' gives 'Bolted'.
            if (string.Equals(v, a, StringComparison.OrdinalIgnoreCase)) return a;
            if (string.Equals(v, b, StringComparison.OrdinalIgnoreCase)) return b;
            return null;
        }

        public static string Metres(double mm)
        {
            // Invariant culture with at most five decimals, so 22 mm gives '0.022' and 0.004 mm
            // rounds to '0'.
            return (mm / 1000.0).ToString("0.#####", CultureInfo.InvariantCulture);
        }
    }
}
