// Stand-in for UnityEngine.SceneManagement (003 imports the namespace): the one loaded scene.
namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public string name => "main";
        public bool isLoaded => true;
    }

    public static partial class SceneManager
    {
        public static int sceneCount => 1;
        public static Scene GetActiveScene() => new Scene();
    }
}
