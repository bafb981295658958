/*
 * Looks up fields, methods and types by name through Harmony's AccessTools and caches every
 * result, including misses. A missing member is therefore searched for and logged only once per
 * key. Get and Set wrap reflective reads and writes, so a null member or an exception gives a
 * fallback or false instead of propagating.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LateJoinPlus.Core;

// Reflection helpers. Every access to game internals goes through here so a missing
// member on another game build fails gracefully instead of throwing.
internal static class Reflect
{
    /// <summary>
    /// Keys have the form FullName::name for fields and FullName::name/count for methods. A null
    /// value records that the lookup already failed.
    /// </summary>
    private static readonly Dictionary<string, FieldInfo?> FieldCache = new();
    private static readonly Dictionary<string, MethodInfo?> MethodCache = new();
    private static readonly Dictionary<string, Type?> TypeCache = new();

    internal static FieldInfo? Field(Type? type, string name)
    {
        if (type == null || string.IsNullOrEmpty(name))
        {
            return null;
        }
        string key = type.FullName + "::" + name;
        if (FieldCache.TryGetValue(key, out FieldInfo? cached))
        {
            return cached;
        }
        FieldInfo? found = null;
        try
        {
            found = AccessTools.Field(type, name);
        }
        catch (Exception e)
        {
            Log.Debug("Field lookup failed for " + key + ": " + e);
        }
        FieldCache[key] = found;
        if (found == null)
        {
            Log.Debug("Field " + key + " is missing on this game version.");
        }
        return found;
    }

    internal static MethodInfo? Method(Type? type, string name, Type[]? parameters = null)
    {
        if (type == null || string.IsNullOrEmpty(name))
        {
            return null;
        }
        // The parameter count is part of the key, and a null parameter list is keyed as -1. For
        // example, Foo with two parameter types is cached under ::Foo/2, and Foo with no list
        // under ::Foo/-1.
        string key = type.FullName + "::" + name + "/" + (parameters != null ? parameters.Length : -1);
        if (MethodCache.TryGetValue(key, out MethodInfo? cached))
        {
            return cached;
        }
        MethodInfo? found = null;
        try
        {
            found = AccessTools.Method(type, name, parameters);
        }
        catch (Exception e)
        {
            Log.Debug("Method lookup failed for " + key + ": " + e);
        }
        MethodCache[key] = found;
        if (found == null)
        {
            Log.Debug("Method " + key + " is missing on this game version.");
        }
        return found;
    }

    // Find a type by full name: first in the game assembly, then across all
    // loaded assemblies.
    internal static Type? TypeByName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        if (TypeCache.TryGetValue(name, out Type? cached))
        {
            return cached;
        }
        Type? found = null;
        try
        {
            // Searches the assembly that defines PlayerAvatar first, then falls back to all loaded
            // assemblies.
            found = typeof(PlayerAvatar).Assembly.GetType(name, throwOnError: false)
                    ?? AccessTools.TypeByName(name);
        }
        catch
        {
        }
        // A miss is cached as null, so later calls with the same name return null without
        // searching again.
        TypeCache[name] = found;
        return found;
    }

    internal static T Get<T>(FieldInfo? field, object? instance, T fallback = default!)
    {
        if (field == null)
        {
            return fallback;
        }
        try
        {
            object? value = field.GetValue(instance);
            // A null value or a value of another type returns the fallback. For example, Get<int>
            // on a float field with fallback -1 returns -1.
            return value is T typed ? typed : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Returns whether the write happened, so callers can tell a missing field or a failed write
    /// from success.
    /// </summary>
    internal static bool Set(FieldInfo? field, object? instance, object? value)
    {
        if (field == null)
        {
            return false;
        }
        try
        {
            field.SetValue(instance, value);
            return true;
        }
        catch (Exception e)
        {
            Log.Debug("Could not write " + field.Name + ": " + e);
            return false;
        }
    }
}
