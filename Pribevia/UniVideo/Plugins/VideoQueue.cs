using System.Collections.Generic;
using UnityEngine;

namespace Pribevia.UniVideo.Plugins
{
    [AddComponentMenu("Pribevia/Plugins/Video Queue")]
    public class VideoQueue : MonoBehaviour
    {
        [Header("Player Ref")]
        public UniVideo videoPlayer;

        [Header("UI Setup")]
        public VideoQueueItem itemPrefab;
        public RectTransform listContainer;

        /// <summary>
        /// Queued entries in play order; the head is the entry playing.
        /// </summary>
        [Header("Items")]
        public List<VideoQueueItem> items = new List<VideoQueueItem>();

        public void AddEntry(string mainUrl, string altUrl, string title)
        {
            VideoQueueItem item = Instantiate(itemPrefab, listContainer);
            item.parentQueue = this;
            // mainUrl goes before title, as an empty title shows the main link.
            item.mainUrl = mainUrl;
            item.altUrl = altUrl;
            item.title = title;
            items.Add(item);
        }

        /// <summary>
        /// Unless this is a first start, the head has finished and leaves; the new head, if any, is
        /// played.
        /// </summary>
        public void FinishedCurrent(bool firstStart)
        {
            if (!firstStart && items.Count > 0)
                RemoveEntry(items[0], false);

            if (items.Count == 0)
                return;

            VideoQueueItem head = items[0];
            videoPlayer.altVideoURL = head.altUrl;
            videoPlayer.videoTitle = head.title;
            videoPlayer.PlayVideo(head.mainUrl);
        }

        /// <summary>
        /// An entry with persist on goes to the back of the queue instead, unless forced.
        /// </summary>
        public void RemoveEntry(VideoQueueItem item, bool force)
        {
            items.Remove(item);
            if (!force && item.persistToggle != null && item.persistToggle.isOn)
            {
                items.Add(item);
                item.transform.SetAsLastSibling();
                return;
            }

            Destroy(item.gameObject);
        }

        public void UpdateTime(double mediaLength, double mediaTime)
        {
            if (items.Count > 0)
                items[0].UpdateTime(mediaLength, mediaTime);
        }

        /// <summary>
        /// The entries ahead of the item finish, then it plays.
        /// </summary>
        public void SkipTo(VideoQueueItem item)
        {
            int index = items.IndexOf(item);
            if (index < 0)
                return;

            for (int i = 0; i < index; i++)
                RemoveEntry(items[0], false);

            FinishedCurrent(true);
        }

        /// <summary>
        /// The entry's remove button; removing the head plays the next.
        /// </summary>
        public void ItemRemoveHit(VideoQueueItem item)
        {
            bool wasHead = items.IndexOf(item) == 0;
            RemoveEntry(item, true);
            if (wasHead)
                FinishedCurrent(true);
        }
    }
}
