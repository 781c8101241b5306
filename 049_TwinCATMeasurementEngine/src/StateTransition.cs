/*
 * Records an old and a new ObjectState and tests for the four single steps between PreOp, SafeOp
 * and Op; each test needs both states to match exactly.
 */
namespace TwinCAT.Measurement.Engine
{
    public readonly struct StateTransition
    {
        public StateTransition(ObjectState oldState, ObjectState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public ObjectState OldState { get; }
        public ObjectState NewState { get; }

        public bool IsSetSafeOp()
        {
            return OldState == ObjectState.PreOp && NewState == ObjectState.SafeOp;
        }

        public bool IsSetOp()
        {
            return OldState == ObjectState.SafeOp && NewState == ObjectState.Op;
        }

        /// <summary>
        /// Op to SafeOp matches here, but a jump from Op straight to PreOp matches none of these
        /// tests.
        /// </summary>
        public bool IsResetSafeOp()
        {
            return OldState == ObjectState.Op && NewState == ObjectState.SafeOp;
        }

        public bool IsResetPreOp()
        {
            return OldState == ObjectState.SafeOp && NewState == ObjectState.PreOp;
        }
    }
}
