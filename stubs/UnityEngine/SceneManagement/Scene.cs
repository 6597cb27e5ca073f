// Part of the plain Unity engine stand-in (stubs/UnityEngine), written from the game's calls: the game
// imports UnityEngine.SceneManagement but uses nothing from it (one scene), so it holds only a Scene.
namespace UnityEngine.SceneManagement
{
    public struct Scene { }
}
