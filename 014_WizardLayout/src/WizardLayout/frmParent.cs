using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using WizardLayout.Resources;

namespace WizardLayout
{
    internal static class Frm2Global
    {
        public static string userNameText;
    }
    internal static class Frm3Global
    {
        public static string password1;
        public static string password2;
    }
    public static class RegUDP
    {
        public static string EngineInstallPath = "SOFTWARE\\Pellara\\Unified Data Protection\\Engine\\InstallPath";
        public static string MgtConsolePath = "SOFTWARE\\Pellara\\Unified Data Protection\\Management\\Console";
        public static string Path = "Path";
        public static string Office365 = "BIN\\Office365\\";
        public static string Certificate = "Certificate";
        public static string ModernAuthXML = "ModernAuthenticationConfiguration.xml";
    }
    public static class GlobalModernAuth
    {
        public static string UserName;
        public static string link;
        public static bool tenantExists;
    }
}
