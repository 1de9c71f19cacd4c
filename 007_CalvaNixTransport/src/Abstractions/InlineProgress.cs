namespace CalvaNix.Transport.Abstractions;

/// <summary>
/// An <see cref="IProgress{T}"/> that forwards synchronously to a delegate, without marshalling
/// back through a sync context.
/// </summary>
public sealed class InlineProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;

    public InlineProgress(Action<T> handler) => _handler = handler;

    public void Report(T value) => _handler(value);
}
