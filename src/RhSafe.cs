using System;
using HarmonyLib;

namespace BelveRix
{
    // Field refs to the game's private fields, taken in static initializers. A field that a
    // game build lacks must not stop the whole class from loading: the ref then throws where it
    // is used, inside the caller's try/catch, which hands the error to Swallowed.
    internal static class RhSafe
    {
        public static AccessTools.FieldRef<T, F> FieldRef<T, F>(string name)
        {
            try { return AccessTools.FieldRefAccess<T, F>(name); }
            catch (Exception e) { Swallowed(e); return _ => throw new MissingFieldException(typeof(T).Name, name); }
        }

        public static AccessTools.FieldRef<F> StaticFieldRef<F>(Type type, string name)
        {
            try { return AccessTools.StaticFieldRefAccess<F>(AccessTools.Field(type, name) ?? throw new MissingFieldException(type.Name, name)); }
            catch (Exception e) { Swallowed(e); return () => throw new MissingFieldException(type.Name, name); }
        }

        /// <summary>
        /// Errors the callers chose not to throw: logged at debug level, never rethrown.
        /// </summary>
        public static void Swallowed(Exception e)
        {
            try { Plugin.Log?.LogDebug("Skipped: " + e.GetType().Name + ": " + e.Message); }
            catch { }
        }
    }
}
