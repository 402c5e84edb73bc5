// Stands in for the Unity engine: Camera (no rendering).
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
    }
}
