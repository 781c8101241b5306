using System;

namespace TwinCAT.Measurement.ProjectBase
{
    /// <summary>
    /// The MeasurementCommand implements a RedoAction an UndoAction and a SetValue.
    /// Um RedoAction auf zu rufen, wird die Methode Redo() aufgerufen.
    /// Das Redo behandelt mögliche Ausnahmen.
    /// </summary>
    public class MeasurementCommand
    {
        #region fields

        private string _name;
        private string _namespace;
        private bool _skipped = false;

        private Action<object> _undoAction = null;
        private Action<object> _redoAction = null;

        private object _preValue = null;
        private object _setValue = null;

        #endregion fields

        #region constructors

        public MeasurementCommand(string name, string nameSpace)
        {
            _name = name;
            _namespace = nameSpace;
        }

        /// <summary>
        /// Create an EventHandler that can be undone redone with a value to set
        /// </summary>
        /// <param name="redo"></param>
        /// <param name="undo"></param>
        public MeasurementCommand(string name, string nameSpace, Action<object> redo, Action<object> undo)
            : this(name, nameSpace)
        {
            _redoAction = redo;
            _undoAction = undo;
        }

        #endregion constructors

        #region properities

        /// <summary>
        /// Actions
        /// </summary>
        public string Name
        {
            get { return _name; }
            protected set { _name = value; }
        }

        public string Namespace
        {
            get { return _namespace; }
            protected set { _namespace = value; }
        }

        public bool Skipped
        {
            get { return _skipped; }
            // Once true, Redo and Undo return at once; nothing in these classes sets it back to
            // false.
            protected internal set { _skipped = value; }
        }

        public Action<object> UndoAction
        {
            // The getter is protected, so outside code can replace the actions but not read them.
            protected get { return _undoAction; }
            set { _undoAction = value; }
        }

        public Action<object> RedoAction
        {
            protected get { return _redoAction; }
            set { _redoAction = value; }
        }

        /// <summary>
        /// Values
        /// </summary>
        public object PreValue
        {
            get { return _preValue; }
            set { _preValue = value; }
        }
        public object SetValue
        {
            get { return _setValue; }
            set { _setValue = value; }
        }

        #endregion properities

        #region methods

        /// <summary>
        /// Führt die Redo-Action mit dem SetValue aus.
        /// Mögliche Ausnahmen in der Action werden abgefangen und geworfen.
        /// </summary>
        public virtual void Redo()
        {
            // A command with no redo action is marked skipped permanently, so its Undo does
            // nothing as well.
            if (_redoAction == null)
                _skipped = true;
            if (_skipped)
                return;
            try
            {
                _redoAction.Invoke(_setValue);
            }
            catch (Exception)
            {
                // A failed action marks the command skipped, then rethrows with the stack trace
                // intact.
                _skipped = true;
                throw;
            }
        }

        /// <summary>
        /// Führt die Undo-Action mit dem PreValue aus.
        /// Mögliche Ausnahmen in der Action werden abgefangen und geworfen.
        /// </summary>
        public virtual void Undo()
        {
            // Missing undo action skips the command for both directions from now on.
            if (_undoAction == null)
                _skipped = true;
            if (_skipped)
                return;
            try
            {
                _undoAction.Invoke(_preValue);
            }
            catch (Exception)
            {
                _skipped = true;
                throw;
            }
        }

        #endregion methods
    }
}
