/*
 * The Windows Forms half of Report: ShowMessage with buttons asks the user in a message box
 * captioned with Application.ProductName and returns the button chosen.
 */
namespace TwinCAT.Utilities
{
    using System.Windows.Forms;

    /// <summary>The questions to the user: a message box with the buttons of the question.</summary>
    public static partial class Report
    {
        /// <summary>
        /// Same question with no owner window, passed on as a null owner.
        /// </summary>
        public static DialogResult ShowMessage(string message, MessageType messageType, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
            => ShowMessage(message, messageType, buttons, defaultButton, null);

        public static DialogResult ShowMessage(string message, MessageType messageType, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton, IWin32Window owner)
        {
            MessageBoxIcon icon;
            // Error and FatalError share the error icon, Warning and Question get their own icons,
            // and any other message type falls to the information icon.
            switch (messageType)
            {
                case MessageType.Error:
                case MessageType.FatalError:
                    icon = MessageBoxIcon.Error;
                    break;
                case MessageType.Warning:
                    icon = MessageBoxIcon.Warning;
                    break;
                case MessageType.Question:
                    icon = MessageBoxIcon.Question;
                    break;
                default:
                    icon = MessageBoxIcon.Information;
                    break;
            }
            return MessageBox.Show(owner, message, Application.ProductName, buttons, icon, defaultButton);
        }
    }
}
