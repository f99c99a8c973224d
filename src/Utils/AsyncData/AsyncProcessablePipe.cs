using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;

namespace RfidStation.Utils.AsyncData
{
    /// <summary>
    /// Thrown by the bounded pipe constructors when the limit is zero or negative.
    /// </summary>
    class NoSenseZeroBufferError : Exception
    {
        public override string Message
        {
            get
            {
                return "NoSenseCreateError: buffer No Sense with Negative or Zero length";
            }
        }
    }

    /// <summary>
    /// Provide asynchronous data exchange (pipe) between any thread: пайп с поддержкой обратной проверки обработки элемента
    /// </summary>
    /// <typeparam name="PipeType">Any type for data passing</typeparam>
    public class AsyncProcessablePipe<PipeType> : IEnumerable<PipeType>
    {
        /// <summary>
        /// Works like AsyncPipe but also counts items that were popped and not yet reported as
        /// processed. DataProcessed is signalled only while that count is zero.
        /// </summary>
        private Queue<PipeType> Data = new Queue<PipeType>();
        ManualResetEvent DataPresent = new ManualResetEvent(false);
        ManualResetEvent DataClear = new ManualResetEvent(true);

        ManualResetEvent DataProcessed = new ManualResetEvent(true);
        private int ProcessCount = 0;
        /// <summary>
        /// Must be assigned under lock(Data) so the count and DataProcessed change together.
        /// </summary>
        private int waitProcessItems
        {
            get
            {
                return ProcessCount;
            }
            set
            {
                ProcessCount = value;
                if (ProcessCount == 0)
                    DataProcessed.Set();
                else
                    DataProcessed.Reset();
            }
        }

        /// <summary>
        /// -1 with Overflow false means the queue has no limit.
        /// </summary>
        private int MaxQueueLength = -1;
        private bool Overflow;

        /// <summary>
        /// Create asynchronous data exchange pipe (async pipe)
        /// </summary>
        public AsyncProcessablePipe()
        {
            MaxQueueLength = -1;
            Overflow = false;
        }
        /// <summary>
        /// Create an asynchronous data exchange pipe (asynchronous pipe) with a queue limit. When you exceed the limit, the oldest items fall away.
        /// </summary>
        /// <param name="MaxLength">Item queue length</param>
        public AsyncProcessablePipe(int MaxLength)
        {
            if (MaxLength <= 0)
                throw new NoSenseZeroBufferError();

            Overflow = true;
            MaxQueueLength = MaxLength;
        }

        private void SetHasData()
        {
            DataPresent.Set();
            DataClear.Reset();
            // A push resets DataProcessed, so WaitForProcessed blocks until the count next drops
            // to zero.
            DataProcessed.Reset();
        }

        private void SetNoData()
        {
            DataPresent.Reset();
            DataClear.Set();
        }

        /// <summary>
        /// Add a single element to the pipe for asynchronous exchange
        /// </summary>
        /// <param name="pipe">Async pipe object</param>
        /// <param name="element">Element to send</param>
        /// <returns>Returns itself (async pipe object)</returns>
        public static AsyncProcessablePipe<PipeType> operator +(AsyncProcessablePipe<PipeType> pipe, PipeType element)
        {
            pipe.Push(element);
            return pipe;
        }
        /// <summary>
        /// Add array to pipe for asynchronous exchange
        /// </summary>
        /// <param name="pipe">Async pipe object</param>
        /// <param name="elements">Array to send</param>
        /// <returns>Returns itself (async pipe object)</returns>
        public static AsyncProcessablePipe<PipeType> operator +(AsyncProcessablePipe<PipeType> pipe, IEnumerable<PipeType> elements)
        {
            pipe.PushArray(elements);
            return pipe;
        }

        /// <summary>
        /// Clearing pipe queue.
        /// </summary>
        public void Clear()
        {
            lock (Data)
                if (Data.Count > 0)
                {
                    Data.Clear();
                    SetNoData();
                }
        }

        /// <summary>
        /// Putting elements in the data exchange pipe.
        /// </summary>
        /// <param name="element">Сообщение</param>
        public void Push(PipeType element)
        {
            // Null elements are ignored here, though PushArray enqueues them.
            if (element == null)
                return;
            lock (Data)
            {
                // The oldest item is dropped first, so the queue never exceeds MaxQueueLength.
                if (Overflow && Data.Count >= MaxQueueLength)
                    Data.Dequeue();
                Data.Enqueue(element);
                SetHasData();
            }
        }

        /// <summary>
        /// Putting array elements in the data exchange pipe.
        /// </summary>
        /// <param name="elements">Array of elements to exchange</param>
        public void PushArray(IEnumerable<PipeType> elements)
        {
            // elements is enumerated twice, once for this emptiness check and again under the
            // lock, so it must be re-enumerable.
            if (!elements.GetEnumerator().MoveNext())
                return;
            lock (Data)
            {
                bool hasData = false;
                foreach (PipeType element in elements)
                {
                    hasData = true;
                    if (Overflow && Data.Count >= MaxQueueLength)
                        Data.Dequeue();
                    Data.Enqueue(element);
                }
                if (hasData)
                    SetHasData();
            }
        }

        /// <summary>
        /// Pull the first item from the pipe queue (break execution of the thread until the first element appears or if the stream is destroyed - throws an exception ThreadInterruptedException)
        /// </summary>
        /// <returns>Item from the pipe</returns>
        public PipeType Pop()
        {
            while (true)
            {
                // Several consumers can wake on one signal. The loop retries when another consumer
                // took the last item first.
                DataPresent.WaitOne(); //=================Тут ThreadInterruptedException если отменили поток
                lock (Data)
                {
                    if (Data.Count > 0)
                    {
                        // Each popped item stays counted until ProcessedOne is called for it.
                        waitProcessItems++;
                        PipeType temp = Data.Dequeue();
                        if (Data.Count == 0)
                            SetNoData();
                        return temp;
                    }
                }
            }
        }

        /// <summary>
        /// Pull out all items from the pipe queue (break the execution of the thread until the first element appears, erases the queue)
        /// </summary>
        /// <returns>Array of elements of the queue</returns>
        public PipeType[] PopAll()
        {
            while (true)
            {
                DataPresent.WaitOne();
                lock (Data)
                {
                    if (Data.Count > 0)
                    {
                    
                        SetNoData();
                        PipeType[] retvals = Data.ToArray();
                        Data.Clear();
                        waitProcessItems += retvals.Length;
                        return retvals;
                    }
                }
            }
        }

        /// <summary>
        /// Pull all elements from the queue of the pipe, if there is no data - return an empty array
        /// </summary>
        /// <returns>Array of items in the queue of the pipe, can be empty if no elements in the queue</returns>
        public PipeType[] TryPopAll()
        {
            lock (Data)
            {
                // Signals no data even when the queue was already empty.
                SetNoData();
                PipeType[] retvals = Data.ToArray();
                Data.Clear();
                waitProcessItems += retvals.Length;
                return retvals;
            }
        }

        /// <summary>
        /// Pull all the elements of the queue pipe leaving the contents of the queue intact.
        /// </summary>
        /// <returns>Array of items in the queue of the pipe, can be empty if no elements in the queue</returns>
        public PipeType[] ToArray()
        {
            lock (Data)
            {
                return Data.ToArray();
            }
        }

        /// <summary>
        /// Call exactly once per popped item. Extra calls push the count below zero, and
        /// DataProcessed then stays reset until ProcessedAll.
        /// </summary>
        public void ProcessedOne()
        {
            lock (Data)
            {
                waitProcessItems--;
            }
        }

        public void ProcessedAll()
        {
            lock (Data)
            {
                waitProcessItems = 0;
            }
        }

        public void WaitForClear()
        {
            DataClear.WaitOne();
        }


        public void WaitForProcessed()
        {
            DataProcessed.WaitOne();
        }
        /// <summary>
        /// Pipe queue length (amount of data waiting for processing)
        /// </summary>
        public int Count
        {
            get
            {
                lock (Data)
                    return Data.Count;
            }
        }

        public IEnumerator<PipeType> GetEnumerator()
        {
            return new _enumerate(this);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Endless enumerator: MoveNext blocks and never returns false, so a foreach ends only
        /// through break or an exception. Moving on reports the previous item as processed. The
        /// current item stays counted until the next MoveNext or ProcessedAll, including after a
        /// break, because Dispose does nothing.
        /// </summary>
        class _enumerate : IEnumerator<PipeType>
        {
            private AsyncProcessablePipe<PipeType> _items;
            public _enumerate(AsyncProcessablePipe<PipeType> pipe)
            {
                _items = pipe;
            }



            private PipeType current;
            public PipeType Current
            {
                get { return current; }
            }

            #region IDisposable Members

            public void Dispose()
            {
                
            }

            #endregion
            object System.Collections.IEnumerator.Current
            {
                get { return current; }
            }
            bool HasCurrent = false;
            public bool MoveNext()
            {
                
                
                if (HasCurrent)
                    _items.ProcessedOne();
                HasCurrent = true;
                current = _items.Pop();
                return true;
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }
        }
    }
}
