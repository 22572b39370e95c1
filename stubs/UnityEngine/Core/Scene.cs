// Stand-in for Unity's SceneManagement (Unity can't be had here): the loaded level, the DontDestroyOnLoad scene, and no scene for assets.
namespace UnityEngine.SceneManagement;

// Handle 1 is the loaded level, 2 the DontDestroyOnLoad scene; 0 (default) is no scene: assets and destroyed objects.
public struct Scene
{
    readonly int m_Handle;
    internal Scene(int handle) => m_Handle = handle;
    public bool IsValid() => m_Handle != 0;
    public override bool Equals(object o) => o is Scene q && m_Handle == q.m_Handle;
    public override int GetHashCode() => m_Handle;
}
