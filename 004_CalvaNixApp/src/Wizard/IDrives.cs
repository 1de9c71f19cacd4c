namespace CalvaNix.App.Wizard;

/// <summary>What the wizard needs to know about drives for its storage check.</summary>
public interface IDrives
{
    /// <summary>The drives there are.</summary>
    IReadOnlyList<DriveFacts> List();

    /// <summary>What is known about the drive of <paramref name="path"/>.</summary>
    DriveFacts For(string path);
}
