/*
 * Finished-event arguments that additionally keep the command typed as AsyncCommand plus a
 * caller-supplied state object.
 */
using TwinCAT.Core;
namespace TwinCAT.Core;

public class AsyncProcessingFinishedEventArgs : ProcessingFinishedEventArgs
{
    public readonly AsyncCommand AsyncCommand;
    public readonly object State;

    public AsyncProcessingFinishedEventArgs(AsyncCommand command, CommandAction mode, CommandResult result, object state,
                                            IProgressProvider progress)
        : base(command, result, mode, progress)
    {
        AsyncCommand = command;
        State = state;
    }
}
