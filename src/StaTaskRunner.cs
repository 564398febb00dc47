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
        this.worker = new Thread(this.stopSignal.Wait)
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
        this.stopSignal.Set();
        this.worker.Join(2000);
    }

    public bool IsWorkerAlive()
    {
        return this.worker.IsAlive;
    }
}
