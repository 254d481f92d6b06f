using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Pellara.Office365.Log;

namespace SharePointCom
{
    /// <summary>
    /// Keeps the observers of the agent per topic, and tells the observers of a topic each message of that topic
    /// (the progress a job reports through ProgressAction). Observers may be added and removed while a job reports,
    /// from any thread.
    /// </summary>
    [ComVisible(false)]
    public class SPEventSink : ISPEventSink
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Ordinal, so topics that differ only in case are separate. A null topic is kept under the
        /// empty string, so null and "" share observers.
        /// </summary>
        private readonly Dictionary<string, List<ISPObserver>> _observers = new Dictionary<string, List<ISPObserver>>(StringComparer.Ordinal);

        /// <summary>
        /// A null observer is ignored. Adding the same observer twice to a topic keeps one entry,
        /// so it is told each message once.
        /// </summary>
        public void addObserver(string topic, ISPObserver observer)
        {
            if (observer == null)
            {
                return;
            }
            lock (_lock)
            {
                List<ISPObserver> observers;
                if (!_observers.TryGetValue(TopicKey(topic), out observers))
                {
                    observers = new List<ISPObserver>();
                    _observers.Add(TopicKey(topic), observers);
                }
                if (!observers.Contains(observer))
                {
                    observers.Add(observer);
                }
            }
        }

        /// <summary>
        /// The topic's list is dropped with its last observer, so getObserver then returns an empty
        /// array.
        /// </summary>
        public void removeObserver(string topic, ISPObserver observer)
        {
            lock (_lock)
            {
                List<ISPObserver> observers;
                if (_observers.TryGetValue(TopicKey(topic), out observers))
                {
                    observers.Remove(observer);
                    if (observers.Count == 0)
                    {
                        _observers.Remove(TopicKey(topic));
                    }
                }
            }
        }

        public ISPObserver[] getObserver(string topic)
        {
            lock (_lock)
            {
                List<ISPObserver> observers;
                if (_observers.TryGetValue(TopicKey(topic), out observers))
                {
                    // A copy, so notifyObserver calls observers outside the lock. An observer
                    // removed meanwhile may still get the message being sent.
                    return observers.ToArray();
                }
                return new ISPObserver[0];
            }
        }

        /// <summary>
        /// tells every observer of the topic the key and its value. An observer that fails is logged and the others are still told.
        /// </summary>
        public void notifyObserver(string topic, string key, string value)
        {
            // No lock is held during update, so an observer may add or remove observers from
            // inside it without deadlock.
            foreach (ISPObserver observer in getObserver(topic))
            {
                try
                {
                    observer.update(topic, key, value);
                }
                catch (Exception ex)
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("An observer of topic [{0}] failed on key [{1}], value [{2}]: {3}", topic, key, value, ex.Message));
                }
            }
        }

        private static string TopicKey(string topic)
        {
            return topic ?? string.Empty;
        }
    }
}
