namespace DalnoDex.Desktop.Tests.Services;

/// <summary>Records every report on the caller's thread (Progress&lt;T&gt; would post them later).</summary>
public sealed class Reports<T> : IProgress<T>
{
    public readonly List<T> Values = new();
    /// <summary>
    /// The lock lets reports arrive from any thread; Values is read only after the awaited call has
    /// returned.
    /// </summary>
    public void Report(T value) { lock (Values) Values.Add(value); }
}
