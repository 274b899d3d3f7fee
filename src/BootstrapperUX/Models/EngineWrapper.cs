/*
 * Puts the Burn Engine behind IEngineWrapper. Each method forwards to the matching instance
 * member, to a static Engine helper, or to the engine's typed variable collections (numeric,
 * string, secure string, version). SetStringVariable is the only method that adds logic: when
 * asked, it escapes bracketed spans before storing the value.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Security;
using System.Text.RegularExpressions;
using UWDBootstrapper_Common;

namespace BootstrapperUX.Models
{
    public class EngineWrapper : IEngineWrapper
    {
        /// <summary>
        /// All instance calls go through this engine object; it is not checked for null.
        /// </summary>
        private Engine m_engine;

        public EngineWrapper(Engine engine)
        {
            m_engine = engine;
        }

        public void Apply(IntPtr hwndParent)
        {
            m_engine.Apply(hwndParent);
        }

        public void CloseSplashScreen()
        {
            m_engine.CloseSplashScreen();
        }

        public void Detect(IntPtr hwndParent)
        {
            m_engine.Detect(hwndParent);
        }

        public void Detect()
        {
            m_engine.Detect();
        }

        public bool Elevate(IntPtr hwndParent)
        {
            return m_engine.Elevate(hwndParent);
        }

        public string EscapeString(string input)
        {
            return m_engine.EscapeString(input);
        }

        public bool EvaluateCondition(string condition)
        {
            return m_engine.EvaluateCondition(condition);
        }

        public string FormatString(string format)
        {
            return m_engine.FormatString(format);
        }

        public long GetNumericVariable(string variable)
        {
            // Reads through the engine's indexer; callers can use NumericVariablesContains first
            // to test whether the variable exists. The string, secure-string and version getters
            // below follow the same pattern.
            return m_engine.NumericVariables[variable];
        }

        public int GetPackageCount()
        {
            return m_engine.PackageCount;
        }

        public SecureString GetSecureStringVariable(string variable)
        {
            return m_engine.SecureStringVariables[variable];
        }

        public string GetStringVariable(string variable)
        {
            return m_engine.StringVariables[variable];
        }

        public Version GetVersionVariable(string variable)
        {
            return m_engine.VersionVariables[variable];
        }

        public void LaunchApprovedExe(IntPtr hwndParent, string approvedExeForElevationId, string arguments, int waitForInputIdleTimeout)
        {
            m_engine.LaunchApprovedExe(hwndParent, approvedExeForElevationId, arguments, waitForInputIdleTimeout);
        }

        public void LaunchApprovedExe(IntPtr hwndParent, string approvedExeForElevationId, string arguments)
        {
            m_engine.LaunchApprovedExe(hwndParent, approvedExeForElevationId, arguments);
        }

        public void Log(LogLevel level, string message)
        {
            m_engine.Log(level, message);
        }

        /// <summary>
        /// Static engine helper that uses no state of the wrapped instance; the same holds for
        /// NormalizeVersion and VersionToLong.
        /// </summary>
        public Version LongToVersion(long version)
        {
            return Engine.LongToVersion(version);
        }

        public Version NormalizeVersion(Version version)
        {
            return Engine.NormalizeVersion(version);
        }

        public bool NumericVariablesContains(string variable)
        {
            return m_engine.NumericVariables.Contains(variable);
        }

        public void Plan(LaunchAction action)
        {
            m_engine.Plan(action);
        }

        public void Quit(int exitCode)
        {
            m_engine.Quit(exitCode);
        }

        public bool SecureStringVariablesContains(string variable)
        {
            return m_engine.SecureStringVariables.Contains(variable);
        }

        public int SendEmbeddedError(int errorCode, string message, int uiHint)
        {
            return m_engine.SendEmbeddedError(errorCode, message, uiHint);
        }

        public int SendEmbeddedProgress(int progressPercentage, int overallPercentage)
        {
            return m_engine.SendEmbeddedProgress(progressPercentage, overallPercentage);
        }

        public void SetDownloadSource(string packageOrContainerId, string payloadId, string url, string user, string password)
        {
            m_engine.SetDownloadSource(packageOrContainerId, payloadId, url, user, password);
        }

        public void SetLocalSource(string packageOrContainerId, string payloadId, string path)
        {
            m_engine.SetLocalSource(packageOrContainerId, payloadId, path);
        }

        public void SetNumericVariable(string variable, long value)
        {
            // Assigning through the indexer creates or overwrites the named variable; the other
            // typed setters do the same in their own collections.
            m_engine.NumericVariables[variable] = value;
        }

        public void SetSecureStringVariable(string variable, SecureString value)
        {
            m_engine.SecureStringVariables[variable] = value;
        }

        /// <summary>
        /// With escapeSquareBrackets, every span from "[" to the nearest following "]" is rewritten
        /// into the [\[] and [\]] forms before storing. Example "a[b]c": the match "[b]" is at
        /// index 1 and its "]" at offset 2, so index 3 becomes "[\]]", giving "a[b[\]]c". Then
        /// index 1 becomes "[\[]", giving "a[\[]b[\]]c". A null value with escaping on throws from
        /// Regex.Matches.
        /// </summary>
        public void SetStringVariable(string variable, string value, bool escapeSquareBrackets)
        {
            if (escapeSquareBrackets)
            {
                // RightToLeft makes the matches come from the end of the string first. Edits to
                // later spans therefore never shift the indexes of earlier matches, which were
                // found on the original string.
                Regex regex = new Regex(@"\[.+?\]", RegexOptions.RightToLeft);
                foreach (Match match in regex.Matches(value))
                {
                    // The closing bracket is replaced before the opening one so that match.Index
                    // still points at the "[" when the second replacement runs.
                    int index = match.Index + match.Value.IndexOf(']');
                    value = value.Remove(index, 1).Insert(index, @"[\]]");
                    value = value.Remove(match.Index, 1).Insert(match.Index, @"[\[]");
                }
            }
            // Without escaping, the value is stored unchanged, brackets included.
            m_engine.StringVariables[variable] = value;
        }

        public void SetUpdate(string localSource, string downloadSource, long size, UpdateHashType hashType, byte[] hash)
        {
            m_engine.SetUpdate(localSource, downloadSource, size, hashType, hash);
        }

        public void SetVersionVariable(string variable, Version value)
        {
            m_engine.VersionVariables[variable] = value;
        }

        public bool StringVariablesContains(string variable)
        {
            return m_engine.StringVariables.Contains(variable);
        }

        public long VersionToLong(Version version)
        {
            return Engine.VersionToLong(version);
        }

        public bool VersionVariablesContains(string variable)
        {
            return m_engine.VersionVariables.Contains(variable);
        }
    }
}
