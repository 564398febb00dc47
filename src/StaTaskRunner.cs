using System.Threading;

/// <summary>
/// Owns one single-threaded-apartment worker thread, the apartment Office's COM objects expect
/// their callers in. The thread lives from Start to Stop.
/// </summary>
internal sealed class StaTaskRunner
{
    private readonly ManualResetEventSlim stopSignal = new ManualResetEventSlim(false);
    private Thread worker;

    public void Start()
    {
        if (this.worker != null)
        {
            return;
        }

        this.stopSignal.Reset();
        this.worker = new Thread(this.WorkerLoop)
        {
            IsBackground = true,
            Name = "StaTaskRunner"
        };
        this.worker.SetApartmentState(ApartmentState.STA);
        this.worker.Start();
    }

    /// <summary>
    /// Signals the worker and waits up to two seconds for it to end.
    /// </summary>
    public void Stop()
    {
        var thread = this.worker;
        if (thread == null)
        {
            return;
        }

        this.stopSignal.Set();
        thread.Join(2000);
        this.worker = null;
    }

    public bool IsWorkerAlive()
    {
        var thread = this.worker;
        return thread != null && thread.IsAlive;
    }

    private void WorkerLoop()
    {
        this.stopSignal.Wait();
    }
}
