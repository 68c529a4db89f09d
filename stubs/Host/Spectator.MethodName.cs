// Stand-in for what Godot's source generator emits for Spectator.MethodName: the method names src hands to CallDeferred.
using Godot;

namespace Zenvorix.Spectator;

public partial class Spectator
{
    public class MethodName
    {
        public static readonly StringName StartStartupVerification = "StartStartupVerification", StartVerification = "StartVerification",
            StartSessionVerification = "StartSessionVerification", StartPlayerVerification = "StartPlayerVerification",
            StartNurseryVerification = "StartNurseryVerification", StartNaturalVisualVerification = "StartNaturalVisualVerification",
            StartInteriorVerification = "StartInteriorVerification", StartFamilyVerification = "StartFamilyVerification",
            StartAgencyVerification = "StartAgencyVerification";
    }
}
