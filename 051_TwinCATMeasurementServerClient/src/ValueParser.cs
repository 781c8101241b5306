namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Base of the parsers that read values of type <typeparamref name="T"/> (see <see cref="ArrayValueParser{T, Y}"/>).
/// </summary>
public abstract class ValueParser<T>
{
}
