using System.Diagnostics;

namespace ZalriVel.Runtime.Dispatch;

/// <summary>
/// The task scheduler's host stacks: each of the game's task stacks gets a
/// host thread of its own, and only one of them runs at a time. A thread
/// hands the baton to another with an errand - run this work, resume at a
/// setjmp, or the work is done - and parks until the baton comes back, so a
/// longjmp into another task's stack is thrown on that task's own thread.
/// </summary>
public static class TaskStacks
{
    // A stack pointer at or above this is the main stack (region 0); a
    // task's stack below it is named by its upper sixteen bits.
    private const uint MainStackFloor = 0x801F0000;

    private static readonly object _gate = new();
    private static readonly Dictionary<int, Task> _tasks = new();
    /// <summary>
    /// This is the region whose stack holds the baton. It is 0 at start, so the main stack runs
    /// first.
    /// </summary>
    private static int _running;

    private static readonly bool _trace = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GT2_TASK_TRACE"));

    /// <summary>Called while the main stack waits for the baton.</summary>
    public static Action? PumpWhileParked;

    private static readonly TimeSpan PumpEvery = TimeSpan.FromMilliseconds(8);
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan Dawdling = TimeSpan.FromMilliseconds(250);

    // Per thread: each stack keeps its own region and its own waiting tally.
    [ThreadStatic]
    private static int _here;
    [ThreadStatic]
    private static long _waitedTicks;
    [ThreadStatic]
    private static long _waits;
    [ThreadStatic]
    private static long _takes;
    [ThreadStatic]
    private static long _longestTicks;

    private static void Trace(string line) { if (_trace) Console.Error.WriteLine(line); }

    /// <summary>
    /// _here is set only by Run, so the main thread, and any host thread not started here, counts
    /// as region 0.
    /// </summary>
    public static int Here => _here;

    /// <summary>
    /// The unsigned shift keeps the top bit from sign-extending: sp 0x801E8000 gives region 0x801E,
    /// while 0x801F0000 and above give 0.
    /// </summary>
    public static int RegionOf(uint sp) => sp < MainStackFloor ? (int)sp >>> 16 : 0;
    public static bool IsElsewhere(uint sp) => RegionOf(sp) != _here;

    /// <summary>
    /// Runs <paramref name="work"/> on the stack of <paramref name="region"/>,
    /// starting that stack's thread the first time, and parks until it is
    /// done.
    /// </summary>
    public static void Start(int region, Action work)
    {
        Task task;
        lock (_gate)
        {
            // The caller's own region is marked claimed, so no thread is ever started for a stack
            // that already has one.
            Ensure(_here).Claimed = true;
            task = Ensure(region);
            if (!task.Claimed)
            {
                task.Claimed = true;
                // A region gets its thread at most once, with a 16 MB host stack, and that thread
                // serves every later errand for it.
                new Thread(() => Run(region), 16 * 1024 * 1024)
                { IsBackground = true, Name = $"gt2 task 0x{region:X4}" }.Start();
            }
        }
        // The errand names the caller's region, so the finished work hands the baton back there
        // while Park waits for it.
        HandOver(task, new RunThis(work, _here));
        Park();
    }

    /// <summary>
    /// Hands the baton to the stack of <paramref name="region"/> to resume at
    /// <paramref name="resumeAt"/>, and parks.
    /// </summary>
    public static void SwitchTo(int region, uint env, uint resumeAt)
    {
        Task task;
        lock (_gate)
            if (!_tasks.TryGetValue(region, out task!))
                throw new InvalidOperationException($"longjmp to 0x{env:X8} wants stack 0x{region:X4}, which no task is running");
        HandOver(task, new ResumeThere(env, resumeAt));
        Park();
    }

    private static void Run(int region)
    {
        _here = region;
        while (true)
        {
            switch (TakeBaton())
            {
                case RunThis run:
                    // Remembering the caller lets a later stray errand be passed back to whoever
                    // last started this stack.
                    Remember(region, run.ReturnsTo);
                    Carry(run);
                    break;
                case ResumeThere resume:
                    // The setjmp frame ended with the finished work, so the baton is handed back
                    // rather than held.
                    Trace($"[task] 0x{region:X4} was asked to resume 0x{resume.Env:X8}" + " but had already run to the end");
                    HandOver(Owner(LastCaller(region)), new HandedBack());
                    break;
                case HandedBack:
                    Trace($"[task] 0x{region:X4} was handed the baton with nothing to do");
                    HandOver(Owner(LastCaller(region)), new HandedBack());
                    break;
            }
        }
    }

    /// <summary>
    /// These tallies are per thread, so each one reads only the calling stack's own waiting.
    /// </summary>
    public static TimeSpan Waited => TimeSpan.FromTicks(_waitedTicks);
    public static long Waits => _waits;
    public static long Takes => _takes;

    /// <summary>
    /// Reading resets the longest wait, so each call reports the longest since the previous call.
    /// </summary>
    public static TimeSpan TakeLongest()
    {
        var longest = TimeSpan.FromTicks(_longestTicks);
        _longestTicks = 0;
        return longest;
    }

    private static Errand TakeBaton()
    {
        var waited = TimeSpan.Zero;
        bool complained = false, noted = false;
        _takes++;
        while (true)
        {
            long ticks;
            lock (_gate)
            {
                var mine = Ensure(_here);
                // An errand counts only while the baton is this stack's. This check also runs
                // before waiting, since the pulse may have come before this thread began to wait.
                if (_running == _here && mine.Inbox.Count > 0) return mine.Inbox.Dequeue();
                long started = Stopwatch.GetTimestamp();
                // Waiting in 8 ms slices lets the main stack pump the host between them even when
                // no pulse comes.
                Monitor.Wait(_gate, PumpEvery);
                // This converts Stopwatch ticks to 100 ns TimeSpan ticks.
                ticks = (Stopwatch.GetTimestamp() - started) * TimeSpan.TicksPerSecond / Stopwatch.Frequency;
                _waitedTicks += ticks;
                _waits++;
                if (_running == _here && mine.Inbox.Count > 0) return mine.Inbox.Dequeue();
            }
            // This runs outside the lock, so the pump never runs while holding _gate.
            if (_here == 0) PumpWhileParked?.Invoke();
            waited += TimeSpan.FromTicks(ticks);
            if (waited.Ticks > _longestTicks) _longestTicks = waited.Ticks;
            // Each notice prints once per TakeBaton: a note after 250 ms and a complaint after 3
            // s. The wait itself never times out.
            if (!noted && waited >= Dawdling)
            {
                noted = true;
                int holder, queued;
                lock (_gate)
                {
                    holder = _running;
                    queued = _tasks.TryGetValue(holder, out var held) ? held.Inbox.Count : -1;
                }
                Console.Error.WriteLine($"[task] stack 0x{_here:X4} has waited {waited.TotalMilliseconds:F0}ms for the baton;" +
                    $" stack 0x{holder:X4} holds it with {queued} errand(s) queued");
            }
            if (!complained && waited >= Patience)
            {
                complained = true;
                int holder;
                lock (_gate) holder = _running;
                Console.Error.WriteLine($"[task] stack 0x{_here:X4} has waited {waited.TotalSeconds:F1}s for the baton" +
                    $"; stack 0x{holder:X4} is holding it and has not passed it on");
            }
        }
    }

    private static void HandOver(Task to, Errand errand)
    {
        lock (_gate)
        {
            // Queueing the errand and moving _running happen under one lock, so a waiter never
            // sees the baton without its errand.
            to.Inbox.Enqueue(errand);
            _running = to.Region;
            // PulseAll wakes every parked stack. Each one rechecks, and only the new holder goes
            // on.
            Monitor.PulseAll(_gate);
        }
        Trace($"[task] 0x{_here:X4} -> 0x{to.Region:X4} ({errand})");
    }

    private static void Park()
    {
        while (true)
        {
            switch (TakeBaton())
            {
                case HandedBack:
                    Trace($"[task] 0x{_here:X4} awake, carrying on where it parked");
                    return;
                // Work can be sent to a parked stack. It runs here, nested above the parked frame,
                // and then Park goes back to waiting.
                case RunThis run:
                    Carry(run);
                    break;
                case ResumeThere resume:
                    Trace($"[task] 0x{_here:X4} awake, unwinding to 0x{resume.Address:X8} (setjmp depth {Dispatcher.Depths(resume.Env).Item1}, now {Dispatcher.CurrentDepth})");
                    // This is thrown on this stack's own thread, so it unwinds toward the setjmp
                    // that ran here.
                    throw new LongJmpSignal(resume.Address, resume.Env, Dispatcher.CurrentDepth);
            }
        }
    }

    private static void Carry(RunThis job)
    {
        // The baton goes back in finally, so the caller's Park returns even when the work throws.
        try { job.Work(); }
        finally { HandOver(Owner(job.ReturnsTo), new HandedBack()); }
    }

    /// <summary>
    /// Callers must hold _gate.
    /// </summary>
    private static Task Ensure(int region)
    {
        if (!_tasks.TryGetValue(region, out var task))
            _tasks[region] = task = new Task { Region = region };
        return task;
    }

    private static Task Owner(int region)
    {
        lock (_gate) return Ensure(region);
    }

    private static void Remember(int region, int caller)
    {
        lock (_gate) Ensure(region).ReturnsTo = caller;
    }

    private static int LastCaller(int region)
    {
        lock (_gate) return Ensure(region).ReturnsTo;
    }

    private abstract record Errand;

    private sealed record RunThis(Action Work, int ReturnsTo) : Errand
    {
        public override string ToString() => "start";
    }

    private sealed record ResumeThere(uint Env, uint Address) : Errand
    {
        public override string ToString() => $"resume 0x{Address:X8}";
    }

    private sealed record HandedBack : Errand
    {
        public override string ToString() => "work done";
    }

    private sealed class Task
    {
        /// <summary>
        /// This is set once a thread serves this region, or when the region is a caller's own
        /// stack.
        /// </summary>
        public bool Claimed;
        public int ReturnsTo;
        public int Region;
        public readonly Queue<Errand> Inbox = new();
    }
}
