/*
 * Adjusts window creation flags before a native window is created.
 */
using System.Windows.Forms;

namespace TordaNia.UI
{
    internal static class NativeStyles
    {
        internal static CreateParams ClipChildren(CreateParams cp)
        {
            cp.Style |= 0x2000000;
            // The same bit value is cleared here in the extended style, not the main style.
            cp.ExStyle &= ~0x02000000;
            return cp;
        }
    }
}
