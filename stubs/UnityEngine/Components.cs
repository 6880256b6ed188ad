// Stand-in for the Unity engine's scene component types that the plug-in names (effects, lights,
// cameras, animation) and for UnityEngine.SceneManagement's Scene; they carry no behaviour of their own.
namespace UnityEngine
{
    public class ParticleSystem : Component { }
    public class ParticleSystemForceField : Behaviour { }
    public class MeshFilter : Component { }
    public class Light : Behaviour { }
    public class LODGroup : Component { }
    public class Animator : Behaviour { }
    public class Animation : Behaviour { }
    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera in an active object.</summary>
        public static Camera main => Object.LiveObjectsOfType<Camera>().Find(c => c.isActiveAndEnabled);
    }
}

namespace UnityEngine.Animations
{
    public class ParentConstraint : Behaviour { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { }
}
