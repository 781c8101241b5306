/*
 * Input base bound to a container of type T: the container is set before any source link is made,
 * and Move hands the input over to another container and raises OnMove.
 */
using System;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Base class for inputs to an <see cref="Source_Base{T}"/>
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal abstract class Input_Base<T> : Input_Base where T : IInputBaseContainer
    {
        internal T Container { get; private set; }
        internal event EventHandler OnMove;

        #region Base classes
        internal Input_Base(Environment env, string name, T container) : base(env, name)
        {
            Container = container;
        }
        internal Input_Base(Environment env, ILinkableSource sourceInput, T container) : base(env, sourceInput?.SymbolName)
        {
            Container = container;
            // Assigning SourceInput after Container runs the base setter, which registers this
            // input on the source and subscribes to its refresh event.
            SourceInput = sourceInput;
        }
        #endregion

        private protected void Move(T target)
        {
            // The input leaves the old container before Container is switched; nothing here adds
            // it to the target container.
            Container.Remove(this);
            Container = target;
            OnMove?.Invoke(this, EventArgs.Empty);
        }
    }
}
