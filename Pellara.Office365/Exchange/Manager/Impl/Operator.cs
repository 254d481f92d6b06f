/*
 * Four distinct commands, numbered 0 to 3, with no aliases.
 */
using System.Collections.Concurrent;
using Pellara.Office365.Exchange.Manager.IF;

namespace Pellara.Office365.Exchange.Manager.Impl
{
    public enum Operator
    {
        Run = 0,
        Cancel = 1,
        End = 2,
        Finished = 3
    }
}
