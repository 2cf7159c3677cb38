using System;
using System.Collections.Generic;
using System.Reflection;

namespace PoltergeistPlus
{
    /// <summary>
    /// Private field and method access into the Poltergeist spectator camera. Members
    /// are looked up by name, so a change of member type or a renamed member surfaces as a
    /// log warning and a disabled feature rather than a crash. Patching a private class
    /// does not protect a mod from internal changes; this keeps the failure soft.
    /// </summary>
    internal static class Reflect
    {
        /// <summary>
        /// Instance members only. Static members are never found.
        /// </summary>
        private const BindingFlags All =
            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        /// <summary>
        /// Each missing member is logged only once.
        /// </summary>
        private static readonly HashSet<string> Warned = new();
        /// <summary>
        /// Both caches also store null results, so a missing member is not searched for again on
        /// every call.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, FieldInfo>> FieldCache = new();
        private static readonly Dictionary<string, MethodInfo> MethodCache = new();

        private static FieldInfo FindField(Type type, string name)
        {
            if (!FieldCache.TryGetValue(type, out var byName))
                FieldCache[type] = byName = new Dictionary<string, FieldInfo>();
            if (!byName.TryGetValue(name, out FieldInfo field))
                byName[name] = field = type.GetField(name, All);
            return field;
        }

        private static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            // Only the name and argument count are matched. Among overloads with the same count,
            // the first returned by GetMethods wins, and parameter types are not compared.
            string key = type.FullName + "." + name + "/" + argCount;
            if (MethodCache.TryGetValue(key, out MethodInfo cached))
                return cached;

            MethodInfo found = null;
            foreach (MethodInfo m in type.GetMethods(All))
            {
                if (m.Name == name && m.GetParameters().Length == argCount) { found = m; break; }
            }
            MethodCache[key] = found;
            return found;
        }

        /// <summary>Invoke a private method, returning false (with a log warning) if it is gone.</summary>
        public static bool Invoke(object target, string method, params object[] args)
        {
            // target must be non-null. GetType on null throws.
            Type type = target.GetType();
            MethodInfo m = FindMethod(type, method, args.Length);
            if (m == null) { WarnMissing(type, method); return false; }
            try
            {
                m.Invoke(target, args);
                return true;
            }
            catch (Exception e)
            {
                // Reflection wraps the method's own exception, so the inner message is the useful
                // one.
                Plugin.Log.LogWarning(type.Name + "." + method + " threw: " + (e.InnerException?.Message ?? e.Message));
                return false;
            }
        }

        /// <summary>Invoke the first of several candidate names that still exists.</summary>
        public static bool InvokeFirst(object target, string[] methods, params object[] args)
        {
            Type type = target.GetType();
            foreach (string method in methods)
            {
                MethodInfo m = FindMethod(type, method, args.Length);
                if (m == null) continue;
                try
                {
                    m.Invoke(target, args);
                    return true;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(type.Name + "." + method + " threw: " + (e.InnerException?.Message ?? e.Message));
                    // A throw from the first existing candidate ends the search. Later names are
                    // not tried.
                    return false;
                }
            }
            WarnMissing(type, string.Join("/", methods));
            return false;
        }

        /// <summary>Read a private field, or the given default if it is gone or no longer a T.</summary>
        public static T GetField<T>(object target, string name, T fallback)
        {
            FieldInfo f = FindField(target.GetType(), name);
            if (f == null) { WarnMissing(target.GetType(), name); return fallback; }
            // The field type must be assignable to T. T = object accepts any field, while T = int
            // rejects a long field.
            if (!typeof(T).IsAssignableFrom(f.FieldType)) { WarnMissing(target.GetType(), name + " as " + typeof(T).Name); return fallback; }
            return (T)f.GetValue(target);
        }

        public static object GetFieldObject(object target, string name)
        {
            FieldInfo f = FindField(target.GetType(), name);
            if (f == null) { WarnMissing(target.GetType(), name); return null; }
            return f.GetValue(target);
        }

        public static bool SetField(object target, string name, object value)
        {
            FieldInfo f = FindField(target.GetType(), name);
            if (f == null) { WarnMissing(target.GetType(), name); return false; }
            try
            {
                f.SetValue(target, value);
                return true;
            }
            catch (ArgumentException e)
            {
                Plugin.Log.LogWarning(target.GetType().Name + "." + name + " could not be set: " + e.Message);
                return false;
            }
        }

        private static void WarnMissing(Type type, string member)
        {
            if (!Warned.Add(type.Name + "." + member)) return;
            var found = new List<string>();
            // Members declared on the type itself are listed, to help spot a renamed member in the
            // log.
            foreach (MethodInfo m in type.GetMethods(All | BindingFlags.DeclaredOnly)) found.Add(m.Name);
            foreach (FieldInfo f in type.GetFields(All | BindingFlags.DeclaredOnly)) found.Add(f.Name);
            Plugin.Log.LogWarning("Could not find '" + member + "' on " + type.Name +
                ". Members found: " + string.Join(", ", found));
        }
    }
}
