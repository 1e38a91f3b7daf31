/*
 * Emulates a scripted behaviour through reflection on its runtime subclass. Program variables are
 * fields found by name, and a field marked with FieldChangeCallbackAttribute is written through
 * the named property's setter instead. Custom events are public parameterless methods invoked by
 * name, either at once or from four countdown queues split by frame or seconds delay and by Update
 * or LateUpdate timing. Unity's Update and LateUpdate calls drain their own queues, so delayed
 * events fire only while the component updates.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UnityUdonTL.UdonSharp
{
    public class UdonSharpBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Outcome handed to OnPostSerialization; this class defines it but never builds one.
        /// </summary>
        public readonly struct SerializationResult
        {
            public readonly bool success;
            public readonly int byteCount;

            public SerializationResult(bool success, int byteCount)
            {
                this.success = success;
                this.byteCount = byteCount;
            }
        }

        /// <summary>
        /// Pending events keyed by name, holding remaining frames or seconds; a name fits in each
        /// queue once, and queuing it again while pending makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        Dictionary<string, int> frameDelayedEventStackUpdate = new Dictionary<string, int>();
        Dictionary<string, float> secondsDelayedEventStackUpdate = new Dictionary<string, float>();
        Dictionary<string, int> frameDelayedEventStackLateUpdate = new Dictionary<string, int>();
        Dictionary<string, float> secondsDelayedEventStackLateUpdate = new Dictionary<string, float>();

        private static string GetUdonTypeName(Type type)
        {
            return type.Name;
        }

        [PublicAPI]
        public string GetUdonTypeName()
        {
            // GetType yields the runtime subclass, so a derived behaviour reports its own short
            // Type.Name.
            return GetUdonTypeName(GetType());
        }

        [PublicAPI]
        public object GetProgramVariable(string name)
        {
            // Private fields declared on base classes are not returned by GetField, even with
            // NonPublic.
            FieldInfo fieldInfo = GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            // A missing field and a field holding null both give null.
            if(fieldInfo == null) return null;

            return fieldInfo.GetValue(this);
        }

        [PublicAPI]
        public void SetProgramVariable(string name, object value)
        {
            FieldInfo fieldInfo = GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (fieldInfo == null) return;

            // A field with the callback attribute is never written here; the property setter
            // receives the value and decides what to store.
            FieldChangeCallbackAttribute attribute = fieldInfo.GetCustomAttribute<FieldChangeCallbackAttribute>();

            if (attribute != null)
            {
                // Looked up on the field's declaring type, with non-public setters allowed; a
                // missing property or setter stores nothing.
                PropertyInfo propertyInfo = fieldInfo.DeclaringType.GetProperty(attribute.CallbackPropertyName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                if (propertyInfo == null) return;

                MethodInfo set = propertyInfo.GetSetMethod(true);

                if (set == null) return;

                set.Invoke(this, new object[] { value });
            }
            else
            {
                // A value whose type does not fit the field makes SetValue throw
                // ArgumentException.
                fieldInfo.SetValue(this, value);
            }
        }

        #region Serialization API (Compilation Stubs)
        /// <summary>
        /// Overridable hooks; nothing in this class calls them.
        /// </summary>
        [PublicAPI]
        public virtual void OnPreSerialization()
        {
        }

        [PublicAPI]
        public virtual void OnPostSerialization(SerializationResult result)
        {
        }

        [PublicAPI]
        public virtual void OnDeserialization()
        {
        }
        #endregion

        #region Event Functions
        [PublicAPI]
        public void SendCustomEvent(string eventName)
        {
            // Matches public instance methods with no parameters, inherited ones such as Update
            // included, whatever their return type; an unknown name does nothing.
            MethodInfo eventMethod = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(e => e.Name == eventName && e.GetParameters().Length == 0);

            if (eventMethod != null)
            {
                eventMethod.Invoke(this, new object[0]);
            }
        }

        public enum EventTiming
        {
            Update,
            LateUpdate
        }

        [PublicAPI]
        public void SendCustomEventDelayedSeconds(string eventName, float delaySeconds, EventTiming eventTiming = EventTiming.Update)
        {
            switch(eventTiming)
            {
                case EventTiming.Update:
                    // Zero becomes 0.001 so the entry survives Update's first check and fires on
                    // the second Update; negative delays are stored as given and fire on the
                    // first.
                    if (delaySeconds == 0f)
                    {
                        secondsDelayedEventStackUpdate.Add(eventName, delaySeconds + 0.001f);
                    } else
                    {
                        secondsDelayedEventStackUpdate.Add(eventName, delaySeconds);
                    }
                    break;
                case EventTiming.LateUpdate:
                    if (delaySeconds == 0f)
                    {
                        secondsDelayedEventStackLateUpdate.Add(eventName, delaySeconds + 0.001f);
                    }
                    else
                    {
                        secondsDelayedEventStackLateUpdate.Add(eventName, delaySeconds);
                    }
                    break;
            }


        }

        [PublicAPI]
        public void SendCustomEventDelayedFrames(string eventName, int delayFrames, EventTiming eventTiming = EventTiming.Update)
        {
            switch(eventTiming)
            {
                case EventTiming.Update:
                    // Zero is raised to 1, so delays of 0 and 1 act alike: Update decrements 1 to
                    // 0, then fires on the next Update; a delay of n fires on the (n+1)th Update.
                    if(delayFrames == 0)
                    {
                        frameDelayedEventStackUpdate.Add(eventName, delayFrames + 1);

                    } else
                    {
                        frameDelayedEventStackUpdate.Add(eventName, delayFrames);
                    }
                    break;
                case EventTiming.LateUpdate:
                    if(delayFrames == 0)
                    {
                        frameDelayedEventStackLateUpdate.Add(eventName, delayFrames + 1);
                    }
                    else
                    {
                        frameDelayedEventStackLateUpdate.Add(eventName, delayFrames);
                    }
                    break;
            }
        }

        public void Update()
        {
            // ToList snapshots the queue because changing the dictionary while enumerating it
            // throws InvalidOperationException; events queued here wait for the next frame.
            foreach (var item in frameDelayedEventStackUpdate.ToList())
            {
                // Entries are checked before being decremented, so each fires the frame after
                // reaching zero.
                if(item.Value <= 0)
                {
                    // The entry is removed before the event runs, so the event may queue its
                    // own name again.
                    frameDelayedEventStackUpdate.Remove(item.Key);
                    SendCustomEvent(item.Key);
                } else
                {
                    frameDelayedEventStackUpdate[item.Key] --;
                }
            }

            foreach (var item in secondsDelayedEventStackUpdate.ToList())
            {
                if (item.Value <= 0)
                {
                    secondsDelayedEventStackUpdate.Remove(item.Key);
                    SendCustomEvent(item.Key);
                }
                else
                {
                    // Example: 0.05 seconds at a steady 0.02 deltaTime goes 0.05, 0.03, 0.01,
                    // -0.01 and fires on the fifth Update.
                    secondsDelayedEventStackUpdate[item.Key] -= Time.deltaTime;
                }
            }
        }

        public void LateUpdate()
        {
            // Same countdowns as Update, but Unity runs LateUpdate after every Update of the
            // frame.
            foreach(var item in frameDelayedEventStackLateUpdate.ToList()) 
            {
                if(item.Value <= 0)
                {
                    frameDelayedEventStackLateUpdate.Remove(item.Key);
                    SendCustomEvent(item.Key);
                } else
                {
                    frameDelayedEventStackLateUpdate[item.Key]--;
                }
            }

            foreach (var item in secondsDelayedEventStackLateUpdate.ToList())
            {
                if (item.Value <= 0)
                {
                    secondsDelayedEventStackLateUpdate.Remove(item.Key);
                    SendCustomEvent(item.Key);
                }
                else
                {
                    secondsDelayedEventStackLateUpdate[item.Key] -= Time.deltaTime;
                }
            }
        }

        #endregion
    }
}
