/*
 * Supplies application metadata, preferring values passed to the constructor and otherwise
 * deriving them from the running process. Application and Version are derived from Command, the
 * entry assembly's file path, and PackageVersion is built from Version plus the optional fusion
 * version. Derived values are recomputed on every property read, not stored. Each derivation
 * catches its own exceptions and falls back to an empty string or 0.0.0.0.
 */
using CDXCore.Interfaces;
using System;
using System.Diagnostics;
using System.Reflection;
using Version = System.Version;

namespace CDXCore.BaseClasses
{
    public class AppMetaData : IAppMetaData
    {
        #region Construction
        public AppMetaData(string fusionVersion = null, string command = null, string application = null,
            Version version = null, string packageVersion = null, Guid? sessionId = null)
        {
            _fusionVersion = fusionVersion;
            _command = command;
            _application = application;
            _version = version;
            _packageVersion = packageVersion;
            _sessionId = sessionId;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Only a null argument triggers the fallback; an empty string passed to the constructor is
        /// returned as is.
        /// </summary>
        public string Command => (_command == null) ? GetCommand() : _command;

        public string Application => (_application == null) ? GetApplicationName() : _application;

        public Version Version => (_version == null) ? GetVersion() : _version;

        public string PackageVersion => (_packageVersion == null) ? GeneratePackageVersion() : _packageVersion;

        /// <summary>
        /// Without a supplied id, every instance in the process shares one id, generated once when
        /// the class is first used.
        /// </summary>
        public Guid SessionID => _sessionId ?? _defaultSessionId;

        #endregion

        #region Methods

        private string GeneratePackageVersion()
        {
            if (_fusionVersion != null)
            {
                return Version.ToString() + "-" + _fusionVersion;
            }
            return Version.ToString() + "-0.0.0.0";
        }

        private string GetApplicationName()
        {
            try
            {
                // Takes the text after the last backslash, so "C:\apps\tool.exe" gives "tool.exe";
                // with no backslash the index is -1 and the whole string is returned.
                var index = Command.LastIndexOf('\\');
                return Command.Substring(index + 1, Command.Length - index - 1);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private string GetCommand()
        {
            try
            {
                // GetEntryAssembly can return null when the process was not started from a managed
                // executable; the resulting exception is caught below.
                return Assembly.GetEntryAssembly().Location;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private Version GetVersion()
        {
            try
            {
                // Reads the file version of the executable at Command; an empty path, a missing
                // file or a version string that Version cannot parse all end in 0.0.0.0.
                return new Version(FileVersionInfo.GetVersionInfo(Command).FileVersion);
            }
            catch (Exception)
            {
                return new Version(0, 0, 0, 0);
            }
        }

        #endregion

        #region Members
        private readonly string _fusionVersion;
        private readonly string _command;
        private readonly string _application;
        private readonly Version _version;
        private readonly string _packageVersion;
        private readonly Guid? _sessionId;
        private static readonly Guid _defaultSessionId = Guid.NewGuid();
        #endregion
    }
}
