// Stand-in for the host event types: ItemEventArgs<T>.
using System;

namespace Daldarix.Common.Base.Events
{
    public class ItemEventArgs<T> : EventArgs
    {
        public T Item { get; set; }
    }
}
