/*
 * Switches the scene skybox between a video material and the skybox found at Start. While the
 * video skybox is on, it copies the player's 3D mode into the material each frame. ToggleSkybox
 * flips the state, and Update keeps _Layout and _SwapEyes current.
 */
using UnityEngine;

namespace Pribevia.UniVideo.Plugins
{
    [AddComponentMenu("Pribevia/Plugins/Video Skybox")]
    public class VideoSkybox : MonoBehaviour
    {
        public UniVideo videoPlayer;
        public Material skyboxMaterial;

        [SerializeField] private Material skyboxCache;
        public bool videoSkybox = false;

        void Start()
        {
            skyboxCache = RenderSettings.skybox;
        }

        void Update()
        {
            if (videoSkybox)
            {
                // Side by side sets _Layout 1 and over under sets 2, and the swapped variants set
                // _SwapEyes 1; NONE or any other mode falls through to 0 and 0.
                switch (videoPlayer._3dMode)
                {
                    case TV3DMode.SBS:
                        skyboxMaterial.SetFloat("_Layout", 1);
                        skyboxMaterial.SetFloat("_SwapEyes", 0);
                        break;
                    case TV3DMode.SBS_SWAP:
                        skyboxMaterial.SetFloat("_Layout", 1);
                        skyboxMaterial.SetFloat("_SwapEyes", 1);
                        break;
                    case TV3DMode.OVUN:
                        skyboxMaterial.SetFloat("_Layout", 2);
                        skyboxMaterial.SetFloat("_SwapEyes", 0);
                        break;
                    case TV3DMode.OVUN_SWAP:
                        skyboxMaterial.SetFloat("_Layout", 2);
                        skyboxMaterial.SetFloat("_SwapEyes", 1);
                        break;
                    default:
                        skyboxMaterial.SetFloat("_Layout", 0);
                        skyboxMaterial.SetFloat("_SwapEyes", 0);
                        break;
                }
            }
        }

        public void ToggleSkybox()
        {
            videoSkybox = !videoSkybox;
            if (videoSkybox)
            {
                RenderSettings.skybox = skyboxMaterial;
            }
            else
            {
                // Turning off restores the skybox cached in Start, undoing the change made when it
                // was turned on.
                RenderSettings.skybox = skyboxCache;
            }
        }
    }
}
