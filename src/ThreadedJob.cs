using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>
/// Work done off the main thread. Start runs ThreadFunction on a background thread; Update, polled
/// from the main thread, answers false until that is done, then runs OnFinished on the main thread
/// and answers true.
/// </summary>
public class ThreadedJob
{
    private static readonly List<ThreadedJob> running = new List<ThreadedJob>();

    public string tagName;
    private volatile bool isDone;
    private volatile bool isAborted;
    private Thread thread;

    public void Start()
    {
        lock (running)
        {
            running.Add(this);
        }
        thread = new Thread(Run);
        thread.IsBackground = true;
        thread.Name = tagName ?? GetType().Name;
        thread.Start();
    }

    public bool Update()
    {
        if (!isDone)
        {
            return false;
        }
        lock (running)
        {
            running.Remove(this);
        }
        if (!isAborted)
        {
            OnFinished();
        }
        return true;
    }

    /// <summary>
    /// Used when the scene is left or the game quits: jobs still running finish their thread work
    /// before this returns, so none reads the next scene's game, and their OnFinished never runs.
    /// </summary>
    public static void AbortAll()
    {
        lock (running)
        {
            foreach (ThreadedJob job in running)
            {
                job.isAborted = true;
            }
            foreach (ThreadedJob job in running)
            {
                job.thread.Join();
            }
            running.Clear();
        }
    }

    protected virtual void ThreadFunction()
    {
    }

    protected virtual void OnFinished()
    {
    }

    private void Run()
    {
        // An exception must not take the program down from a worker thread: it is logged, and the
        // job counts as done.
        try
        {
            if (!isAborted)
            {
                ThreadFunction();
            }
        }
        catch (System.Exception e)
        {
            Debug.LogException(e);
        }
        isDone = true;
    }
}
