// Stand-in for Silverlight's System.Windows.Threading.Dispatcher: the one UI thread of the process,
// a dedicated background thread that runs posted work in the order it was posted.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        private static readonly Dispatcher s_main = new Dispatcher();

        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        private Dispatcher()
        {
            _thread = new Thread(Run);
            _thread.IsBackground = true;
            _thread.Name = "UI thread";
            _thread.Start();
        }

        /// <summary>
        /// The one dispatcher; its thread starts on first use.
        /// </summary>
        public static Dispatcher Main
        {
            get { return s_main; }
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == _thread;
        }

        public DispatcherOperation BeginInvoke(Action a)
        {
            _queue.Add(a);
            return new DispatcherOperation();
        }

        public DispatcherOperation BeginInvoke(Delegate d, params object[] args)
        {
            _queue.Add(delegate { d.DynamicInvoke(args); });
            return new DispatcherOperation();
        }

        /// <summary>
        /// Host/test: runs the action on the UI thread and waits for it; its exception is rethrown here.
        /// </summary>
        public void Invoke(Action a)
        {
            Invoke<object>(delegate
            {
                a();
                return null;
            });
        }

        /// <summary>
        /// Host/test: runs the function on the UI thread and returns its result; its exception is rethrown here.
        /// </summary>
        public T Invoke<T>(Func<T> f)
        {
            if (CheckAccess())
            {
                return f();
            }
            T result = default(T);
            ExceptionDispatchInfo error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                _queue.Add(delegate
                {
                    try
                    {
                        result = f();
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (error != null)
            {
                error.Throw();
            }
            return result;
        }

        private void Run()
        {
            foreach (Action work in _queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    Exception shown = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    Console.Error.WriteLine("Unhandled exception: " + shown);
                }
            }
        }
    }

    /// <summary>
    /// Returned by BeginInvoke; carries nothing.
    /// </summary>
    public sealed class DispatcherOperation
    {
    }
}
