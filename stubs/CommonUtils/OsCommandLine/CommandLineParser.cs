// Stand-in for the CommonUtils library's OsCommandLine part: switch/value command-line parser.
using System;
using System.Collections.Generic;

namespace CommonUtils.OsCommandLine
{
    public interface ICommandLineParser
    {
        void AddSwitch(string name, string pattern, string description);

        void AddValue(string name, string pattern, string description);

        CommandLineParserReturnCode Parse(string[] args);

        bool IsSwitchSet(string name);

        string GetValue(string name);
    }

    public class CommandLineParser : ICommandLineParser
    {
        private readonly List<Option> m_options = new List<Option>();
        private readonly HashSet<string> m_setSwitches = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.Ordinal);

        public void AddSwitch(string name, string pattern, string description)
        {
            AddOption(name, pattern, false);
        }

        public void AddValue(string name, string pattern, string description)
        {
            AddOption(name, pattern, true);
        }

        public CommandLineParserReturnCode Parse(string[] args)
        {
            m_setSwitches.Clear();
            m_values.Clear();
            if (args == null)
            {
                return CommandLineParserReturnCode.SUCCESS;
            }
            for (int i = 0; i < args.Length; i++)
            {
                string body = StripPrefix(args[i]);
                if (body == null)
                {
                    return CommandLineParserReturnCode.UNKNOWN_ARGUMENT;
                }
                Option option = FindOption(body);
                if (option != null)
                {
                    if (!option.IsValue)
                    {
                        m_setSwitches.Add(option.Name);
                        continue;
                    }
                    if (i + 1 >= args.Length || IsRegisteredOption(args[i + 1]))
                    {
                        return CommandLineParserReturnCode.MISSING_VALUE;
                    }
                    i++;
                    m_values[option.Name] = args[i];
                    continue;
                }
                int colon = body.IndexOf(':');
                if (colon > 0)
                {
                    option = FindOption(body.Substring(0, colon));
                    if (option != null && option.IsValue)
                    {
                        string value = body.Substring(colon + 1);
                        if (value.Length == 0)
                        {
                            return CommandLineParserReturnCode.MISSING_VALUE;
                        }
                        m_values[option.Name] = value;
                        continue;
                    }
                }
                return CommandLineParserReturnCode.UNKNOWN_ARGUMENT;
            }
            return CommandLineParserReturnCode.SUCCESS;
        }

        public bool IsSwitchSet(string name)
        {
            return name != null && m_setSwitches.Contains(name);
        }

        public string GetValue(string name)
        {
            string value;
            if (name != null && m_values.TryGetValue(name, out value))
            {
                return value;
            }
            return null;
        }

        private void AddOption(string name, string pattern, bool isValue)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("An option needs a name.", nameof(name));
            }
            if (string.IsNullOrEmpty(pattern))
            {
                throw new ArgumentException("An option needs at least one spelling.", nameof(pattern));
            }
            if (m_options.Exists(o => o.Name == name))
            {
                throw new ArgumentException("An option named '" + name + "' is already registered.", nameof(name));
            }
            var spellings = new List<string>();
            foreach (string spelling in pattern.Split('|'))
            {
                string trimmed = spelling.Trim();
                if (trimmed.Length > 0)
                {
                    spellings.Add(trimmed);
                }
            }
            m_options.Add(new Option(name, spellings, isValue));
        }

        private static string StripPrefix(string arg)
        {
            if (arg == null || arg.Length < 2 || (arg[0] != '/' && arg[0] != '-'))
            {
                return null;
            }
            return arg.Substring(1);
        }

        private bool IsRegisteredOption(string arg)
        {
            string body = StripPrefix(arg);
            return body != null && FindOption(body) != null;
        }

        private Option FindOption(string spelling)
        {
            foreach (Option option in m_options)
            {
                foreach (string candidate in option.Spellings)
                {
                    if (string.Equals(candidate, spelling, StringComparison.OrdinalIgnoreCase))
                    {
                        return option;
                    }
                }
            }
            return null;
        }

        private sealed class Option
        {
            public Option(string name, List<string> spellings, bool isValue)
            {
                Name = name;
                Spellings = spellings;
                IsValue = isValue;
            }

            public string Name { get; }

            public List<string> Spellings { get; }

            public bool IsValue { get; }
        }
    }
}
