using UnityEngine;
using UnityEngine.UI;

namespace Pribevia.UniVideo.UI
{
    /// <summary>
    /// Shows the dropdown's chosen option as its caption once a change has been applied.
    /// </summary>
    [AddComponentMenu("Pribevia/UI/UniVideo Dropdown Fix")]
    public class UniVideoDropdownFix : MonoBehaviour
    {
        public void Changed()
        {
            GetComponent<Dropdown>().RefreshShownValue();
        }
    }
}
