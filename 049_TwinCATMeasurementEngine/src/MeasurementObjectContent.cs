using System;
using System.Diagnostics;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Abstract class that provides a basic structure for managing a measurement object content and its state in a Measurement Engine.
    /// </summary>
    internal abstract class MeasurementObjectContent
    {
        /// <summary>
        /// Creates the object in the runtime; Init takes the returned id and state, so an
        /// implementation must return a response even on failure.
        /// </summary>
        private protected abstract ObjectCreateResponse Instanciate(Environment env, ObjectState initialState);
        internal MeasurementObjectContent(uint task = 0)
        {
            Title = "Measurement Object Content";
            State = ObjectState.Invalid;
            Task = task;
        }

        /// <summary>
        /// Event handler for state changes
        /// </summary>
        internal event EventHandler<ObjectStateChangedEventArgs> StateChanged;

        /// <summary>
        /// Event handler for task changes
        /// </summary>
        internal event EventHandler<uint> TaskIdChanged;

        /// <summary>
        /// Gets or sets a value indicating whether there is a pending configuration update for the content
        /// </summary>
        protected bool PendingConfigUpdate { get; set; }

        /// <summary>
        /// Gets or set the object id
        /// </summary>
        internal uint Id { get; private set; }

        /// <summary>
        /// Gets or set the object title
        /// </summary>
        internal string Title { get; private protected set; }

        /// <summary>
        /// Gets the current state of the object
        /// </summary>
        internal ObjectState State { get; private set; }

        /// <summary>
        /// Gets the current task of the object
        /// </summary>
        internal uint Task { get; private set; }

        /// <summary>
        /// Updates the task.
        /// </summary>
        /// <param name="env">The environment.</param>
        /// <param name="task">The task.</param>
        internal virtual void UpdateTask(Environment env, uint task)
        {
            // An unchanged task writes nothing to the runtime and raises no TaskIdChanged.
            if (Task == task)
            {
                return;
            }

            // The local task is set before the runtime write, so if the write throws, Task already
            // holds the new value and no event is raised.
            Task = task;
            env.RuntimeClient.WriteObjectParameter(Id, 0x03002060u, BitConverter.GetBytes(task));

            // Notify the outside world.
            TaskIdChanged?.Invoke(this, Task);
        }

        /// <summary>
        /// Initializes the object with the current payload and initial state.
        /// </summary>
        /// <param name="env">The environment.</param>
        /// <param name="initialState">State of the on create</param>
        internal virtual ObjectCreateResponse Init(Environment env, ObjectState initialState)
        {
            // Id stays 0 until this returns, so RemoveObject and GetObjectInfo do nothing for an
            // object that was never created.
            var response = Instanciate(env, initialState);
            Id = response.Id;
            // A failed creation maps to Invalid, and SetState then ignores every later transition
            // for this object.
            State = response.ObjectState.ToEngineState(); // on failure Invalid.
            return response;
        }


        internal virtual void SetSafeOp(Environment env) => SetState(env, ObjectState.SafeOp);
        internal virtual void SetOp(Environment env) => SetState(env, ObjectState.Op);
        /// <summary>
        /// Going from Op to PreOp always passes through SafeOp first, so the runtime sees Op to
        /// SafeOp to PreOp rather than one jump.
        /// </summary>
        internal virtual void SetPreOp(Environment env)
        {
            if (State == ObjectState.Op)
            {
                SetSafeOp(env);
            }
            SetState(env, ObjectState.PreOp);
        }
        /// <summary>
        /// Removes the object by setting it to the Init state.
        /// </summary>
        /// <param name="env">The environment.</param>
        internal virtual void RemoveObject(Environment env)
        {
            // Only an object the runtime knows is sent to Init; Id is cleared afterwards, so a
            // second call does nothing.
            if (Id != 0)
            {
                SetState(env, ObjectState.Init);
                Id = 0;
            }
        }


        /// <summary>
        /// Sets the state of the object.
        /// </summary>
        /// <param name="env">The environment.</param>
        /// <param name="set">The new state.</param>
        protected virtual void SetState(Environment env, ObjectState set)
        {
            // An Invalid old state blocks all transitions, including the Init sent by
            // RemoveObject.
            ObjectState old = State;
            // skip missing or unchanged states
            if (!old.IsValid() ||  old == set)
            {
                return;
            }

            TraceSetState(set);
            var eventArgs = new ObjectStateChangedEventArgs(set, old);

            // The runtime call comes before State and the event are updated, so a throwing call
            // leaves State unchanged and raises no event.
            env.RuntimeClient.ObjectSetState(Id, set.ToClientState());

            State = set;

            // Notify the outside world.
            StateChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// The whole call, including building its message, is dropped in non-DEBUG builds.
        /// </summary>
        [Conditional("DEBUG")]
        private void TraceSetState(ObjectState set)
        {
            Trace.WriteLine($"### {GetType().Name} {Title} (x{Id:x}): SetState {State}-->{set} ###");
        }
        /// <summary>
        /// Gets the object information.
        /// </summary>
        /// <param name="env">The environment.</param>
        /// <returns>The object information.</returns>
        internal virtual ObjectInfo GetObjectInfo(Environment env)
        {
            // With Id 0 there is nothing to ask the runtime about, so null is returned.
            if (Id != 0)
            {
                var info = env.RuntimeClient.GetObjectInfo(Id);
                ObjectState eState = info.ObjectState.ToEngineState();
                // This syncs the local state with the runtime's report and raises StateChanged
                // without sending anything back.
                if (eState != State)
                {
                    var eventArgs = new ObjectStateChangedEventArgs(eState, State);
                    State = eState;
                    StateChanged?.Invoke(this, eventArgs);
                }
                return info;
            }

            return null;
        }
    }
}
