using System.Security.Cryptography;
using System.Windows.Forms;

namespace WizardLayout
{
    public static class Frm5Global
    {
        public static bool isClicked = false;
    }

    public static class GlobalParent
    {
        public static int top = -1, count, count1;
        public static ModernAuth mAuth;
    }

    public static class FrmObjects
    {
        public static frm1 f1 = new frm1();
        public static frm2 f2 = new frm2();
        public static frm3 f3 = new frm3();
        public static frm4 f4 = new frm4();
        public static frm5 f5 = new frm5();
        public static frm6 f6 = new frm6();
    }
}
