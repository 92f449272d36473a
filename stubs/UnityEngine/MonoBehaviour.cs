// Stand-in for the Unity engine's MonoBehaviour: not Unity, just what this project's code calls.
using System.Collections;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class MonoBehaviour : Component
    {
        // Runs the coroutine to its end off the calling thread; what it yields is already done (see WWW).
        public void StartCoroutine(IEnumerator routine)
        {
            Task.Run(() =>
            {
                while (routine.MoveNext())
                {
                }
            });
        }
    }
}
