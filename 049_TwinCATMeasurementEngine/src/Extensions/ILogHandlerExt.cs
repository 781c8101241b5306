/*
 * Sends exceptions to a log handler as error messages. Only the exception's Message text is
 * passed, either directly or through an Action delegate that can be handed to callers.
 */
using System;

namespace TwinCAT.Measurement.Engine.Extensions;

internal static class ILogHandlerExt
{
    public static void ExceptionHandler(this ILogHandler handler, Exception exception)
    {
        handler.OnMessage(new MessageEventArgs(exception.Message, MessageEventArgs.MessageType.Error));
    }

    public static Action<Exception> ExceptionHandlerDel(this ILogHandler handler)
    {
        return delegate (Exception ex)
        {
            handler.ExceptionHandler(ex);
        };
    }
}
