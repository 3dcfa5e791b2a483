/*
 * Lazily creates one hidden GameObject that persists across scene loads, carrying this component.
 * It starts every coroutine on that object, so routines outlive scene changes.
 */
using System.Collections;
using UnityEngine;

namespace LocalDeposit
{
    internal sealed class CoroutineRunner : MonoBehaviour
    {
        private static CoroutineRunner instance;

        public static Coroutine Run(IEnumerator routine)
        {
            if (instance == null)
            {
                var go = new GameObject("LocalDepositRunner");
                go.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(go);
                instance = go.AddComponent<CoroutineRunner>();
            }
            return instance.StartCoroutine(routine);
        }
    }
}
