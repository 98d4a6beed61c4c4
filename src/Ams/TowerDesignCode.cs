using System;
using System.Linq;
using System.Reflection;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>
    /// Design-code selection for a run.
    ///
    /// The members this framework uses (DesignCodeId, ImplementedCodeIds and UseDesignCode)
    /// are bound late through the public interface type name on the host object, rather than
    /// compiled against a specific interface type, so a build that lacks them degrades to
    /// "not available" instead of failing to load.
    ///
    /// Every routine here passes explicit code strings. AISC360-16 is used as the fallback
    /// when the wanted code is not implemented by the host.
    /// </summary>
    public sealed class TowerCodeSelect
    {
        /// <summary>
        /// Set only after the design-code interface is found by name; Select and Use return early
        /// while it is false.
        /// </summary>
        public bool Api3;            // design-code API available
        public bool Changed;         // a different code was in force and therefore selected

        /// <summary>The code used is not the one asked for, or no code could be selected at all.</summary>
        public bool Fallback;
        /// <summary>
        /// Set once the code has been changed without a scope (a DesignCodeId write, or a
        /// UseDesignCode that gave nothing to dispose); Restore acts only when this is true.
        /// </summary>
        public bool Written;
        public bool Restored;
        public string RestoreError;

        /// <summary>
        /// The code was held for the duration of the run through UseDesignCode rather than by a
        /// bare DesignCodeId write, so disposing the scope is what restores it.
        /// </summary>
        public bool Scoped;
        public string Error;         // assignment was rejected or threw

        /// <summary>
        /// Never null: Plan stores an empty string for a null request, which matches no implemented
        /// code.
        /// </summary>
        public string Wanted = "";
        public string Previous = "";   // code that was active before this run
        public string Active = "";     // code actually used
        /// <summary>
        /// Stays empty when the host list cannot be read or is not a string array.
        /// </summary>
        public string[] Implemented = new string[0];

        /// <summary>SharedCmd message key; the caller localises it and reports that a fallback occurred.</summary>
        public string MessageKey = "";
    }

    public static class TowerDesignCode
    {
        public const string Sp16 = "SP16.13330";
        public const string Aisc = "AISC360-16";
        public const string InterfaceName = "AMSPRO.IAMSSteelDesignApi3";

        /// <summary>The Tower UI's fixed code selector, in display order.</summary>
        public static readonly string[] Choices = new[] { Sp16, Aisc };

        /// <summary>
        /// Matched on the interface's full name rather than on a compiled type, so any build
        /// exposing that name qualifies. A null host gives null.
        /// </summary>
        private static Type Api3(object api)
        {
            if (api == null) return null;
            return api.GetType().GetInterfaces().FirstOrDefault(t => t.FullName == TowerDesignCode.InterfaceName);
        }

        public static bool Available(object api) { return Api3(api) != null; }

        /// <summary>
        /// A null code counts as empty. Leading spaces are ignored and the prefix match ignores
        /// case, so "sp16.13330" counts as SP16.
        /// </summary>
        public static bool IsSp16(string codeId) { return (codeId ?? "").Trim().StartsWith("SP16", StringComparison.OrdinalIgnoreCase); }

        private static object Get(object api, string prop)
        {
            Type t = Api3(api);
            if (t == null) return null;
            PropertyInfo p = t.GetProperty(prop);
            if (p == null) return null;
            // Rethrows the host's own exception rather than the reflection wrapper, so callers see
            // the host's message.
            try { return p.GetValue(api, null); }
            catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }
        }

        /// <summary>The design code in force for this session. DesignCodeId is stateful and user-switchable.</summary>
        public static string Current(object api)
        {
            return Get(api, "DesignCodeId") as string;
        }

        public static string[] Implemented(object api)
        {
            object v = Get(api, "ImplementedCodeIds");
            // A missing property or a value of another type gives an empty list. Find then returns
            // null and Plan reports the code as not implemented.
            return (v as string[]) ?? new string[0];
        }

        /// <summary>
        /// Work out the code for this run without touching it.
        /// Asked for the wanted code; falls back to AISC only where the host does not implement it.
        /// </summary>
        public static TowerCodeSelect Plan(object api, string wanted)
        {
            var sel = new TowerCodeSelect { Wanted = wanted ?? "" };

            // Api3 stays false, so Select and Use return this plan untouched.
            if (!Available(api))
            {
                // No design-code interface at all; this only reports it.
                sel.Fallback = true;
                sel.MessageKey = "One_CodeNoApi3";
                return sel;
            }
            sel.Api3 = true;

            try
            {
                // Captured before any write; this is the code Restore puts back.
                sel.Previous = Current(api) ?? "";
                sel.Implemented = Implemented(api);
            }
            catch (Exception ex)
            {
                sel.Error = ex.Message;
                sel.Fallback = true;
                sel.MessageKey = "One_CodeRejected";
                // Active stays at Previous and Changed stays false, so nothing is written.
                sel.Active = sel.Previous;
                return sel;
            }

            // The wanted code is tried first and AISC second, both ignoring case. The host's own
            // spelling is what is kept: wanted "sp16.13330" against a listed "SP16.13330" gives
            // "SP16.13330" with no fallback.
            string chosen = Find(sel.Implemented, sel.Wanted) ?? Find(sel.Implemented, Aisc);
            if (chosen == null)
            {
                // Not even AISC. Leave the build alone rather than inventing a code.
                sel.Fallback = true;
                sel.Active = sel.Previous;
                sel.MessageKey = "One_CodeNotImplemented";
                return sel;
            }

            sel.Active = chosen;
            sel.Fallback = !string.Equals(chosen, sel.Wanted, StringComparison.OrdinalIgnoreCase);
            // False when the host already has this code. Nothing is then written, Written stays
            // false, and Restore has nothing to undo.
            sel.Changed = !string.Equals(chosen, sel.Previous, StringComparison.OrdinalIgnoreCase);

            sel.MessageKey = sel.Fallback ? "One_CodeNotImplemented"
                                          : (sel.Changed ? "One_CodeChange" : "One_CodeKept");
            return sel;
        }

        /// <summary>Select the planned code. The caller restores Previous when the run ends.</summary>
        public static TowerCodeSelect Select(object api, string wanted)
        {
            TowerCodeSelect sel = Plan(api, wanted);
            // Writes only when the plan found a code that differs from the one in force.
            if (!sel.Api3 || !sel.Changed || sel.Error != null) return sel;

            Type t = Api3(api);
            try
            {
                t.GetProperty("DesignCodeId").SetValue(api, sel.Active, null);
                // Set before the read-back, so Restore still puts Previous back even if the host
                // kept some other code.
                sel.Written = true;

                // A rejected code need not throw: reading the property back is what makes a
                // refusal visible.
                string now = Current(api) ?? "";
                if (!string.Equals(now, sel.Active, StringComparison.OrdinalIgnoreCase))
                {
                    sel.Error = "DesignCodeId = " + now;
                    // From here on, Active is what the host actually holds, not what was asked
                    // for.
                    sel.Active = now;
                    sel.Fallback = true;
                    sel.MessageKey = "One_CodeRejected";
                }
            }
            catch (TargetInvocationException tie)
            {
                Exception ex = tie.InnerException ?? tie;
                sel.Error = ex.Message;
                sel.Fallback = true;
                sel.MessageKey = "One_CodeRejected";
                // The read-back can throw as well; Previous is then the only code known.
                try { sel.Active = Current(api) ?? sel.Previous; } catch (Exception) { sel.Active = sel.Previous; }
                sel.Changed = false;
            }
            catch (ArgumentException ae)
            {
                sel.Error = ae.Message;
                sel.Fallback = true;
                sel.MessageKey = "One_CodeRejected";
                sel.Active = sel.Previous;
                sel.Changed = false;
            }
            return sel;
        }

        /// <summary>Put the previous code back once the run is finished. No-op if nothing was changed.</summary>
        public static bool Restore(object api, TowerCodeSelect sel)
        {
            // Returns true when there is nothing to put back: nothing was written, or no previous
            // code was known.
            if (sel == null || !sel.Written || string.IsNullOrEmpty(sel.Previous)) return true;
            Type t = Api3(api);
            if (t == null) return false;
            try
            {
                t.GetProperty("DesignCodeId").SetValue(api, sel.Previous, null);
                // Counts as restored only if the read-back matches, ignoring case.
                sel.Restored = string.Equals(Current(api), sel.Previous, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Exception inner = (ex is TargetInvocationException tie && tie.InnerException != null) ? tie.InnerException : ex;
                sel.RestoreError = inner.Message;
                sel.Restored = false;
            }
            return sel.Restored;
        }

        // ── Scoped code use (UseDesignCode) ────────────────────────────────────
        //
        // Where the host exports UseDesignCode, the code is held for as long as the returned
        // scope lives, and disposing it brings the previous code back. Anything else falls back
        // to the bare write and Restore above.
        //
        // One scope covers the whole run: the initial run and every re-run make the same
        // choice, so wrapping the whole loop in it preserves what the caller had selected before.

        public static MethodInfo UseMethod(object api)
        {
            Type t = Api3(api);
            // Only the overload taking exactly one string is used.
            return t == null ? null : t.GetMethod("UseDesignCode", new[] { typeof(string) });
        }

        /// <summary>
        /// Select the planned code for as long as the returned scope is held. The caller
        /// disposes it -- <see cref="EndScope"/> does both that and the bare restore.
        /// </summary>
        public static TowerCodeSelect Use(object api, string wanted, out IDisposable scope)
        {
            scope = null;
            MethodInfo use = UseMethod(api);
            // Without UseDesignCode the scope stays null, so EndScope goes to Restore.
            if (use == null) return Select(api, wanted);

            TowerCodeSelect sel = Plan(api, wanted);
            // Same early return as Select; the scope stays null.
            if (!sel.Api3 || !sel.Changed || sel.Error != null) return sel;

            try
            {
                scope = use.Invoke(api, new object[] { sel.Active }) as IDisposable;
                // A result that is not IDisposable leaves the scope null. The code was still
                // changed, so Written is set and EndScope's Restore puts the previous one back.
                sel.Scoped = scope != null;
                sel.Written = scope == null;

                // As with the bare write, a refusal shows up only when the code is read back.
                string now = Current(api) ?? "";
                if (!string.Equals(now, sel.Active, StringComparison.OrdinalIgnoreCase))
                {
                    sel.Error = "DesignCodeId = " + now;
                    sel.Active = now;
                    sel.Fallback = true;
                    sel.MessageKey = "One_CodeRejected";
                }
            }
            catch (TargetInvocationException tie)
            {
                Exception ex = tie.InnerException ?? tie;
                sel.Error = ex.Message;
                sel.Fallback = true;
                sel.MessageKey = "One_CodeRejected";
                sel.Changed = false;
                try { sel.Active = Current(api) ?? sel.Previous; } catch (Exception) { sel.Active = sel.Previous; }
            }
            return sel;
        }

        /// <summary>
        /// End a run: dispose the scope when there is one, otherwise fall back to the bare
        /// restore. Reading the code back after disposing is what tells the caller it was restored.
        /// </summary>
        public static bool EndScope(object api, TowerCodeSelect sel, IDisposable scope)
        {
            // Without a scope this is the bare restore, which acts only when Written is set.
            if (scope == null) return Restore(api, sel);
            try
            {
                scope.Dispose();
                // Both sides are null-safe, so an empty previous code matches an empty current
                // one.
                sel.Restored = string.Equals(Current(api) ?? "", sel.Previous ?? "", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                sel.RestoreError = ex.Message;
                sel.Restored = false;
            }
            return sel.Restored;
        }

        /// <summary>
        /// Matching ignores case and returns the host's spelling. A null list or id is treated as
        /// empty.
        /// </summary>
        private static string Find(string[] ids, string id)
        {
            return (ids ?? new string[0]).FirstOrDefault(
                x => string.Equals(x, id ?? "", StringComparison.OrdinalIgnoreCase));
        }
    }
}
