using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace VELVOTEC.CommandLineHelper
{

    /// <summary>
    /// Reads switches such as "/if name" from a command line. A switch bound to a property that
    /// carries CommandLineSwitch takes the next word as its value; a switch added with AddSwitch
    /// is a flag. Whatever cannot be handled is collected in UnhandledSwitches.
    /// </summary>
    public class Parser
    {
        /// <summary>
        /// One registered switch. Its names are regular expressions matched against the whole
        /// switch name; the first is the name it is looked up by.
        /// </summary>
        public class SwitchInfo
        {
            public string[] Names;
            public string Description;
            public PropertyInfo Property;
            public object Value;
        }

        private string m_commandLine;
        private object m_target;
        private List<SwitchInfo> m_switches = new List<SwitchInfo>();
        private List<string> m_unhandled = new List<string>();

        public string[] UnhandledSwitches { get { return m_unhandled.ToArray(); } }
        public SwitchInfo[] Switches { get { return m_switches.ToArray(); } }

        public object this[string name]
        {
            get
            {
                foreach (SwitchInfo info in m_switches)
                    if (string.Equals(info.Names[0], name, StringComparison.OrdinalIgnoreCase))
                        return info.Value;

                return null;
            }
        }

        public Parser(string commandLine, object classForAutoAttributes)
        {
            m_commandLine = commandLine;
            m_target = classForAutoAttributes;

            foreach (PropertyInfo property in classForAutoAttributes.GetType().GetProperties())
            {
                CommandLineSwitchAttribute sw = (CommandLineSwitchAttribute)Attribute.GetCustomAttribute(property, typeof(CommandLineSwitchAttribute));
                if (sw == null)
                    continue;

                CommandLineAliasAttribute alias = (CommandLineAliasAttribute)Attribute.GetCustomAttribute(property, typeof(CommandLineAliasAttribute));
                SwitchInfo info = new SwitchInfo();
                info.Names = alias == null ? new string[] { sw.Name } : new string[] { sw.Name, alias.Alias };
                info.Description = sw.Description;
                info.Property = property;
                m_switches.Add(info);
            }
        }

        public void AddSwitch(string[] names, string description)
        {
            SwitchInfo info = new SwitchInfo();
            info.Names = names;
            info.Description = description;
            m_switches.Add(info);
        }

        public void Parse()
        {
            // Double quotes keep spaces inside one word and are dropped. The first word is the
            // program's own path.
            MatchCollection words = Regex.Matches(m_commandLine, "(?:\"[^\"]*\"|[^\\s\"])+");

            for (int i = 1; i < words.Count; i++)
            {
                string word = words[i].Value.Replace("\"", "");
                SwitchInfo info = word.StartsWith("/") ? Find(word.Substring(1)) : null;

                if (info == null || (info.Property != null && i + 1 >= words.Count))
                    m_unhandled.Add(word);
                else if (info.Property == null)
                    info.Value = true;
                else
                {
                    string value = words[++i].Value.Replace("\"", "");
                    try
                    {
                        info.Value = Convert.ChangeType(value, info.Property.PropertyType, CultureInfo.InvariantCulture);
                        info.Property.SetValue(m_target, info.Value, null);
                    }
                    catch (Exception)
                    {
                        m_unhandled.Add(word + " " + value);
                    }
                }
            }
        }

        private SwitchInfo Find(string name)
        {
            foreach (SwitchInfo info in m_switches)
                foreach (string pattern in info.Names)
                    if (Regex.IsMatch(name, "^(?:" + pattern + ")$", RegexOptions.IgnoreCase))
                        return info;

            return null;
        }
    }
}
