/*
 * Empty Unity component whose Start and Update hooks do nothing.
 */
using UnityEngine;

namespace UnityUdonTL
{
    public class UdonBehaviour : MonoBehaviour
    {
        private void Start()
        {
            
        }

        private void Update()
        {
            
        }
    }
}
