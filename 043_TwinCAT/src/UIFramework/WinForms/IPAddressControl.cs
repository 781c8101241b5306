namespace TwinCAT.UI
{
    using System.ComponentModel;
    using System.Net;
    using System.Windows.Forms;

    /// <summary>
    /// An edit field for an IPv4 address: <see cref="IP"/> is the parsed text, <see cref="IPAddress.None"/> while the text is no address.
    /// </summary>
    public class IPAddressControl : TextBox
    {
        /// <summary>Gets or sets whether the Tab key moves between the octets (here the field is one text).</summary>
        [DefaultValue(false)]
        public bool AllowInternalTab { get; set; }

        /// <summary>Gets or sets whether the height follows the font (as a single-line text box does).</summary>
        [DefaultValue(true)]
        public bool AutoHeight
        {
            get { return this.AutoSize; }
            set { this.AutoSize = value; }
        }

        public IPAddress IP
        {
            get
            {
                IPAddress address;
                return IPAddress.TryParse(this.Text.Trim(), out address) ? address : IPAddress.None;
            }
            set { this.Text = value == null ? string.Empty : value.ToString(); }
        }
    }
}
