/*
 * Provides rendezvous slots in which one party waits for a result that another party stores and
 * signals. Each slot pairs a ManualResetEventSlim, created unsignalled, with a result value. Slots
 * are kept in two separate maps, one keyed by a request id and one keyed by the result's type. A
 * slot must be added before Set, SetValue or WaitOne can reach it, and an unknown key is ignored
 * or answered with null or false instead of throwing.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace GalteVan.Core.DataProviders.CQG.Models;

public class ResultObject<T>
{
    public ResultObject()
    {
        WaitHandler = new ManualResetEventSlim(false);
    }

    public ManualResetEventSlim WaitHandler { get; set; }
    public T Result { get; set; }
}

public class ResultObject
{
    public ResultObject()
    {
        WaitHandler = new ManualResetEventSlim(false);
    }

    public ManualResetEventSlim WaitHandler { get; set; }
    public object Result { get; set; }
}

public class ResultDictionary
{
    private readonly Dictionary<uint, object> _dictByRequests = new();
    private readonly Dictionary<Type, object> _dictByTypes = new();

    public void Add<T>() where T : class
    {
        // Dictionary.Add throws ArgumentException if a slot for T already exists; Remove it before
        // adding it again.
        _dictByTypes.Add(typeof(T), new ResultObject<T>());
    }

    public void Add(uint requestId)
    {
        _dictByRequests.Add(requestId, new ResultObject());
    }

    /// <summary>
    /// Wakes waiters on T's slot. The event stays set, so later WaitOne calls return true at once
    /// until the slot is removed.
    /// </summary>
    public void Set<T>() where T : class
    {
        if (!_dictByTypes.TryGetValue(typeof(T), out var obj))
        {
            return;
        }

        if (obj is not ResultObject<T> data)
        {
            return;
        }

        data.WaitHandler.Set();
    }

    public void Set(uint requestId)
    {
        if (!_dictByRequests.TryGetValue(requestId, out var obj))
        {
            return;
        }

        if (obj is not ResultObject data)
        {
            return;
        }

        data.WaitHandler.Set();
    }

    /// <summary>
    /// Stores the value without waking anyone; calling it before Set means a waiter woken by Set
    /// reads the value through GetValue instead of null.
    /// </summary>
    public void SetValue<T>(T value) where T : class
    {
        if (!_dictByTypes.TryGetValue(typeof(T), out var obj))
        {
            return;
        }

        if (obj is not ResultObject<T> data)
        {
            return;
        }

        data.Result = value;
    }

    public void SetValue(uint requestId, object value)
    {
        if (!_dictByRequests.TryGetValue(requestId, out var obj))
        {
            return;
        }

        if (obj is not ResultObject data)
        {
            return;
        }

        data.Result = value;
    }

    /// <summary>
    /// Returns null both for a missing slot and for a slot whose value was never stored.
    /// </summary>
    public T GetValue<T>() where T : class
    {
        if (!_dictByTypes.TryGetValue(typeof(T), out var obj))
        {
            return null;
        }

        if (obj is not ResultObject<T> data)
        {
            return null;
        }

        return data.Result;
    }

    public object GetValue(uint requestId)
    {
        if (!_dictByRequests.TryGetValue(requestId, out var obj))
        {
            return null;
        }

        if (obj is not ResultObject data)
        {
            return null;
        }

        return data.Result;
    }

    public void Remove<T>() where T : class
    {
        _dictByTypes.Remove(typeof(T));
    }

    public void Remove(uint requestId)
    {
        _dictByRequests.Remove(requestId);
    }

    /// <summary>
    /// Returns true only if the slot exists and is signalled within the timeout; a missing slot, a
    /// timeout and a cancellation all give false. A timeout of -1 waits without limit.
    /// </summary>
    public bool WaitOne<T>(int millisecondsTimeout, CancellationToken cancellationToken) where T : class
    {
        try
        {
            if (!_dictByTypes.TryGetValue(typeof(T), out var obj))
            {
                return false;
            }

            if (obj is not ResultObject<T> data)
            {
                return false;
            }

            return data.WaitHandler.Wait(millisecondsTimeout, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    public bool WaitOne(uint requestId, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        try
        {
            if (!_dictByRequests.TryGetValue(requestId, out var obj))
            {
                return false;
            }

            if (obj is not ResultObject data)
            {
                return false;
            }

            return data.WaitHandler.Wait(millisecondsTimeout, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
