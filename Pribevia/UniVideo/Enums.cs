/*
 * Defines the 3D video options: whether a stereo frame is half or full size, and how the left and
 * right eyes are packed.
 */
using UnityEngine;

namespace Pribevia.UniVideo
{
    public enum TV3DModeSize
    {
        [InspectorName("Half Size 3D")]
        Half,
        [InspectorName("Full Size 3D")]
        Full
    }
    
    public enum TV3DMode
    {
        [InspectorName("Not 3D")] NONE,
        [InspectorName("Side by Side")] SBS,
        [InspectorName("Side by Side Swapped")] SBS_SWAP,
        [InspectorName("Over Under")] OVUN,
        [InspectorName("Over Under Swapped")] OVUN_SWAP
    }
}
