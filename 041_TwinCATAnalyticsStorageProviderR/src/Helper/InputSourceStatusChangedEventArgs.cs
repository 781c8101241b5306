using System;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.Helper
{
    /// <summary>
    /// The data stream state of a watched input source changed (InputSourceWatcher.StatusChanged).
    /// </summary>
    public class InputSourceStatusChangedEventArgs : EventArgs
    {
        public InputSourceStatusChangedEventArgs(string sourceName, DataStatusType previousState, DataStatusType currentState)
        {
            SourceName = sourceName;
            PreviousState = previousState;
            CurrentState = currentState;
        }

        public string SourceName { get; }

        public DataStatusType PreviousState { get; }

        public DataStatusType CurrentState { get; }
    }
}
