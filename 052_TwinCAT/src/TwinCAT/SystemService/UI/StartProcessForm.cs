/*
 * A fixed-size dialog of three text boxes for the program path, its arguments and its working
 * directory. They are laid out as label and box rows of a two-column table, with OK and Cancel in
 * the last row. Its properties only return the boxes' current text, untrimmed and possibly empty,
 * so the caller checks DialogResult and any empty field itself.
 */
namespace TwinCAT.SystemService.UI
{
    using System.Windows.Forms;

    /// <summary>Asks for a program to start on the selected systems: its path, arguments and working directory.</summary>
    public class StartProcessForm : Form
    {
        private readonly TextBox _program = new TextBox();
        private readonly TextBox _command = new TextBox();
        private readonly TextBox _directory = new TextBox();

        public StartProcessForm()
        {
            this.Text = "Start Process";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(360, 140);
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4 };
            panel.Controls.Add(new Label { Text = "Program:", AutoSize = true }, 0, 0);
            panel.Controls.Add(_program, 1, 0);
            panel.Controls.Add(new Label { Text = "Arguments:", AutoSize = true }, 0, 1);
            panel.Controls.Add(_command, 1, 1);
            panel.Controls.Add(new Label { Text = "Directory:", AutoSize = true }, 0, 2);
            panel.Controls.Add(_directory, 1, 2);
            panel.Controls.Add(ok, 0, 3);
            panel.Controls.Add(cancel, 1, 3);
            _program.Width = _command.Width = _directory.Width = 250;
            this.Controls.Add(panel);
            // Enter chooses OK and Escape chooses Cancel, each closing the dialog with that
            // button's DialogResult.
            this.AcceptButton = ok;
            this.CancelButton = cancel;
        }

        public string Program
        {
            get { return _program.Text; }
        }

        /// <summary>
        /// Command holds what the Arguments box shows, not the program path.
        /// </summary>
        public string Command
        {
            get { return _command.Text; }
        }

        public string Directory
        {
            get { return _directory.Text; }
        }
    }
}
