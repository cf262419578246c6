using System.Drawing;
using System.Windows.Forms;

namespace BrabeRex.Lite
{
    /// <summary>
    /// Shows each Panel as a tab titled by its Text, with tab headers drawn in the launcher's
    /// colours.
    /// </summary>
    sealed class ThemeTabs : TabControl
    {
        private readonly Color background = Color.FromArgb(23, 22, 20);
        private readonly Color panel = Color.FromArgb(36, 33, 29);
        private readonly Color gold = Color.FromArgb(218, 174, 90);

        public ThemeTabs()
        {
            DrawMode = TabDrawMode.OwnerDrawFixed;
            ItemSize = new Size(140, 30);
            SizeMode = TabSizeMode.Fixed;
        }

        public void AddPages(params Panel[] pages)
        {
            foreach (Panel page in pages)
            {
                TabPage tab = new TabPage(page.Text) { BackColor = page.BackColor };
                page.Dock = DockStyle.Fill;
                tab.Controls.Add(page);
                TabPages.Add(tab);
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            bool selected = e.Index == SelectedIndex;
            using (SolidBrush fill = new SolidBrush(selected ? panel : background))
                e.Graphics.FillRectangle(fill, e.Bounds);
            TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, e.Bounds, selected ? gold : Color.Gainsboro, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// The launcher's button; LauncherForm.Style gives it the launcher's colours.
    /// </summary>
    sealed class ThemeButton : Button
    {
    }
}
