using System;
using System.Diagnostics;
using System.Reflection;

namespace TG.Helpers
{
    /// <summary>
    /// Facts about the running program that are stamped on every logged call.
    /// </summary>
    public static class DiagnosticHelper
    {
        /// <summary>
        /// The running program's name: its entry assembly, else the process name.
        /// </summary>
        public static string AppName { get; } = Assembly.GetEntryAssembly()?.GetName().Name ?? Process.GetCurrentProcess().ProcessName;

        /// <summary>
        /// This process's id.
        /// </summary>
        public static int ProcessId { get; } = Environment.ProcessId;
    }
}
