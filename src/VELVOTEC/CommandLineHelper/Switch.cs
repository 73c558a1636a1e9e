/*
 * Declares two attributes for properties, each allowed at most once per property. One holds a
 * command-line switch name and description, and the other holds an alternate name.
 */
using System;

namespace VELVOTEC.CommandLineHelper
{
    
    /// <summary>
    /// Both values are fixed by the constructor and exposed read-only.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property, AllowMultiple = false)]
    public class CommandLineSwitchAttribute : System.Attribute 
    {
        private string m_name = "";
        private string m_description = "";
        
        public string Name { get { return m_name; } }
        public string Description { get { return m_description; } }

        public CommandLineSwitchAttribute(string name, string description)
        {
            m_name = name;
            m_description = description;
        }
    }
    
    /// <summary>
    /// The alias is stored in a protected field, so subclasses can set it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple =false)]
    public class CommandLineAliasAttribute : System.Attribute
    {
        protected string m_Alias = "";
        public string Alias { get { return m_Alias; } }

        public CommandLineAliasAttribute(string alias) { m_Alias = alias; }
    }

}
