using System;
using System.Linq;
using Pellara.Office365.Exchange.DataProtect.Tool.Result;
using Pellara.Office365.Exchange.Tool.Framework;

namespace Pellara.Office365.Exchange.DataProtect.Tool
{
    /// <summary>
    /// The tool's start: -JobType:&lt;CommandName&gt; picks the command, which takes the other -Name:value arguments.
    /// The result is written to the standard output as XML; the exit code is its status.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var commandArgs = new CommandArgs(args);
            string jobType = commandArgs["JobType"];
            var commandTypes = typeof(Program).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(PellaRaCommand)) && !t.IsAbstract).ToList();
            Type commandType = commandTypes.FirstOrDefault(t => string.Equals(jobType, CommandName(t), StringComparison.OrdinalIgnoreCase));

            ResultBase result = commandType == null
                ? new ErrorResult("Please specify the job type. like: -JobType:<CommandName>. Possible values: "
                                  + string.Join(", ", commandTypes.Select(CommandName).OrderBy(n => n)) + ".")
                : ((PellaRaCommand)Activator.CreateInstance(commandType, commandArgs)).Execute();

            Console.WriteLine(ResultBase.Serialize(result));
            return (int)result.Status;
        }

        private static string CommandName(Type commandType)
        {
            return (string)commandType.GetField("CommandName").GetValue(null);
        }
    }
}
