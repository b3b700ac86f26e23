/*
 * Limits developer helpers to debug builds and the editor, and reads environment variables only
 * behind that gate.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2Dev
    {
        public static bool IsEnabled => DefaultGate();

        private static bool DefaultGate()
        {
            return Debug.isDebugBuild || Application.isEditor;
        }

        /// <summary>
        /// Returns empty when the gate is off, the name is empty, the variable is unset or reading
        /// it throws; otherwise returns the value trimmed.
        /// </summary>
        public static string ReadGuardedEnvironmentVariable(string name)
        {
            if (!IsEnabled || string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            try
            {
                string value = Environment.GetEnvironmentVariable(name);
                return string.IsNullOrEmpty(value) ? string.Empty : value.Trim();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
