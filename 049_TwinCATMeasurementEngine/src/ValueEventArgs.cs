namespace TwinCAT.Measurement.Engine
{
    /// <summary>A value that was written or changed.</summary>
    public class ValueEventArgs : EventArgs
    {
        public ValueEventArgs(object value) => Value = value;

        public object Value { get; }
    }

    /// <summary>A value of a known type that changed.</summary>
    public class ValueEventArgs<T> : EventArgs
    {
        public ValueEventArgs(T value) => Value = value;

        public T Value { get; }
    }

    /// <summary>A property of an engine object that changed.</summary>
    public class PropertyChangedArgs : EventArgs
    {
        public PropertyChangedArgs(string propertyName) => PropertyName = propertyName;

        public string PropertyName { get; }
    }

    /// <summary>Asks the listeners of a member to refresh, with the reason.</summary>
    public class RefreshEventArgs : EventArgs
    {
        public RefreshEventArgs(RefreshType refreshType) => RefreshType = refreshType;

        public RefreshType RefreshType { get; }
    }

    /// <summary>A parameter value and whether it is valid.</summary>
    public class ParameterValueEventArgs : EventArgs
    {
        public ParameterValueEventArgs(object value, bool valid)
        {
            Value = value;
            Valid = valid;
        }

        public object Value { get; }

        public bool Valid { get; set; }
    }

    /// <summary>Raw value of an object parameter to be written to the server.</summary>
    public class ObjectParameterValueEventArgs : EventArgs
    {
        public uint ParameterId { get; set; }

        public byte[] Value { get; set; }
    }

    /// <summary>State change of a runtime object.</summary>
    public class ObjectStateChangedEventArgs : EventArgs
    {
        public ObjectStateChangedEventArgs(ObjectState newState, ObjectState oldState)
        {
            NewState = newState;
            OldState = oldState;
        }

        public ObjectState NewState { get; }

        public ObjectState OldState { get; }
    }
}
