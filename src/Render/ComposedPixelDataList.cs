/*
 * A mutable list of composed pixel data entries that passes every operation straight to a private
 * List and adds no checks of its own, so nulls and duplicates are accepted and bad indexes throw
 * just as List does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Daldarix.Common.Base.General;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Exchange.Imaging.Types.Interfaces;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using IImage = Daldarix.Exchange.Imaging.Types.Interfaces.IImage;
using Daldarix.Common.Interfaces.Framework;
namespace Daldarix.Raytrace.Drawing.Viewer.Render
{
    public class ComposedPixelDataList : IComposedPixelDataList
    {
        /// <summary>
        /// This is the only state; every member reads or writes it directly, and nothing here takes
        /// a lock on it.
        /// </summary>
        private readonly List<IComposedPixelData> _canvases;

        public ComposedPixelDataList()
        {
            _canvases = new List<IComposedPixelData>();
        }

        /// <summary>
        /// This is always false, because Add, Insert, Remove, Clear and the indexer setter all
        /// change the backing list.
        /// </summary>
        public bool IsReadOnly { get { return false; } }

        public void Add(IComposedPixelData item)
        {
            _canvases.Add(item);
        }

        public void Clear()
        {
            _canvases.Clear();
        }

        public bool Contains(IComposedPixelData item)
        {
            return _canvases.Contains(item);
        }

        public void CopyTo(IComposedPixelData[] array, int arrayIndex)
        {
            _canvases.CopyTo(array, arrayIndex);
        }

        public int IndexOf(IComposedPixelData item)
        {
            return _canvases.IndexOf(item);
        }

        public void Insert(int index, IComposedPixelData item)
        {
            _canvases.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            _canvases.RemoveAt(index);
        }

        public IComposedPixelData this[int index]
        {
            get { return _canvases[index]; }
            set { _canvases[index] = value; }
        }

        public bool Remove(IComposedPixelData item)
        {
            return _canvases.Remove(item);
        }

        public int Count { get { return _canvases.Count; } }

        IEnumerator<IComposedPixelData> IEnumerable<IComposedPixelData>.GetEnumerator()
        {
            return _canvases.GetEnumerator();
        }

        /// <summary>
        /// A foreach written against the concrete type binds to this public method, so elements
        /// arrive as object; through the generic interface they arrive typed, via the explicit
        /// implementation above.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return _canvases.GetEnumerator();
        }
    }
}
