// Stand-in for Unity's SceneManagement (Unity can't be had here): the loaded level, the DontDestroyOnLoad scene, and no scene for assets.
using System.Linq;

namespace UnityEngine.SceneManagement;

// Handle 1 is the loaded level, 2 the DontDestroyOnLoad scene; 0 (default) is no scene: assets and destroyed objects.
public struct Scene
{
    readonly int m_Handle;
    internal Scene(int handle) => m_Handle = handle;
    public int handle => m_Handle;
    public bool IsValid() => m_Handle != 0;
    public bool isLoaded => m_Handle != 0;
    public string name => m_Handle == 1 ? "Main" : m_Handle == 2 ? "DontDestroyOnLoad" : null;
    public GameObject[] GetRootGameObjects() { var h = m_Handle; return Transform.s_Roots.Select(t => t.m_GameObject).Where(g => !g.m_Destroyed && g.scene.m_Handle == h).ToArray(); }
    public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
    public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    public override bool Equals(object o) => o is Scene q && m_Handle == q.m_Handle;
    public override int GetHashCode() => m_Handle;
}

public static class SceneManager
{
    public static Scene GetActiveScene() => new Scene(1);
}
