/*
 * Builds a fixed-size dialog centred on the screen, with one label holding the licence-support
 * message and one OK button docked under it. The button's DialogResult closes the form with OK
 * when it is shown through ShowDialog.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CanUpgradeAction
{
    /// <summary>
    ///     Dialog shown by CanUpgrade when the licence support of the installed ProfileUnity has expired.
    /// </summary>
    public class CustomMsgBox : Form
    {
        public CustomMsgBox()
        {
            var message = new Label
            {
                Text = "ProfileUnity can't be upgraded: the license support of the installed version has expired.",
                Dock = DockStyle.Fill,
                Padding = new Padding(12)
            };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };

            Text = "ProfileUnity Setup";
            ClientSize = new Size(380, 120);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            AcceptButton = ok;
            // The Fill label is added before the Bottom button. The button, added last, is docked
            // first, so the label fills only the space above it.
            Controls.Add(message);
            Controls.Add(ok);
        }
    }
}
