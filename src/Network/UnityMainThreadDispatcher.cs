using System;
using System.Collections.Generic;
using UnityEngine;

namespace FFSPeak.Network;

/// <summary>
/// Collects work and runs it on the main thread inside Update. Critical actions go into an uncapped
/// queue that logs a throttled warning once it holds more than 100 entries. Discardable actions and
/// IExecutable objects go into separate queues capped at 200, which drop their oldest entry to make
/// room. Each frame, Update swaps every pending queue with its processing partner under that
/// queue's lock, then drains the processing queues outside the lock. Update also adds up how long
/// each frame's drains take and logs the mean about every 30 seconds.
/// </summary>
public class UnityMainThreadDispatcher : Singleton<UnityMainThreadDispatcher>
{
    // Double-buffered queues for zero-GC processing
    private Queue<System.Action> _criticalPending = new Queue<System.Action>();
    private Queue<System.Action> _criticalProcessing = new Queue<System.Action>();
    private Queue<System.Action> _discardablePending = new Queue<System.Action>();
    private Queue<System.Action> _discardableProcessing = new Queue<System.Action>();
    
    // IExecutable queues
    private Queue<IExecutable> _discardableExecutablePending = new Queue<IExecutable>();
    private Queue<IExecutable> _discardableExecutableProcessing = new Queue<IExecutable>();
    
    // Configurable parameters for logs and limits
    private int queueSizeWarningThreshold = 100;
    /// <summary>
    /// Each discardable queue checks this cap on its own; enqueueing at the cap drops the oldest
    /// entry, never the new one.
    /// </summary>
    private int maxDiscardableQueueSize = 200;
    private float warningLogInterval = 5f;
    private float lastWarningLogTime;
    /// <summary>
    /// queueLock guards only the critical pair and discardableQueueLock guards both discardable
    /// pairs, so critical producers never wait on discardable ones.
    /// </summary>
    private readonly object queueLock = new object();
    private readonly object discardableQueueLock = new object();
    
    // Performance logging
    private float totalProcessingTime;
    private int processingFrameCount;
    private float perfLogInterval = 30f;
    private float lastPerfLogTime;
    
    public void Enqueue(System.Action action)
    {
        lock (queueLock)
        {
            // No cap applies here: critical work is never dropped, only reported through the
            // warning below.
            _criticalPending.Enqueue(action);
            
            if (_criticalPending.Count > queueSizeWarningThreshold)
            {
                var now = Time.time;
            
                // A queue that stays above 100 logs at most once per 5 seconds of Time.time, not
                // once per enqueue.
                if (now - lastWarningLogTime >= warningLogInterval)
                {

                    Plugin.Logger.LogWarning($"UnityMainThreadDispatcher queue backed up: {_criticalPending.Count} critical pending");
                    lastWarningLogTime = now;
                }
            }
        }
    }
    
    public int CriticalPendingCount
    {
        get { lock (queueLock) return _criticalPending.Count; }
    }
    
    public int CriticalProcessingCount
    {
        get { lock (queueLock) return _criticalProcessing.Count; }
    }
    
    public int DiscardablePendingCount
    {
        get { lock (discardableQueueLock) return _discardablePending.Count; }
    }
    
    public int DiscardableProcessingCount
    {
        get { lock (discardableQueueLock) return _discardableProcessing.Count; }
    }

    public void EnqueueDiscardable(System.Action action)
    {
        lock (discardableQueueLock)
        {
            // Drops oldest entries until there is room, so with 200 pending, one is dropped and
            // the count stays at 200.
            while (_discardablePending.Count >= maxDiscardableQueueSize)
            {
                _discardablePending.Dequeue();
            }
            _discardablePending.Enqueue(action);
        }
    }

    public void EnqueueDiscardable(IExecutable executable)
    {
        lock (discardableQueueLock)
        {
            // Counted apart from the action queue, so up to 200 actions and 200 executables can be
            // pending at the same time.
            while (_discardableExecutablePending.Count >= maxDiscardableQueueSize)
            {
                _discardableExecutablePending.Dequeue();
            }
            _discardableExecutablePending.Enqueue(executable);
        }
    }

    /// <summary>
    /// Processes queued actions on the main thread and logs mean processing time every 30 seconds
    /// </summary>
    protected void Update()
    {
        var critical_processingStartTime = Time.realtimeSinceStartup;

        lock (queueLock)
        {
            // The lock is held only for the swap, so producers are not blocked while work runs;
            // anything enqueued during the drain, including by a running action, lands in the new
            // pending queue and runs next frame.
            var temp = _criticalProcessing;
            _criticalProcessing = _criticalPending;
            _criticalPending = temp;
        }
        
        while (_criticalProcessing.Count > 0)
        {
            // Null entries are skipped instead of throwing.
            var criticalAction = _criticalProcessing.Dequeue();
            try
            {
                criticalAction?.Invoke();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"UnityMainThreadDispatcher critical action threw: {e}");
            }
        }

        lock (discardableQueueLock)
        {
            // Handle Action queues
            var tempAction = _discardableProcessing;
            _discardableProcessing = _discardablePending;
            _discardablePending = tempAction;
            
            // Handle IExecutable queues
            var tempExecutable = _discardableExecutableProcessing;
            _discardableExecutableProcessing = _discardableExecutablePending;
            _discardableExecutablePending = tempExecutable;
        }
        
        // Discardable actions run only after every critical action, and executables run after
        // them.
        while (_discardableProcessing.Count > 0)
        {
            _discardableProcessing.Dequeue()?.Invoke();
        }
        
        while (_discardableExecutableProcessing.Count > 0)
        {
            _discardableExecutableProcessing.Dequeue()?.Execute();
        }

        // The measured span covers all three drains, not only critical work, and is converted to
        // milliseconds.
        var critical_processing_time = (Time.realtimeSinceStartup - critical_processingStartTime) * 1000f;

        // Performance monitoring - accumulate processing time for mean calculation
        totalProcessingTime += critical_processing_time;
        processingFrameCount++;
        
        // Log mean processing time every 30 seconds
        var currentTime = Time.time;
        // lastPerfLogTime starts at 0, so the first log comes once Time.time reaches 30; for
        // example, 1800 frames totalling 900 ms log 0.500ms.
        if (currentTime - lastPerfLogTime >= perfLogInterval && processingFrameCount > 0)
        {
            float meanProcessingTime = totalProcessingTime / processingFrameCount;
            Plugin.Logger.LogInfo($"UnityMainThreadDispatcher - Mean processing time: {meanProcessingTime:F3}ms per frame (samples: {processingFrameCount})");
            
            // Reset for next period
            totalProcessingTime = 0f;
            processingFrameCount = 0;
            lastPerfLogTime = currentTime;
        }
    }
}
