/*
 * Builds the same fixed-size, screen-centred dialog as the upgrade check, but its label holds the
 * replica-set message. Its OK button, whose DialogResult is OK, is docked under the label and
 * closes the form when it is shown modally.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CheckIfClusterAction
{
    /// <summary>
    ///     Dialog shown by CheckIfInCluster when the installed ProfileUnity runs in a MongoDB replica set.
    /// </summary>
    public class CustomMsgBox : Form
    {
        public CustomMsgBox()
        {
            var message = new Label
            {
                Text = "The installed ProfileUnity runs in a MongoDB replica set cluster, so this installation can't continue and will stop.",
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
            // Enter presses OK through AcceptButton, and the tests close this dialog by clicking
            // that same property's button.
            AcceptButton = ok;
            Controls.Add(message);
            Controls.Add(ok);
        }
    }
}
