namespace TwinCAT.PlugInFramework
{
    using System;
    using System.Drawing;
    using TwinCAT.Core;

    /// <summary>
    /// A command the host shows in its menus and tool bars: a <see cref="Command"/> with a
    /// description and an image. <see cref="Update"/> tells the host to refresh its state.
    /// </summary>
    public abstract class UICommand : Command
    {
        private readonly string _description;
        protected Image? img;

        protected UICommand(string name, string description, CommandContext context)
            : base(name, context)
        {
            _description = description ?? string.Empty;
        }

        protected UICommand(string name, string description, Image image, CommandContext context)
            : this(name, description, context)
        {
            img = image;
        }

        public string Description => _description;

        public Image? Image
        {
            get => img;
            set => img = value;
        }

        /// <summary>Raised by <see cref="Update"/>: the host reads the command's state again.</summary>
        public event EventHandler Updated;

        public void Update()
        {
            Updated?.Invoke(this, EventArgs.Empty);
        }
    }
}
