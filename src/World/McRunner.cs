using System.Collections;
using UnityEngine;

namespace MineCompany.World;

/// <summary>
/// Runs coroutines that must not stop when the object that started them goes away.
/// </summary>
internal class McRunner : MonoBehaviour
{
    static McRunner _instance;

    internal static Coroutine Run(IEnumerator routine)
    {
        // Unity's null check also catches a destroyed runner, so a new one is made.
        if (_instance == null)
        {
            var go = new GameObject("McRunner") {hideFlags = HideFlags.HideAndDontSave};
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<McRunner>();
        }
        return _instance.StartCoroutine(routine);
    }
}
