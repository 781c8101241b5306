using System;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.Reactive;

/// <summary>
/// A notification of a symbol value: the symbol, the value read from the notification data and its time stamp.
/// </summary>
public class SymbolValueNotification : ValueNotification
{
    public SymbolValueNotification(ISymbol symbol, INotification notification, object value) : base(notification, value)
    {
        Symbol = symbol;
    }

    public ISymbol Symbol { get; }
}
