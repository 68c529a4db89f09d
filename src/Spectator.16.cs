using Godot;
using System.Threading.Tasks;

namespace Zenvorix.Spectator;

public partial class Spectator : Node2D
{
    /// <summary>Sleep asynchronously for a number of seconds.</summary>
    private async Task Sleep(double seconds)
    {
        // processAlways true keeps counting while the tree is paused; ticks on process frames and
        // scales with Engine.TimeScale.
        await ToSignal(GetTree().CreateTimer(seconds, true, false, false), SceneTreeTimer.SignalName.Timeout);
    }

    /// <summary>Sleep asynchronously for a number of seconds.</summary>
    private async Task ToSignal(double @seconds)
    {
        // Resolves to the engine's ToSignal(GodotObject, StringName), not this overload, so it
        // does not recurse.
        await ToSignal(GetTree().CreateTimer(@seconds, true, false, false), SceneTreeTimer.SignalName.Timeout);
    }
}
