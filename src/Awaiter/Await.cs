/*
 * A hand-driven chain of steps. AddAw and AddDx queue closures, and Commit runs the first one.
 * Each step must then call Done to run the next, or Fail to run a named handler and stop the
 * chain. Nothing runs before Commit, and the queue is used front to back.
 */
using System;
using System.Collections.Generic;

namespace Awaiter
{
    public class Await
    {
        private readonly List<Action> _steps = new List<Action>();
        private readonly Dictionary<string, Action<Await>> _handlers = new Dictionary<string, Action<Await>>();
        private bool _aborted;

        public static Await AsyncAw { get { return new Await(); } }

        public Await AddAw<T>(Action<Await, T> fn, T arg)
        {
            _steps.Add(delegate() { fn(this, arg); });
            return this;
        }

        public Await AddAw<T1, T2>(Action<Await, T1, T2> fn, T1 arg1, T2 arg2)
        {
            _steps.Add(delegate() { fn(this, arg1, arg2); });
            return this;
        }

        public Await AddDx(Action<Await> fn)
        {
            // Unlike an AddAw step, an AddDx step calls Done itself after fn returns. If fn also
            // calls Done, two steps advance and one is skipped.
            _steps.Add(delegate() { fn(this); Done(); });
            return this;
        }

        public Await HandleDl(string name, Action<Await> fn)
        {
            _handlers[name] = fn;
            return this;
        }

        public void Commit()
        {
            Done();
        }

        public void Done()
        {
            // Once aborted, the chain stays stopped, and Done on an empty queue does nothing.
            if (_aborted || _steps.Count == 0)
            {
                return;
            }
            Action step = _steps[0];
            _steps.RemoveAt(0);
            step();
        }

        public void Fail(string name)
        {
            if (_handlers.ContainsKey(name))
            {
                _handlers[name](this);
            }
            Abort();
        }

        public void Abort()
        {
            _aborted = true;
        }
    }

    public class Gaw : Await
    {
    }
}
