using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Pribevia.UniVideo.UI
{
    /// <summary>
    /// A slider that reports when the pointer is released on it, so a drag applies once.
    /// </summary>
    [AddComponentMenu("Pribevia/UI/Video Slider")]
    public class VideoSlider : Slider
    {
        public UnityEvent<PointerEventData> onPointerUp = new UnityEvent<PointerEventData>();

        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            onPointerUp.Invoke(eventData);
        }
    }
}
