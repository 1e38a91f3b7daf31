using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Pribevia.UniVideo.Plugins
{
    /// <summary>
    /// Fills the queue from a playlist: UTF-8 text, one entry a line, the main link, optionally a
    /// tab and the alternate link, optionally a tab and the title; blank lines are skipped.
    /// </summary>
    [AddComponentMenu("Pribevia/Plugins/Playlist")]
    public class Playlist : MonoBehaviour
    {
        [Header("Refs")]
        public UniVideo videoPlayer;
        public VideoQueue queue;

        [Header("Import")]
        [SerializeField] internal PlaylistImportMode importMode = PlaylistImportMode.NONE;
        public TextAsset playlistFile;
        public string playlistUrl = "";

        void Start()
        {
            switch (importMode)
            {
                case PlaylistImportMode.LOCAL:
                    if (playlistFile != null)
                        AddEntries(playlistFile.text);
                    break;
                case PlaylistImportMode.REMOTE:
                    ReloadRemotePlaylist(playlistUrl);
                    break;
            }
        }

        public void ReloadRemotePlaylist(string url)
        {
            StartCoroutine(LoadRemote(url));
        }

        IEnumerator LoadRemote(string url)
        {
            Debug.Log("Loading playlist: " + url);
            var webRequest = UnityWebRequest.Get(url);
            yield return webRequest.SendWebRequest();

            if (webRequest.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("Error loading playlist: " + webRequest.error);
                yield break;
            }

            bool wasEmpty = queue.items.Count == 0;
            AddEntries(webRequest.downloadHandler.text);

            // Starts the first entry only where nothing was queued and the player is idle.
            if (wasEmpty && videoPlayer.playerStarted && videoPlayer.isStopped)
                queue.FinishedCurrent(true);
        }

        void AddEntries(string text)
        {
            foreach (var line in text.Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                string[] fields = line.TrimEnd('\r').Split('\t');
                queue.AddEntry(fields[0].Trim(), fields.Length > 1 ? fields[1].Trim() : "",
                    fields.Length > 2 ? fields[2].Trim() : "");
            }
        }
    }
}
