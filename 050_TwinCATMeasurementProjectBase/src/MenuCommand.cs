/*
 * A menu entry that pairs a fixed name with an action taking an object. The short constructor
 * makes the entry enabled, visible and unchecked, and all three flags can still be changed
 * afterwards.
 */
using System;

namespace TwinCAT.Measurement.ProjectBase
{
    public class MenuCommand
    {
        public MenuCommand(string Name, Action<object> Do)
        {
            this.Enabled = true;
            this.Visible = true;
            this.Checked = false;
            this.Name = Name;
            this.Do = Do;
        }
        public MenuCommand(string Name, Action<object> Do, bool Enabled, bool Visible, bool Checked)
        {
            this.Enabled = Enabled;
            this.Visible = Visible;
            this.Checked = Checked;
            this.Name = Name;
            this.Do = Do;
        }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }
        public bool Checked { get; set; }
        /// <summary>
        /// Only the constructors set Name and Do.
        /// </summary>
        public string Name { get; private set; }
        public Action<object> Do { get; private set; }
    }
}
