/*
 * An empty component that adds nothing but its entry in the Pribevia plugins menu.
 */
using UnityEngine;

namespace Pribevia.UniVideo.Plugins
{
    [AddComponentMenu("Pribevia/Plugins/History")]
    public class History : MonoBehaviour
    {
    }
}
