using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.Reactive;

/// <summary>
/// Device notifications of symbols as observables.
/// </summary>
public static class AdsNotificationReactiveExtension
{
    /// <summary>
    /// Registers a device notification on the symbol at subscription and yields its values (read with the symbol's
    /// data type); the notification is deleted when the subscription is disposed.
    /// </summary>
    public static IObservable<SymbolValueNotification> WhenNotification(this IAdsConnection connection, ISymbol symbol, NotificationSettings settings)
    {
        var marshaler = new SymbolicAnyTypeMarshaler(StringMarshaler.DefaultEncoding);
        return Observable.Create<SymbolValueNotification>(observer =>
        {
            uint handle = 0;
            EventHandler<AdsNotificationEventArgs> onNotification = (_, e) =>
            {
                if (e.Handle == handle)
                {
                    marshaler.Unmarshal(symbol, e.Data.Span, null, out var value);
                    observer.OnNext(new SymbolValueNotification(symbol, e, value!));
                }
            };
            connection.AdsNotification += onNotification;
            var result = connection.AddDeviceNotificationAsync(symbol.InstancePath, symbol.ByteSize, settings, null, CancellationToken.None).GetAwaiter().GetResult();
            if (result.Failed)
            {
                connection.AdsNotification -= onNotification;
                observer.OnError(new AdsErrorException($"Cannot add the notification of '{symbol.InstancePath}'!", result.ErrorCode));
                return Disposable.Empty;
            }
            handle = result.Handle;
            return Disposable.Create(() =>
            {
                connection.AdsNotification -= onNotification;
                connection.TryDeleteDeviceNotification(handle);
            });
        });
    }
}
