// Stand-in for the utility library's singleton access (MyBox): Instance is the live object of T.
using UnityEngine;

namespace MyBox
{
    public static class Singleton<T> where T : Object
    {
        public static T Instance => Object.FindObjectOfType<T>();
    }
}
