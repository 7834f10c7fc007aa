/*
 * Builds a small fixed-size "about" dialog entirely in code, showing the program name combined
 * with AppConstants.ForApplicationName and the module version from AppConstants.ModuleVersion. The
 * dialog has a single OK button. That button is both the accept and the cancel button, so Enter,
 * Esc and clicking all close the dialog with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using KSeFClient.Constants;

namespace KSeFClient.Forms
{
    /// <summary>Okno "O programie": nazwa programu i wersja modułu.</summary>
    public class AboutForm : Form
    {
        public AboutForm()
        {
            Text = "O programie";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // CenterParent centres the dialog over its owner when it is opened with
            // ShowDialog(owner).
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(340, 150);

            var lblName = new Label
            {
                Text = "KSeF Client dla " + AppConstants.ForApplicationName,
                Font = new Font(Font.FontFamily, 11f, FontStyle.Bold),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(10, 15, 320, 30)
            };
            var lblVersion = new Label
            {
                Name = "lblVersion",
                Text = "Wersja " + AppConstants.ModuleVersion,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(10, 50, 320, 25)
            };
            var cmdOk = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Bounds = new Rectangle(130, 100, 80, 28)
            };
            Controls.Add(lblName);
            Controls.Add(lblVersion);
            Controls.Add(cmdOk);
            AcceptButton = cmdOk;
            // With the same button as CancelButton, Esc also yields DialogResult.OK rather than
            // Cancel.
            CancelButton = cmdOk;
        }
    }
}
