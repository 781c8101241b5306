using System;
using System.ComponentModel.Design;
using TwinCAT.Core;
using System.Drawing;

namespace TwinCAT.PlugInFramework
{
    /// <summary>
    /// UICommandContextBound
    /// </summary>
    public abstract class UICommandContextBound : UICommand
    {
        /// <summary>
        /// Context service
        /// </summary>
        private static IContextService _ideContextService = null;

        /// <summary>
        /// Item currently selected
        /// </summary>
        protected object selected;

        #region construction and destruction
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="name">Menuname</param>
        /// <param name="description">Description</param>
        /// <param name="image">image</param>
        /// <param name="ideContexts">IDE contexts standard</param>
        /// <param name="commandContext">TwinCAT３ command context</param>
        public UICommandContextBound(string name, string description, Image image, StandardContextFlags ideContexts, CommandContext commandContext)
            : base(name, description, image, commandContext)
        {
            // The constructor subscribes to ValueChanged of every IDE context selected by
            // ideContexts. These handlers are never removed in this class, so the contexts keep
            // this command reachable.
            foreach (IContext context in ContextService.GetContexts(ideContexts))
            {
                context.ValueChanged += new EventHandler<ContextValueChangedEventArgs>(context_ValueChanged);
            }
        }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="name">Menuname</param>
        /// <param name="description">Description</param>
        /// <param name="ideContexts">IDE contexts standard</param>
        /// <param name="commandContext">TwinCAT３ command context</param>
        public UICommandContextBound(string name, string description, StandardContextFlags ideContexts, CommandContext commandContext)
            : base(name, description, commandContext)
        {
            foreach (IContext context in ContextService.GetContexts(ideContexts))
            {
                context.ValueChanged += new EventHandler<ContextValueChangedEventArgs>(context_ValueChanged);
            }
        }
        
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="name">Menuname</param>
        /// <param name="description">Description</param>
        /// <param name="image">image</param>
        /// <param name="commandContext">TwinCAT３ command context</param>
        public UICommandContextBound(string name, string description, Image image, CommandContext commandContext)
            : base(name, description, image, commandContext)
        {
        }
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="name">Menuname</param>
        /// <param name="description">Description</param>
        /// <param name="commandContext">TwinCAT３ command context</param>
        public UICommandContextBound(string name, string description, CommandContext commandContext)
            : base(name, description, commandContext)
        {
        }
        #endregion

        #region Accessors

        /// <summary>
        /// Gets the global TwinCAT context service
        /// </summary>
        protected static IContextService ContextService
        {
            get
            {
                // Lazily looks up the service once and caches it for all instances. If the lookup
                // returns null, it is retried on the next access.
                if (_ideContextService == null)
                {
                    _ideContextService = (IContextService)ServiceContainer.LookupService(typeof(IContextService));

                }
                return _ideContextService;
            }
        }

        #endregion

        #region Event Handlers

        private void context_ValueChanged(object sender, ContextValueChangedEventArgs e)
        {
            // The new context value is stored before the callback so that overrides of
            // OnIdeContextChanged can read selected.
            this.selected = e.NewValue;
            OnIdeContextChanged(e);
        }
        #endregion

        #region Event Callbacks
        /// <summary>
        /// Ide context changed 
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnIdeContextChanged(ContextValueChangedEventArgs e)
        {
            // Refreshes the command state through UICommand.Update whenever a bound IDE context
            // changes.
            Update();
        }

        #endregion
      
    }
}
