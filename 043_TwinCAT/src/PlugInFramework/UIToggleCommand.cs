using System;
using TwinCAT.Core;
using System.Drawing;

namespace TwinCAT.PlugInFramework
{
    /// <summary>
    /// UIToggleCommand
    /// </summary>
    public abstract class UIToggleCommand : UICommand
    {

        #region Declarations
        /// <summary>
        /// The image to use when the command is checked
        /// </summary>
        protected Image imgChecked;

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// ctor for a toggle command
        /// </summary>
        /// <param name="name">menu name</param>
        /// <param name="description">description</param>
        /// <param name="context">command context</param>
        public UIToggleCommand(string name, string description, CommandContext context)
            : base(name, description, context)
        {
            // This calls a virtual method from the constructor, so an override runs before the
            // derived constructor body. It must not rely on fields that the derived class
            // initializes.
            this.imgChecked = OnGetCheckedImage();
        }

        /// <summary>
        /// ctor for a toggle command
        /// </summary>
        /// <param name="name">menu name</param>
        /// <param name="description">description</param>
        /// <param name="image">image</param>
        /// <param name="context">command context</param>
        public UIToggleCommand(string name, string description, Image image, CommandContext context)
            : base(name, description, image, context)
        {
            this.imgChecked = OnGetCheckedImage();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets whether the toggle command is checked.
        /// </summary>
        public abstract bool IsChecked { get; }

        #endregion

        #region Events
        /// <summary>
        ///Notifies about state changes 
        /// </summary>
        public event EventHandler CheckedChanged;

        /// <summary>
        ///Raises the command checked changed event 
        /// </summary>
        protected virtual void OnCheckedChanged()
        {
            // With no subscribers the event field is null, so the check prevents a
            // NullReferenceException.
            if (CheckedChanged != null)
            {
                CheckedChanged(this, new EventArgs());//RaiseEvent
            }
        }

        protected override void OnProcessingCleanUp(CommandAction action, IProgressProvider progress)
        {
            // CheckedChanged is raised after every processed command action, even if IsChecked did
            // not change. Subscribers should reread IsChecked rather than assume it toggled.
            OnCheckedChanged();
            base.OnProcessingCleanUp(action, progress);
        }

        /// <summary>
        /// By default the checked image is the same image as the normal one. Override this to
        /// supply a distinct image.
        /// </summary>
        protected virtual Image OnGetCheckedImage()
        {
            return img;
        }
        /// <summary>
        /// Fired when the checked image changed.
        /// </summary>
        public event EventHandler CheckedImageChanged;

        /// <summary>
        /// Gets or sets the checked image
        /// </summary>
        public Image CheckedImage
        {
            get
            {
                return imgChecked;
            }
            set
            {
                // Compares references. Assigning the same image again raises no event.
                if ( imgChecked != value)
                {
                    imgChecked = value;
                    OnCheckedImageChanged();
                }
            }
        }
        /// <summary>
        /// Raises the checked image changed event
        /// </summary>
        protected virtual void OnCheckedImageChanged()
        {
            if (CheckedImageChanged != null)
            {
                CheckedImageChanged(this, new EventArgs());//RaiseEvent
            }
        }
        #endregion
    }

}
