using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// Keeps the ids of the connected pipe clients with the time each was first seen. Every five
/// seconds it compares them with the ids the source gives: clients that connected before the
/// tracker started are added, clients gone without a disconnect are dropped, and both are logged.
/// </summary>
internal sealed class ClientTracker : IDisposable
{
    private readonly object trackLock = new object();
    private readonly Dictionary<int, DateTime> tracked = new Dictionary<int, DateTime>();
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
        lock (this.trackLock)
        {
            if (!this.tracked.ContainsKey(clientId))
            {
                this.tracked[clientId] = DateTime.UtcNow;
            }
        }
    }

    public void UntrackClient(int clientId)
    {
        lock (this.trackLock)
        {
            this.tracked.Remove(clientId);
        }
    }

    public void Dispose()
    {
        this.timer?.Dispose();
        this.timer = null;
        lock (this.trackLock)
        {
            this.tracked.Clear();
        }
    }

    private void Reconcile(object state)
    {
        try
        {
            var live = new HashSet<int>(this.clientIds());
            List<int> added;
            List<int> gone;
            lock (this.trackLock)
            {
                added = live.Where(id => !this.tracked.ContainsKey(id)).ToList();
                gone = this.tracked.Keys.Where(id => !live.Contains(id)).ToList();
                foreach (var id in added)
                {
                    this.tracked[id] = DateTime.UtcNow;
                }

                foreach (var id in gone)
                {
                    this.tracked.Remove(id);
                }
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
        catch (Exception ex)
        {
            Logger.Warn("client tracker: " + ex.Message);
        }
    }
}
