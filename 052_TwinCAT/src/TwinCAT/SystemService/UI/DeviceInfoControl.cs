/*
 * Lists a route target's name and NetId, then connects to the system service port of that NetId
 * and adds its device name, version and ADS state as further property/value rows. Any exception in
 * that exchange stops the reading and adds an Error row with its message, after whatever rows were
 * already added.
 */
namespace TwinCAT.SystemService.UI
{
    using System;
    using System.Windows.Forms;
    using TwinCAT.Ads;

    /// <summary>
    /// Shows what the system service of a route target tells of its device: its name and version (ADS device info) and its
    /// ADS state, beside the route's NetId.
    /// </summary>
    public class DeviceInfoControl : UserControl
    {
        private readonly ListView _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.None };
        private RouteTarget _target;

        public DeviceInfoControl()
        {
            _list.Columns.Add("Property", 120);
            _list.Columns.Add("Value", 240);
            this.Controls.Add(_list);
        }

        public RouteTarget RouteTarget
        {
            get { return _target; }
            set
            {
                _target = value;
                // The list is cleared before the null check, so setting null leaves an empty list
                // and a new target never keeps rows of the old one.
                _list.Items.Clear();
                if (value == null)
                {
                    return;
                }
                add("Name", value.Name);
                add("NetId", value.NetId.ToString());
                try
                {
                    // The connection is made and read on the thread that sets the property, and
                    // the client is disposed when the block is left, on failure too.
                    using (AdsClient client = new AdsClient())
                    {
                        client.Connect(value.NetId, (int)AmsPort.SystemService);
                        DeviceInfo info = client.ReadDeviceInfo();
                        add("Device", info.Name);
                        add("Version", info.Version.ToString());
                        add("State", client.ReadState().AdsState.ToString());
                    }
                }
                catch (Exception ex)
                {
                    add("Error", ex.Message);
                }
            }
        }

        private void add(string name, string value)
        {
            _list.Items.Add(new ListViewItem(new string[] { name, value }));
        }
    }
}
