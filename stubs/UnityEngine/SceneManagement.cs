// Stand-in for UnityEngine.SceneManagement (003 imports the namespace): the one loaded scene.
namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public string name => "main";
    }

    public static partial class SceneManager
    {
    }
}
