/*
 * Event arguments holding a generic new value and an added count, both set once at construction.
 */
using System;

namespace Pellara.Office365.Exchange.Progress
{
    public class AddEventArg<T> : EventArgs
    {
        public T NewValue;
        public T AddedCount;
        public AddEventArg(T newValue, T addedCount)
        {
            NewValue = newValue;
            AddedCount = addedCount;
        }
    }
}
