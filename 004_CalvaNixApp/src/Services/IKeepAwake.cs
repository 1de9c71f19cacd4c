namespace CalvaNix.App.Services;

/// <summary>Keeps the machine from sleeping while something needs it awake.</summary>
public interface IKeepAwake
{
    /// <summary>Whether the machine is being held awake.</summary>
    bool IsHeld { get; }

    /// <summary>Holds the machine awake, for <paramref name="reason"/>, until the returned object is disposed.</summary>
    IDisposable Hold(string reason);
}
