using System;
using System.Reflection;
using Pellara.Office365.Exchange.DataProtect.Tool.Result;
using Pellara.Office365.Exchange.Ex;

namespace Pellara.Office365.Exchange.Tool.Framework
{
    /// <summary>
    /// A command of the tool: its [CommandArgument] properties are filled from the command line, then Execute runs
    /// DoExcute and turns a refused sign-in or another failure into the command's own result.
    /// </summary>
    public abstract class PellaRaCommand
    {
        private readonly string _missingArgumentHelp;

        protected PellaRaCommand(CommandArgs args)
        {
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                var argument = (CommandArgumentAttribute)Attribute.GetCustomAttribute(property, typeof(CommandArgumentAttribute));
                if (argument == null)
                {
                    continue;
                }
                string value = args[argument.Name];
                if (value != null)
                {
                    property.SetValue(this, new ArgInfo { Value = value });
                }
                else if (argument.Required && _missingArgumentHelp == null)
                {
                    _missingArgumentHelp = argument.Help;
                }
            }
        }

        public ResultBase Execute()
        {
            if (_missingArgumentHelp != null)
            {
                return GetErrorResultBase(new ArgumentException(_missingArgumentHelp));
            }
            try
            {
                return DoExcute();
            }
            catch (Exception e)
            {
                // A task's failure (.Result) stands for the failure inside it.
                Exception failure = e is AggregateException && e.InnerException != null ? e.InnerException : e;
                return failure is AccountErrorException ? GetInvalidUserPsw() : GetErrorResultBase(failure);
            }
        }

        protected abstract ResultBase DoExcute();

        protected abstract ResultBase GetErrorResultBase(Exception e);

        protected abstract ResultBase GetInvalidUserPsw();
    }
}
