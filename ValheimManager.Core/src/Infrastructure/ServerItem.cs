using ValheimManager.Core;

namespace ValheimManager.Infrastructure;

/// <summary>One entry of the server list.</summary>
public sealed class ServerItem(ServerProfile profile) : Observable
{
    private ServerProfile profile = profile;
    public ServerProfile Profile { get => profile; set { profile = value; Changed(nameof(Profile)); Changed(nameof(ConnectionMode)); } }
    public bool Running { get; private set; }
    /// <summary>The profile's connection, in the words of the editor's Connection list.</summary>
    public string ConnectionMode => (Profile.Public ? "Public" : "Private") + (Profile.Crossplay ? " with crossplay" : "");

    public void Refresh(ServerController controller)
    {
        var running = controller.IsRunning(Profile);
        if (running != Running) { Running = running; Changed(nameof(Running)); }
    }
}
