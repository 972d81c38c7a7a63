// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Phantom.Core;

namespace Phantom.Utils
{
    /// <summary>
    /// Runs work on a worker thread. When the work is done its callback is run on the main thread,
    /// from Update, once this component has been added to the game; while it has no parent there is
    /// no main loop to return to, so the callback then runs on the worker thread right after the work.
    /// </summary>
    public class Asynchrony : Component
    {
        public static Asynchrony Instance { get; } = new Asynchrony();

        private ConcurrentQueue<Action> finished = new ConcurrentQueue<Action>();

        private Asynchrony()
        {
        }

        /// <summary>
        /// Prepares a job; nothing runs until its Start is called.
        /// </summary>
        public Job Create(Action work, Action callback)
        {
            return new Job(this, work, callback);
        }

        public override void Update(float elapsed)
        {
            Action callback;
            while (finished.TryDequeue(out callback))
                callback();
            base.Update(elapsed);
        }

        public class Job
        {
            private Asynchrony owner;
            private Action work;
            private Action callback;

            internal Job(Asynchrony owner, Action work, Action callback)
            {
                this.owner = owner;
                this.work = work;
                this.callback = callback;
            }

            public void Start()
            {
                Thread thread = new Thread(Run);
                thread.IsBackground = true;
                thread.Start();
            }

            private void Run()
            {
                work();
                if (callback == null)
                    return;
                if (owner.Parent == null)
                    callback();
                else
                    owner.finished.Enqueue(callback);
            }
        }
    }
}
