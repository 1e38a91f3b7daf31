/*
 * One row in a video queue's UI holds an entry's main URL, alternate URL and title, copies each
 * into its text label when set, and shows playback progress on a slider. Clicks go back to the
 * owning queue: the row's own Button skips playback to this entry, and the remove button asks the
 * queue to drop it, so parentQueue must be set before either is clicked.
 */
using System;
using UnityEngine.UI;
using UnityEngine;
using TMPro;

namespace Pribevia.UniVideo.Plugins
{
    [AddComponentMenu("Pribevia/Plugins/Video Queue Item")]
    public class VideoQueueItem : MonoBehaviour
    {
        [Header("Callback Queue Ref")]
        public VideoQueue parentQueue;

        [Header("Item Info")]
        private string m_mainUrl = "";

        private string m_altUrl = "";

        private string m_title = "";

        [Header("UI Setup")]
        public Slider progressSlider;
        public TMP_Text titleText;
        public TMP_Text mainUrlText;
        public TMP_Text altUrlText;
        public Toggle persistToggle;
        public Button removeButton;

        

        private Button itemButton;

        /// <summary>
        /// The setters write straight to the labels, so the text references must be assigned before
        /// any value is set.
        /// </summary>
        public string mainUrl { get => m_mainUrl; set => MainUrlSet(value); }
        public string altUrl { get => m_altUrl; set => AltUrlSet(value); }
        public string title { get => m_title; set => TitleSet(value); }



        void Start()
        {
            if (removeButton != null)
            {
                removeButton.onClick.AddListener(RemoveThis);
            }

            itemButton = GetComponent<Button>();
            if (itemButton != null)
            {
                itemButton.onClick.AddListener(() => { parentQueue.SkipTo(this); });
            }
        }

        void MainUrlSet(string value)
        {
            m_mainUrl = value;
            mainUrlText.text = value;
        }

        void AltUrlSet(string value) 
        {
            m_altUrl = value;
            altUrlText.text = value;
        }

        void TitleSet(string value)
        {
            m_title = value;
            if (!String.IsNullOrEmpty(value))
            {
                titleText.text = value;
            }
            else
            {
                // An empty title shows the main URL instead, so set mainUrl first; changing
                // mainUrl later does not refresh this label.
                titleText.text = m_mainUrl;
            }
        }


        public void UpdateTime(double mediaLength, double mediaTime)
        {
            if (progressSlider != null)
            {
                // Fraction played, e.g. 30 of 120 seconds gives 0.25; a zero length gives 0 rather
                // than dividing by zero.
                progressSlider.value = mediaTime == 0 || mediaLength == 0 ? 0f : (float)(mediaTime / mediaLength);
            }
        }

        void RemoveThis()
        {
            parentQueue.ItemRemoveHit(this);
        }
    }

}
