namespace Pellara.Office365.Exchange.Util.Setting {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class MailConfig {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal MailConfig() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Pellara.Office365.Exchange.Util.Setting.MailConfig", typeof(MailConfig).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;p&gt;
        ///You should check your mailbox and confirm below restored items into &quot;restore&quot; folder.
        ///&lt;/p&gt;
        ///&lt;br/&gt;
        ///&lt;p&gt;Restore URL will be expired after {0} days. &lt;/p&gt;
        ///&lt;a href=&apos;{1}&apos;&gt;{2}&lt;/a&gt;
        ///&lt;br/&gt;
        ///&lt;p&gt;Best regards,&lt;/p&gt;
        ///&lt;p&gt;Microsoft Exchange&lt;/p&gt;
        ///&lt;div&gt;{3}&lt;/div&gt;
        ///.
        /// </summary>
        internal static string HtmlBodyForRestoreUrlTemplate {
            get {
                return ResourceManager.GetString("HtmlBodyForRestoreUrlTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;p&gt;
        ///You should check your mailbox and confirm below restored items into &quot;restore&quot; folder.
        ///&lt;/p&gt;
        ///&lt;div&gt;{0}&lt;/div&gt;
        ///&lt;br/&gt;
        ///&lt;p&gt;Best regards,&lt;/p&gt;
        ///&lt;p&gt;Microsoft Exchange&lt;/p&gt;.
        /// </summary>
        internal static string HtmlBodyTemplate {
            get {
                return ResourceManager.GetString("HtmlBodyTemplate", resourceCulture);
            }
        }
    }
}
