/*
 * Exposes only getters, so implementers decide how initialization, the default thread cultures and
 * the config path get set; disposal comes from IDisposable.
 */
using System;
using System.Globalization;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.Util
{
    public interface IContext : IDisposable
    {
        bool IsInit { get; }
        CultureInfo DefaultThreadCultureInfo { get; }
        CultureInfo DefaultThreadUICultureInfo { get; }

        string ConfigPath { get; }

        bool IsCultureFromReg { get; }

    }
}
