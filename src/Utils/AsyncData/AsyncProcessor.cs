using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;

namespace RfidStation.Utils.AsyncData
{
    /// <summary>
    /// Provide asynchronous data exchange (pipe) between any thread: пайп
    /// </summary>
    /// <typeparam name="PipeType">Any type for data passing</typeparam>
    public class AsyncPipe<PipeType> : IEnumerable<PipeType>
    {
        /// <summary>
        /// A blocking FIFO shared between threads, with an optional limit that drops the oldest
        /// items. There is no tracking of processed items.
        /// </summary>
        private Queue<PipeType> Data = new Queue<PipeType>();
        ManualResetEvent DataPresent = new ManualResetEvent(false);
        ManualResetEvent DataClear = new ManualResetEvent(true);
        private int MaxQueueLength = -1;
        private bool Overflow;

        /// <summary>
        /// Create asynchronous data exchange pipe (async pipe)
        /// </summary>
        public AsyncPipe()
        {
            MaxQueueLength = -1;
            Overflow = false;
        }
        /// <summary>
        /// Create an asynchronous data exchange pipe (asynchronous pipe) with a queue limit. When you exceed the limit, the oldest items fall away.
        /// </summary>
        /// <param name="MaxLength">Item queue length</param>
        public AsyncPipe(int MaxLength)
        {
            if (MaxLength <= 0)
                throw new NoSenseZeroBufferError();

            Overflow = true;
            MaxQueueLength = MaxLength;
        }

        /// <summary>
        /// DataClear is signalled once consumers have taken every item, not once they have finished
        /// with them.
        /// </summary>
        private void SetHasData()
        {
            DataPresent.Set();
            DataClear.Reset();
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
        public static AsyncPipe<PipeType> operator +(AsyncPipe<PipeType> pipe, PipeType element)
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
        public static AsyncPipe<PipeType> operator +(AsyncPipe<PipeType> pipe, IEnumerable<PipeType> elements)
        {
            pipe.PushArray(elements);
            return pipe;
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
        /// To wait until the turn of the incoming data, can take very little time if the data has already been received
        /// </summary>
        public void WaitForData()
        {
            // Does not take an item, so another consumer may still empty the queue before this
            // caller pops.
            DataPresent.WaitOne();
        }

        public void WaitForClear()
        {
            DataClear.WaitOne();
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

        class _enumerate : IEnumerator<PipeType>
        {
            private AsyncPipe<PipeType> _items;
            public _enumerate(AsyncPipe<PipeType> pipe)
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
            /// <summary>
            /// Never returns false, so a foreach over the pipe blocks for good. It leaves only
            /// through break or an exception, such as ThreadInterruptedException raised inside Pop.
            /// </summary>
            public bool MoveNext()
            {
                current = _items.Pop();
                return true;
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }
        }
    }
    
    /// <summary>
    /// Processor wich working with async pipe elements
    /// </summary>
    /// <typeparam name="PipeType"></typeparam>
    public class AsyncProcessor<PipeType>
    {
        /// <summary>
        /// Called once for each element, on one of the worker threads.
        /// </summary>
        public delegate void Drop(PipeType el);

        private int waittime;

        private Drop Proc;
        public readonly AsyncPipe<PipeType> pipe = new AsyncPipe<PipeType>();


        private List<Thread> threads = new List<Thread>();


        /// <summary>
        /// Starts signalled, so workers run until PauseWhenCan is called.
        /// </summary>
        ManualResetEvent IsNoPauseAll = new ManualResetEvent(true);

        /// <summary>
        /// Create asunc processor for working with pipe elements.
        /// </summary>
        /// <param name="OnProc">Method that will process a service implementing a single element.</param>
        /// <param name="Threads">Количество потоков.</param>
        /// <param name="SleepPeriod">Количество времени сна между обработкой данных (для исключения "залипания" потоков)</param>


        public AsyncProcessor(Drop OnProc, int Threads, int SleepPeriod)
        {
            Proc = OnProc;
            waittime = SleepPeriod;
            PrepareThreads(Threads, new ThreadStart(DoProcDrop));
        }

        /// <summary>
        /// A worker pauses only after finishing its current element, before it takes the next one.
        /// </summary>
        public void PauseWhenCan()
        {
            IsNoPauseAll.Reset();
        }

        public void ResumeAll()
        {
            IsNoPauseAll.Set();
        }

        public void ForceStopClear()
        {
            foreach (Thread t in threads)
            {
                try
                {
                    t.Abort();
                }
                catch
                {
                }
            }
            // Drops queued elements that no worker has taken yet.
            pipe.TryPopAll();
        }

        void PrepareThreads(int Threads, ThreadStart Proc)
        {
            // ToString on a delegate gives its type name, so every processor's threads share the
            // same name prefix.
            String name = "AsyncProcessor(" + Proc.ToString() + ")<" + typeof(PipeType).ToString() + "> №";
            for (int i = 0; i < Threads; i++)
            {
                // Background threads do not keep the process alive on exit.
                Thread temp = new Thread(Proc) { Name = name + i.ToString(), IsBackground = true };
                temp.Start();
                threads.Add(temp);
            }

        }

        void DoProcDrop()
        {
            // All workers read the same pipe, so each element is handled by exactly one worker.
            foreach (PipeType incom in pipe)
            {
                // Exceptions from Proc are not caught here. Left unhandled on a worker thread, one
                // ends the process.
                Proc(incom);
                IsNoPauseAll.WaitOne();
                // The sleep is per worker and applies after every element, even when more are
                // queued.
                Thread.Sleep(waittime);
            }
        }
    }

}
