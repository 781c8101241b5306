namespace TwinCAT.UI
{
    using System.ComponentModel;
    using System.Windows.Forms;
    using TwinCAT.Ads;

    /// <summary>
    /// An edit field for an AMS NetId: <see cref="NetId"/> is the parsed text, null while the text is no NetId.
    /// </summary>
    public class NetIdControl : TextBox
    {
        /// <summary>Gets or sets whether the Tab key moves between the parts of the NetId (here the field is one text).</summary>
        [DefaultValue(false)]
        public bool AllowInternalTab { get; set; }

        /// <summary>Gets or sets whether the height follows the font (as a single-line text box does).</summary>
        [DefaultValue(true)]
        public bool AutoHeight
        {
            get { return this.AutoSize; }
            set { this.AutoSize = value; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public AmsNetId NetId
        {
            get
            {
                AmsNetId netId;
                return AmsNetId.TryParse(this.Text.Trim(), out netId) ? netId : null;
            }
            set { this.Text = value == null ? string.Empty : value.ToString(); }
        }
    }
}
