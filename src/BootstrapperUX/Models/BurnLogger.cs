/*
 * Sends log messages to the Burn engine through EngineWrapper, which is null after construction
 * and must be assigned before logging. Exceptions are logged as their ToString text through the
 * matching string overload.
 */
using CommonUtils.OsDebugLog;
using System;
using UWDBootstrapper_Common;

namespace BootstrapperUX.Models
{
    public class BurnLogger : ILogger
    {
        public BurnLogger()
        {
            EngineWrapper = null;
        }
        public IEngineWrapper EngineWrapper { get; set; }

        public void Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel level, string msg)
        {
            // Unlike the CommonUtils overload, this one has no null check, so calling it before
            // EngineWrapper is set throws NullReferenceException.
            EngineWrapper.Log(level, msg);
        }

        public void Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel level, Exception ex)
        {
            Log(level, ex.ToString());
        }

        public void Log(CommonUtils.OsDebugLog.LogLevel level, string msg)
        {
            // Messages logged before the engine is attached are dropped without error.
            if (EngineWrapper == null)
            {
                return;
            }
            Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel wixLevel;
            // Maps the CommonUtils level onto the Burn level: Warning becomes Standard, and any
            // level not listed becomes None.
            switch (level)
            {
                case CommonUtils.OsDebugLog.LogLevel.Debug: wixLevel = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Debug; break;
                case CommonUtils.OsDebugLog.LogLevel.Error: wixLevel = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error; break;
                case CommonUtils.OsDebugLog.LogLevel.Verbose: wixLevel = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose; break;
                case CommonUtils.OsDebugLog.LogLevel.Warning: wixLevel = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Standard; break;
                default: wixLevel = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.None; break;
            }
            EngineWrapper.Log(wixLevel, msg);
        }

        public void Log(CommonUtils.OsDebugLog.LogLevel level, Exception ex)
        {
            Log(level, ex.ToString());
        }
    }
}
