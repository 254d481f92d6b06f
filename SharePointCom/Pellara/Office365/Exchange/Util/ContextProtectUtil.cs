using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.Util
{
    /// <summary>
    /// Sets up the context one call of the COM library runs in, and puts back what was there when the context is disposed:
    /// the culture of the calling thread and of the threads the job starts (the product's language, the value Language of
    /// HKLM\SOFTWARE\Pellara\Unified Data Protection, when it names a supported language; else the culture of the calling thread),
    /// so that messages and logs come in the product's language whatever thread writes them.
    /// Contexts nest: an inner one finds the culture already set and puts back the same.
    /// </summary>
    public static class ContextProtectUtil
    {
        /// <summary>
        /// Opened under HKLM in the process's own registry view, so a 32-bit process on 64-bit
        /// Windows reads the redirected key.
        /// </summary>
        public const string ProductRegistryKey = @"SOFTWARE\Pellara\Unified Data Protection";
        public const string LanguageValueName = "Language";

        /// <summary>
        /// the languages the product is translated to, by the name the set-up writes to the registry.
        /// </summary>
        private static readonly Dictionary<string, string> SupportedLanguages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "en", "en-US" },
            { "ja", "ja-JP" },
            { "de", "de-DE" },
            { "it", "it-IT" },
            { "es", "es-ES" },
            { "pt", "pt-BR" },
            { "fr", "fr-FR" },
            { "zh_TW", "zh-TW" },
            { "zh_CN", "zh-CN" },
            { "ko", "ko-KR" },
        };

        /// <summary>
        /// Dispose the result on the thread that made it, inner contexts before outer ones.
        /// Disposing the outer first puts the originals back, then the inner one sets the product's
        /// culture again.
        /// </summary>
        public static IContext Protect()
        {
            return new ProtectedContext();
        }

        /// <summary>
        /// the culture of the product's language in the registry; null when it is not set, not supported or cannot be read.
        /// </summary>
        public static CultureInfo GetCultureInReg()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProductRegistryKey, false))
                {
                    // A missing key or value gives null, so the thread's own culture is used.
                    object language = key == null ? null : key.GetValue(LanguageValueName);
                    string cultureName;
                    // The value is trimmed and matched without regard to case. A name not in the
                    // table counts as no value.
                    if (language != null && SupportedLanguages.TryGetValue(language.ToString().Trim(), out cultureName))
                    {
                        return new CultureInfo(cultureName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as missing rights to the key, is logged and read as no
                // language.
                LogFactory.LogInstance.WriteDebug(string.Format("The product language cannot be read from the registry: {0}", ex.Message));
            }
            return null;
        }

        private sealed class ProtectedContext : IContext
        {
            private readonly int _threadId;
            private readonly CultureInfo _previousCulture;
            private readonly CultureInfo _previousUICulture;
            private readonly CultureInfo _previousDefaultCulture;
            private readonly CultureInfo _previousDefaultUICulture;
            private bool _disposed = false;

            /// <summary>
            /// Saves the thread's cultures and the process defaults before changing them so Dispose
            /// can put them back.
            /// </summary>
            public ProtectedContext()
            {
                Thread thread = Thread.CurrentThread;
                _threadId = thread.ManagedThreadId;
                _previousCulture = thread.CurrentCulture;
                _previousUICulture = thread.CurrentUICulture;
                _previousDefaultCulture = CultureInfo.DefaultThreadCurrentCulture;
                _previousDefaultUICulture = CultureInfo.DefaultThreadCurrentUICulture;

                CultureInfo cultureInReg = GetCultureInReg();
                IsCultureFromReg = cultureInReg != null;
                // Without a registry language the thread keeps its own cultures, and these also
                // become the defaults for new threads.
                DefaultThreadCultureInfo = cultureInReg ?? thread.CurrentCulture;
                DefaultThreadUICultureInfo = cultureInReg ?? thread.CurrentUICulture;

                thread.CurrentCulture = DefaultThreadCultureInfo;
                thread.CurrentUICulture = DefaultThreadUICultureInfo;
                // Process-wide: threads that set no culture of their own, including those the job
                // starts, pick these up.
                CultureInfo.DefaultThreadCurrentCulture = DefaultThreadCultureInfo;
                CultureInfo.DefaultThreadCurrentUICulture = DefaultThreadUICultureInfo;

                // CloudSetting.config is looked up beside the assembly that holds CloudConfig,
                // whatever the working directory.
                ConfigPath = Path.Combine(Path.GetDirectoryName(typeof(CloudConfig).Assembly.Location), "CloudSetting.config");
                IsInit = true;
            }

            public bool IsInit { get; private set; }

            public CultureInfo DefaultThreadCultureInfo { get; private set; }

            public CultureInfo DefaultThreadUICultureInfo { get; private set; }

            public string ConfigPath { get; private set; }

            public bool IsCultureFromReg { get; private set; }

            public void Dispose()
            {
                // Only the first call puts anything back. Later calls keep the state it left.
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                IsInit = false;

                // The defaults belong to the process, so they are put back from any thread.
                CultureInfo.DefaultThreadCurrentCulture = _previousDefaultCulture;
                CultureInfo.DefaultThreadCurrentUICulture = _previousDefaultUICulture;
                // a thread's own culture can only be put back by that thread
                if (Thread.CurrentThread.ManagedThreadId == _threadId)
                {
                    Thread.CurrentThread.CurrentCulture = _previousCulture;
                    Thread.CurrentThread.CurrentUICulture = _previousUICulture;
                }
            }
        }
    }
}
