using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// Keeps the ids of the connected pipe clients. Every five seconds it compares them with the ids
/// the source gives: clients that connected before the tracker started are added, clients gone
/// without a disconnect are dropped, and both are logged.
/// </summary>
internal sealed class ClientTracker : IDisposable
{
    private readonly HashSet<int> tracked = new HashSet<int>();
    private Func<IEnumerable<int>> clientIds;
    private Timer timer;

    public void Start(Func<IEnumerable<int>> clientIds)
    {
        this.clientIds = clientIds;
        this.Reconcile(null);
        this.timer = new Timer(this.Reconcile, null, 5000, 5000);
    }

    public void TrackClient(int clientId)
    {
        lock (this.tracked)
        {
            this.tracked.Add(clientId);
        }
    }

    public void UntrackClient(int clientId)
    {
        lock (this.tracked)
        {
            this.tracked.Remove(clientId);
        }
    }

    public void Dispose()
    {
        this.timer?.Dispose();
    }

    private void Reconcile(object state)
    {
        var live = new HashSet<int>(this.clientIds());
        List<int> added;
        List<int> gone;
        lock (this.tracked)
        {
            added = live.Where(id => !this.tracked.Contains(id)).ToList();
            gone = this.tracked.Where(id => !live.Contains(id)).ToList();
            this.tracked.UnionWith(added);
            this.tracked.ExceptWith(gone);
        }

        foreach (var id in added)
        {
            Logger.Info(string.Format("client tracker: client {0} tracked", id));
        }

        foreach (var id in gone)
        {
            Logger.Info(string.Format("client tracker: client {0} no longer connected", id));
        }
    }
}
