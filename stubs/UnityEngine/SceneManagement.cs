// Stand-in for Unity's scene management: scenes load from the build list that the host registers
// with EngineHost, each replacing the one before it.
namespace UnityEngine.SceneManagement;

/// <summary>
/// Scene wraps the engine's scene data and takes its name from the path's file name. SceneManager
/// passes loads and moves on to Engine.
/// </summary>
public struct Scene
{
    internal readonly SceneData data;
    internal Scene(SceneData data) => this.data = data;
    public string path => data?.path;
    public string name => data == null ? null : System.IO.Path.GetFileNameWithoutExtension(data.path);
}

public static class SceneManager
{
    public static Scene GetActiveScene() => new(Engine.activeScene);

    public static void LoadScene(string scenePath)
    {
        int index = SceneUtility.GetBuildIndexByScenePath(scenePath);
        if (index < 0)
            Debug.LogError($"Scene '{scenePath}' is not in the build list.");
        else
            Engine.RequestLoad(index);
    }

    public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => Engine.RequestLoad(sceneBuildIndex);

    public static void MoveGameObjectToScene(GameObject gameObject, Scene scene)
    {
        if (gameObject.transform.parent == null)
            Engine.SetScene(gameObject.transform, scene.data);
    }
}

public static class SceneUtility
{
    public static int GetBuildIndexByScenePath(string scenePath) =>
        Engine.buildList.FindIndex(entry => entry.path == scenePath);
}
