/*
 * Adds an extension method that turns a WinForms control's non-public DoubleBuffered property on
 * or off through reflection.
 */
using System.Reflection;
using System.Windows.Forms;

namespace AbstractTcpLib
{
    public static class ListviewHelper
    {
        public static void DoubleBuffered(this Control control, bool enable)
        {
            var doubleBufferPropertyInfo = control.GetType().GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
            doubleBufferPropertyInfo.SetValue(control, enable, null);
        }
    }
}
