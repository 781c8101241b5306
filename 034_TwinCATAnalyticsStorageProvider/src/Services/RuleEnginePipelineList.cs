namespace TwinCAT.Analytics.StorageProvider.Services
{
    using System;
    using System.Collections.Generic;
    using TwinCAT.Analytics.StorageProvider.Payload;
    using TwinCAT.Analytics.StorageProvider.Payload.Desc;
    using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;

    /// <summary>
    /// List of RuleEngine-Pipeline Items
    /// </summary>
    public class RuleEnginePipelineList
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public RuleEnginePipelineList()
        {
            // Items is created once and never replaced. Changes should go through AddItem and
            // RemoveItem so the events fire.
            Items = new List<RuleEnginePipelineItem>();
        }

        /// <summary>
        /// Items - browse only - do not access it.
        /// </summary>
        public List<RuleEnginePipelineItem> Items { get; }

        /// <summary>
        /// Adds an recording item
        /// </summary>
        public void AddItem(RuleEnginePipelineItem item)
        {
            // The item is in Items before ItemAdded fires. Duplicates are not prevented, so adding
            // the same item twice raises ItemAdded twice.
            Items.Add(item);
            ItemAdded?.Invoke(this, item);
        }
        /// <summary>
        /// Triggered when item is added to the list
        /// </summary>
        public event EventHandler<RuleEnginePipelineItem> ItemAdded;

        /// <summary>
        /// Removes an recording item
        /// </summary>
        public void RemoveItem(RuleEnginePipelineItem item)
        {
            // ItemRemoved fires even when the item was not in the list, because the result of
            // Remove is ignored. Handlers see the item already gone from Items.
            Items.Remove(item);
            ItemRemoved?.Invoke(this, item);
        }
        /// <summary>
        /// Triggered when item is removed from list
        /// </summary>
        public event EventHandler<RuleEnginePipelineItem> ItemRemoved;


    }

    /// <summary>
    /// Single entry a RuleEngine-Pipeline used in the service
    /// </summary>
    public class RuleEnginePipelineItem
    {
        /// <summary>
        /// The status of this rule engine
        /// </summary>
        private TcIoTAlySPRuleEnginePipelineStatus _Status;

        public RuleEnginePipelineItem(Guid ruleEnginePipeline, TcIoTAlySPRuleEnginePipelineConfigPayload config, string alias, Guid lastEditor, string lastEditorAlias, bool isRetain, bool isAutostart)
        {
            this.RuleEnginePipeline = ruleEnginePipeline;
            this.Config = config;
            this.Alias = alias;
            // FullRuleIDs starts empty. The caller fills it with the rule IDs that make up this
            // pipeline.
            this.FullRuleIDs = new List<string>();
            this.LastEditor = lastEditor;
            this.LastEditorAlias = lastEditorAlias;
            this.IsRetain = isRetain;
            this.IsAutostart = isAutostart;
        }

        /// <summary>
        /// The Pipeline this items belongs to
        /// </summary>
        public Guid RuleEnginePipeline { get; }
        /// <summary>
        /// Alias
        /// </summary>
        public string Alias { get; }
        /// <summary>
        /// The Last Editor
        /// </summary>
        public Guid LastEditor { get; set; }
        /// <summary>
        /// The alias of the last editor
        /// </summary>
        public string LastEditorAlias { get; set; }
        /// <summary>
        /// Messages are having the retain flag forced
        /// </summary>
        public bool IsRetain { get; set; }
        /// <summary>
        /// RE shall be enabled when recording is sarted
        /// </summary>
        public bool IsAutostart { get; set; }

        /// <summary>
        /// Storage providers full path ids
        /// </summary>
        public List<string> FullRuleIDs { get; }

        /// <summary>
        /// Gets the status running or not
        /// </summary>
        public TcIoTAlySPRuleEnginePipelineStatus Status
        {
            get { return _Status; }
            set
            {
                // Setting the current value again raises nothing, so repeated equal updates do not
                // cause repeated sends.
                if (_Status != value)
                {
                    _Status = value;
                    // The event runs synchronously on the setter's thread, after _Status already
                    // holds the new value.
                    StatusChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Holds the pipeline configuration
        /// </summary>
        public TcIoTAlySPRuleEnginePipelineConfigPayload Config { get; set; }
        /// <summary>
        /// Trigegred when status changed
        /// </summary>
        public event EventHandler StatusChanged;
    }

}
