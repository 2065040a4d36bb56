/*
 * The Graphics dialog: shows whether Play would pass Paths.CheckGraphics for the client folder,
 * and offers "Enable installed ReShade", which approves the client's current d3d9.dll through
 * Paths.ApproveReShade and shows the check again. Errors appear in a message box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalveNex
{
    public class GraphicsWindow : Form
    {
        readonly Settings settings;
        readonly Label result = new Label { Location = new Point(20, 20), Size = new Size(520, 120) };

        public GraphicsWindow(Settings value)
        {
            settings = value;
            Text = "Ironvale WoW — Graphics";
            ClientSize = new Size(560, 210);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10);
            var enable = new Button { Text = "Enable installed ReShade", Location = new Point(20, 155), Size = new Size(240, 36) };
            enable.Click += (sender, e) => {
                try { Paths.ApproveReShade(settings.ClientPath); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Graphics"); }
                ShowCheck();
            };
            Controls.AddRange(new Control[] { result, enable });
            MainWindow.Theme(this);
            ShowCheck();
        }

        void ShowCheck()
        {
            try { Paths.CheckGraphics(settings.ClientPath); result.Text = "Graphics files: ready for Play. No unapproved graphics files in the client folder."; }
            catch (Exception ex) { result.Text = "Graphics files: " + ex.Message; }
        }
    }
}
