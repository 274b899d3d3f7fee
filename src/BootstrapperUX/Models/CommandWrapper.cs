/*
 * Gives access to the Burn Command through ICommandWrapper getters, so code can depend on the
 * interface instead of the engine type. Every getter reads the matching member of the wrapped
 * command with no caching or conversion.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using UWDBootstrapper_Common;

namespace BootstrapperUX.Models
{
    public class CommandWrapper : ICommandWrapper
    {
        /// <summary>
        /// Stored as passed without a null check; with a null command, every getter throws.
        /// </summary>
        private Command m_command;

        public CommandWrapper(Command command)
        {
            m_command = command;
        }
        
        public LaunchAction GetAction()
        {
            return m_command.Action;
        }

        public string[] GetCommandLineArgs()
        {
            return m_command.GetCommandLineArgs();
        }

        public Display GetDisplay()
        {
            return m_command.Display;
        }

        public string GetLayoutDirectory()
        {
            return m_command.LayoutDirectory;
        }

        public bool GetPassthrough()
        {
            return m_command.Passthrough;
        }

        public RelationType GetRelation()
        {
            return m_command.Relation;
        }

        public Restart GetRestart()
        {
            return m_command.Restart;
        }

        public ResumeType GetResume()
        {
            return m_command.Resume;
        }

        public IntPtr GetSplashScreen()
        {
            return m_command.SplashScreen;
        }
    }
}
