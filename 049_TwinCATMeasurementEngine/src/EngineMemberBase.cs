namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Base of all engine members: name, enabled flag, status, property and message events.
    /// </summary>
    internal abstract class EngineMemberBase : IEngineMember
    {
        private string _Name = string.Empty;
        private bool _Enabled = true;

        public event EventHandler<MessageEventArgs> MessageEvent;

        public event EventHandler<PropertyChangedArgs> PropertyChanged;

        public string Name
        {
            get => _Name;
            internal set
            {
                if (_Name == value) return;
                _Name = value;
                OnNameChanged();
            }
        }

        public bool Enabled
        {
            get => _Enabled;
            set
            {
                if (_Enabled == value) return;
                _Enabled = value;
                OnEnabledChanged();
            }
        }

        /// <summary>A short text of the member's state.</summary>
        public virtual string Status => string.Empty;

        private protected virtual void OnNameChanged() => RaisePropertyChanged(nameof(Name));

        private protected virtual void OnEnabledChanged() => RaisePropertyChanged(nameof(Enabled));

        internal void RaisePropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedArgs(propertyName));

        internal void RaiseMessage(MessageEventArgs e) => MessageEvent?.Invoke(this, e);

        internal void RaiseMessage(string message, MessageEventArgs.MessageType type) => RaiseMessage(new MessageEventArgs(message, type));

        /// <summary>Passes on the messages of a sub member.</summary>
        protected void OnMessage(object sender, MessageEventArgs e) => MessageEvent?.Invoke(sender, e);

        /// <summary>Reports an exception as error message.</summary>
        internal void Errorhandler(Exception ex) => RaiseMessage(ex.Message, MessageEventArgs.MessageType.Error);

        /// <summary>Throws if the member must not be removed now.</summary>
        public virtual void ValidateRemove()
        {
        }

        /// <summary>Called when the member is removed from the engine for good.</summary>
        internal virtual void Delete()
        {
        }

        public override string ToString() => Name;
    }
}
