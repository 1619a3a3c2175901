/*
 * Reads fields and finds methods by name over public, non-public, instance and static members of
 * the target's runtime type, and adds two prefab-name string helpers. EnumerateFieldCandidates
 * lets a caller list several possible field names and take whichever exist and hold collections.
 */
using System;
using System.Collections;
using System.Reflection;

namespace FlowerPainter.Utils
{
    /// <summary>
    /// Defensive reflection helpers used against the game's ClutterSystem.
    /// Missing fields or methods yield null or a fallback instead of throwing.
    /// </summary>
    public static class ReflectionUtils
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static object GetFieldValue(object target, string name)
        {
            if (target == null || string.IsNullOrEmpty(name)) return null;
            FieldInfo fi = target.GetType().GetField(name, Flags);
            return fi != null ? fi.GetValue(target) : null;
        }

        /// <summary>
        /// No conversion is attempted, so a null value and a boxed value of another type, such as
        /// an int read as float, both yield fallback.
        /// </summary>
        public static T GetFieldValue<T>(object target, string name, T fallback)
        {
            object value = GetFieldValue(target, name);
            return value is T ? (T)value : fallback;
        }

        /// <summary>
        /// A lazy iterator: lookups run only when it is enumerated. Each listed field whose value
        /// is IEnumerable is yielded in the given order, so a string field qualifies as well.
        /// </summary>
        public static IEnumerable EnumerateFieldCandidates(object target, params string[] names)
        {
            if (target == null) yield break;
            Type type = target.GetType();
            for (int i = 0; i < names.Length; i++)
            {
                FieldInfo fi = type.GetField(names[i], Flags);
                if (fi == null) continue;
                IEnumerable ie = fi.GetValue(target) as IEnumerable;
                if (ie != null) yield return ie;
            }
        }

        /// <summary>
        /// Returns the first method matching the name and parameter count, so overloads that differ
        /// only in parameter types are not told apart.
        /// </summary>
        public static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            MethodInfo[] methods = type.GetMethods(Flags);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo mi = methods[i];
                if (mi.Name != name) continue;
                if (mi.GetParameters().Length == parameterCount) return mi;
            }
            return null;
        }

        /// <summary>
        /// Replaces every character that is not a letter, digit or underscore with an underscore
        /// and keeps the length: "a-b c" becomes "a_b_c".
        /// </summary>
        public static string SafeName(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "Unnamed";
            char[] chars = raw.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '_') chars[i] = '_';
            }
            return new string(chars);
        }

        /// <summary>
        /// A case-insensitive substring test, so any name that merely contains a token matches,
        /// such as "Mushroom" through "mush".
        /// </summary>
        public static bool LooksLikeVegetationName(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;
            string n = prefabName.ToLowerInvariant();
            string[] tokens = new string[] { "grass", "flower", "fern", "reed", "heath", "heather", "bush", "shrub", "plant", "herb", "weed", "thistle", "mush", "sapling" };
            for (int i = 0; i < tokens.Length; i++)
            {
                if (n.Contains(tokens[i])) return true;
            }
            return false;
        }
    }
}
