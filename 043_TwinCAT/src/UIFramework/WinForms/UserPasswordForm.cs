/*
 * A dialog built in code and titled with the target's name that asks for a user name and password;
 * after ShowDialog returns OK, the caller reads UserName and Password.
 */
namespace TwinCAT.Security
{
    using System;
    using System.Security;
    using System.Windows.Forms;

    /// <summary>Asks for the user name and password of a system.</summary>
    public class UserPasswordForm : Form
    {
        private readonly TextBox _user = new TextBox();
        private readonly TextBox _password = new TextBox();

        public UserPasswordForm(RouteTarget target)
        {
            this.Text = target.Name;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ClientSize = new System.Drawing.Size(260, 110);
            // Masks the typed characters with the system password character.
            _password.UseSystemPasswordChar = true;
            // A button with a DialogResult closes a modal form with that result when clicked.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            // Three rows: the labels in column 0 with their fields in column 1, then OK and Cancel
            // side by side.
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
            panel.Controls.Add(new Label { Text = "User:", AutoSize = true }, 0, 0);
            panel.Controls.Add(_user, 1, 0);
            panel.Controls.Add(new Label { Text = "Password:", AutoSize = true }, 0, 1);
            panel.Controls.Add(_password, 1, 1);
            panel.Controls.Add(ok, 0, 2);
            panel.Controls.Add(cancel, 1, 2);
            this.Controls.Add(panel);
            // Enter presses OK and Escape presses Cancel.
            this.AcceptButton = ok;
            this.CancelButton = cancel;
        }

        public string UserName
        {
            get { return _user.Text; }
        }

        public SecureString Password
        {
            get
            {
                // A new SecureString is built from the current text on each read and made
                // read-only, so every caller gets its own instance.
                SecureString password = new SecureString();
                foreach (char c in _password.Text)
                {
                    password.AppendChar(c);
                }
                password.MakeReadOnly();
                return password;
            }
        }
    }
}
