/*
 * Playlist source choice: manual entry, an asset in the project, or a remote URL.
 */
using UnityEngine;

namespace Pribevia.UniVideo.Plugins
{
    internal enum PlaylistImportMode 
    { 
        [InspectorName("Manual")] NONE,
        [InspectorName("In Project")] LOCAL,
        [InspectorName("Remote URL")] REMOTE
    }
}
