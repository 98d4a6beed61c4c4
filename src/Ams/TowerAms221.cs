/*
 * Reaches an optional model-clear interface on the AMS Pro API object through reflection, matching
 * it by its full name, so the add-in builds and runs whether or not that interface exists.
 * ModelClear checks that the interface has two count properties and two parameterless clear
 * methods. TryCounts runs that check first and returns false rather than throwing. ClearCables and
 * ClearLinks go straight to Call, which throws NotSupportedException when the interface is missing
 * and rethrows any exception raised inside the invoked member itself.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>
    /// Helpers for the optional AMS Pro model-clear API. The API is reached
    /// by reflection, so this type is inert where the interface is absent.
    /// </summary>
    public static class TowerAms221
    {
        /// <summary>
        /// Compared with Type.FullName, so both the namespace and the interface name must match
        /// exactly.
        /// </summary>
        public const string InterfaceName = "AMSPRO.IAMSModelClearApi";

        [MethodImpl(MethodImplOptions.NoInlining)]
        static Type Find(object api)
        {
            // A null api and any reflection failure both return null, so callers handle either
            // case as the API being absent.
            if (api == null)
            {
                return null;
            }

            try
            {
                // Only interfaces that the runtime type implements are searched, and the first one
                // with a matching full name is used.
                return api.GetType().GetInterfaces().FirstOrDefault(t => t.FullName == InterfaceName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>True when the running AMS Pro exposes the model-clear API.</summary>
        public static bool ModelClear(IAMSApi api)
        {
            Type t = Find(api);
            // All four members must be present, so an interface that has the counts but lacks
            // ClearLinks still gives false.
            return t != null &&
                t.GetProperty("CableCount") != null &&
                t.GetProperty("LinkCount") != null &&
                t.GetMethod("ClearCables", Type.EmptyTypes) != null &&
                t.GetMethod("ClearLinks", Type.EmptyTypes) != null;
        }

        /// <summary>
        /// When property is true, member is read as a property getter; otherwise it is invoked as a
        /// parameterless method.
        /// </summary>
        static object Call(IAMSApi api, string member, bool property)
        {
            Type t = Find(api);
            if (t == null)
            {
                throw new NotSupportedException("IAMSModelClearApi (API 2.21) is not available.");
            }

            try
            {
                return property
                    ? t.GetProperty(member).GetValue(api, null)
                    : t.GetMethod(member, Type.EmptyTypes).Invoke(api, null);
            }
            catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Unwraps the reflection wrapper so callers see the exception thrown by the AMS
                // member itself.
                throw ex.InnerException;
            }
        }

        /// <summary>Cable and link counts; false when the API is absent.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryCounts(IAMSApi api, out int cables, out int links)
        {
            cables = 0;
            links = 0;
            // Checking first means a missing API returns false here instead of reaching Call's
            // NotSupportedException.
            if (!ModelClear(api))
            {
                return false;
            }

            try
            {
                // Convert.ToInt32 accepts any numeric result; a value outside the int range throws
                // OverflowException, which the catch below absorbs.
                cables = Convert.ToInt32(Call(api, "CableCount", true));
                links = Convert.ToInt32(Call(api, "LinkCount", true));
                return true;
            }
            catch (Exception)
            {
                // Both counts are reset, so a partial read (cables read, links failed) never leaks
                // out.
                cables = 0;
                links = 0;
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ClearCables(IAMSApi api)
        {
            // There is no availability check here, so this throws NotSupportedException when the
            // API is absent. A null return from the method converts to 0.
            return Convert.ToInt32(Call(api, "ClearCables", false));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ClearLinks(IAMSApi api)
        {
            return Convert.ToInt32(Call(api, "ClearLinks", false));
        }
    }
}
