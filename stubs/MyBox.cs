// Stand-in for MyBox's Singleton: the one live instance of a behaviour in the scene.
using UnityEngine;

namespace MyBox
{
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        public static T Instance => FindObjectOfType<T>();
    }
}
