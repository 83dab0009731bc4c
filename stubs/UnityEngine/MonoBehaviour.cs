// Stand-in for UnityEngine's Behaviour, MonoBehaviour and coroutines (the real engine cannot be had here):
// the messages Awake, Start, Update and OnDestroy are found by reflection (public or private); EngineLoop
// calls Update on active and enabled behaviours and steps coroutines once a frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> s_messages = new ConcurrentDictionary<(Type, string), MethodInfo>();

        internal bool _started;

        /// <summary>Runs the routine up to its first yield now, then EngineLoop steps it once a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var c = new Coroutine(this, routine);
            EngineLoop.s_coroutines.Add(c);
            c.Step();
            return c;
        }

        /// <summary>Calls the parameterless instance method with this name, if the behaviour has one; logs what it throws.</summary>
        internal void Send(string message)
        {
            MethodInfo m = s_messages.GetOrAdd((GetType(), message), key => Find(key.Item1, key.Item2));
            if (m == null) return;
            try
            {
                if (m.Invoke(this, null) is IEnumerator routine) StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                EngineLoop.LogException(message + " of " + GetType().Name, e.InnerException ?? e);
            }
        }

        static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    /// <summary>
    /// A running routine. A yielded null (or any other value) waits a frame, WaitForSeconds waits scaled time,
    /// an IEnumerator runs nested, a Coroutine waits for that one to finish. It stops when its behaviour is
    /// destroyed or its GameObject goes inactive.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        double _resumeAt;
        int _frame;
        Coroutine _waitFor;
        internal bool _done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        internal bool OwnerGone => _owner == null || !_owner.gameObject.activeInHierarchy;

        internal bool Ready => Time.frameCount > _frame && EngineLoop.s_time >= _resumeAt && (_waitFor == null || _waitFor._done);

        internal void Step()
        {
            while (_stack.Count > 0)
            {
                IEnumerator e = _stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex)
                {
                    EngineLoop.LogException("coroutine of " + _owner.GetType().Name, ex);
                    break;
                }
                if (!more)
                {
                    _stack.Pop();
                    continue;
                }
                object y = e.Current;
                if (y is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }
                _frame = Time.frameCount;
                _resumeAt = y is WaitForSeconds w ? EngineLoop.s_time + w._seconds : 0d;
                _waitFor = y as Coroutine;
                return;
            }
            _done = true;
        }
    }
}
