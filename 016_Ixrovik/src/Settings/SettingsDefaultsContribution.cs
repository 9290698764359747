/*
 * Wraps one assembly, rejecting null at construction. The type exposes nothing but that assembly.
 */
using System;
using System.Reflection;

namespace Ixrovik.Settings;

public sealed class SettingsDefaultsContribution
{
    public SettingsDefaultsContribution(Assembly assembly)
    {
        Assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
    }

    public Assembly Assembly { get; }
}
