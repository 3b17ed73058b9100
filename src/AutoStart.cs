/*
 * Turns launch at Windows sign-in on or off. It writes or removes a "Gardano" value under the
 * current user's Run key, holding the quoted path of the running executable.
 */
using System;
using Microsoft.Win32;

namespace Gardano;

public static class AutoStart
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "Gardano";

    public static void SetEnabled(bool enabled)
    {
        // Opens the key writable, or creates it when absent. Quoting the path keeps one that
        // contains spaces intact, and deleting an absent value is not an error.
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                      ?? Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
            key.SetValue(AppName, $"\"{Environment.ProcessPath}\"");
        else
            key.DeleteValue(AppName, throwOnMissingValue: false);
    }
}
