/*
 * Chooses one font lazily on first use and hands the same Regular and Bold instances to every
 * window and menu of the tray. Initialize takes the first preferred family installed on the
 * machine at 9 points; if none is found, or the font list cannot be read, it takes a copy of the
 * system default font. Bold is derived from Regular on first request. Apply pushes Regular down a
 * control tree and through tool strip items. Dispose releases both fonts, and the next access
 * builds them again.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace TorleLix.Tray
{
    /// <summary>One font that renders Persian, shared by every window and menu of the tray.</summary>
    internal static class AppFont
    {
        /// <summary>
        /// Checked in this order; the first family found installed wins.
        /// </summary>
        private static readonly string[] Preferred = { "Vazirmatn", "Tahoma", "Segoe UI", "DejaVu Sans" };

        private static Font _regular;
        private static Font _bold;

        public static Font Regular
        {
            get
            {
                Initialize();
                return _regular;
            }
        }

        public static Font Bold
        {
            get
            {
                Initialize();
                return _bold ?? (_bold = new Font(_regular, FontStyle.Bold));
            }
        }

        public static void Initialize()
        {
            // Runs its work only once. Later calls return at once until Dispose clears the field.
            if (_regular != null)
            {
                return;
            }

            try
            {
                using (var installed = new InstalledFontCollection())
                {
                    var names = installed.Families.Select(f => f.Name).ToList();
                    // Names are compared without regard to case, so a family listed with different
                    // casing still matches.
                    var name = Preferred.FirstOrDefault(p => names.Contains(p, StringComparer.OrdinalIgnoreCase));
                    if (name != null)
                    {
                        _regular = new Font(name, 9f);
                    }
                }
            }
            catch (Exception)
            {
                // The default font below is good enough when the font list cannot be read.
            }

            // The default font is copied, so Dispose releases only this copy and leaves
            // Control.DefaultFont untouched.
            _regular = _regular ?? (Font)Control.DefaultFont.Clone();
        }

        /// <summary>
        /// Sets the font on the control and on every descendant that does not already use the
        /// app's family (bold headings keep their own style).
        /// </summary>
        public static void Apply(Control control)
        {
            if (control == null)
            {
                return;
            }

            // The root always gets Regular; only its descendants are tested by family name.
            control.Font = Regular;
            ApplyToChildren(control);
            if (control is ToolStrip strip)
            {
                ApplyToItems(strip.Items);
            }
        }

        public static void Dispose()
        {
            _bold?.Dispose();
            _regular?.Dispose();
            _bold = null;
            _regular = null;
        }

        private static void ApplyToChildren(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                // Only the family name is compared, so any size or style of the app's family
                // counts as already set and is kept.
                if (!string.Equals(child.Font.FontFamily.Name, Regular.FontFamily.Name, StringComparison.OrdinalIgnoreCase))
                {
                    child.Font = Regular;
                }
                ApplyToChildren(child);
            }
        }

        private static void ApplyToItems(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                item.Font = Regular;
                // Recurses into submenus, so nested menu items also get the font.
                if (item is ToolStripDropDownItem dropDown && dropDown.HasDropDownItems)
                {
                    ApplyToItems(dropDown.DropDownItems);
                }
            }
        }
    }
}
