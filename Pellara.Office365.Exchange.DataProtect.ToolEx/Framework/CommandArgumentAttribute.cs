using System;

namespace Pellara.Office365.Exchange.Tool.Framework
{
    /// <summary>
    /// Marks an ArgInfo property of a command as its argument -Name:value; a required one must be given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CommandArgumentAttribute : Attribute
    {
        public CommandArgumentAttribute(string name, string help, bool required)
        {
            Name = name;
            Help = help;
            Required = required;
        }

        public string Name { get; private set; }

        public string Help { get; private set; }

        public bool Required { get; private set; }
    }
}
