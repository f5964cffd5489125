/*
 * Runs four background loops. Three pull configuration, scans and tickets from a Server, and one
 * pushes scans to it. Each loop records whether its last pass succeeded in its own flag, and
 * IsOnline is true only when all four flags are true. After every pass, a loop calls OnSynced,
 * which stamps and stores Server.LastSynced only while IsOnline holds. A loop keeps running while
 * its thread field is non-null. Stop clears those fields and keeps signalling CanPull and CanPush
 * so sleeping workers wake, see the null and exit. Failures go through HandleError, which keeps
 * timeouts and 401 responses from reaching SyncError.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Prirenix.Core
{
  public class Syncer
  {
    public Operation Operation { get; set; }
    public Server Server { get; set; }

    public bool ConfigurationOK { get; protected set; }
    public bool ScansOK { get; protected set; }
    public bool TicketsOK { get; protected set; }
    public bool PushOK { get; protected set; }

    /// <summary>
    /// Wakes the push loop before its 5 second wait ends, so pending work is pushed without waiting
    /// out the timeout.
    /// </summary>
    public void SetCanPush()
    {
      CanPush.Set();
    }

    public bool IsOnline
    {
      get
      {
        return ConfigurationOK && ScansOK && TicketsOK && PushOK;
      }
    }

    public event EventHandler Logout;
    public event EventHandler ModeInvalid;
    public event ExceptionHandler SyncError;

    protected Thread configurationThread;
    protected Thread scanThread;
    protected Thread ticketThread;
    protected Thread pushThread;
    /// <summary>
    /// An AutoResetEvent releases one waiter per Set. CanPull is shared by three pull loops, so a
    /// single Set wakes only one of them.
    /// </summary>
    protected AutoResetEvent CanPush = new AutoResetEvent(false);
    protected AutoResetEvent CanPull = new AutoResetEvent(false);

    public Syncer(Operation operation, Server server)
    {
      Operation = operation;
      Server = server;
    }

    public void Start()
    {
      // The flags are reset so IsOnline stays false until every loop has completed a successful
      // pass again.
      ConfigurationOK = false;
      ScansOK = false;
      TicketsOK = false;
      PushOK = false;

      // A thread object left from an earlier Start without Stop is reused. Starting it again
      // throws ThreadStateException, which is swallowed so the running worker is left alone.
      if (configurationThread == null) {
        configurationThread = new Thread(PullConfigurationWorker);
      }
      configurationThread.IsBackground = true;
      configurationThread.Priority = ThreadPriority.BelowNormal;
      try {
        configurationThread.Start();
      } catch (ThreadStateException) {
      }

      if (scanThread == null) {
        scanThread = new Thread(PullScansWorker);
      }
      scanThread.IsBackground = true;
      try {
        scanThread.Start();
      } catch (ThreadStateException) {
      }

      if (ticketThread == null) {
        ticketThread = new Thread(PullTicketsWorker);
      }
      ticketThread.IsBackground = true;
      ticketThread.Priority = ThreadPriority.BelowNormal;
      try {
        ticketThread.Start();
      } catch (ThreadStateException) {
      }

      if (pushThread == null) {
        pushThread = new Thread(PushScansWorker);
      }
      pushThread.IsBackground = true;
      pushThread.Priority = ThreadPriority.Normal;
      try {
        pushThread.Start();
      } catch (ThreadStateException) {
      }
    }

    public void Stop()
    {
      var threads = new List<Thread>();
      threads.Add(configurationThread);
      threads.Add(scanThread);
      threads.Add(ticketThread);
      threads.Add(pushThread);

      // The fields are cleared before joining because each worker polls its own field as its exit
      // condition.
      configurationThread = null;
      scanThread = null;
      ticketThread = null;
      pushThread = null;

      foreach (var thread in threads) {
        while (true) {
          // Both events are set on every 10 ms attempt because each Set wakes at most one waiter,
          // and the pull loops share CanPull.
          CanPull.Set();
          CanPush.Set();
          // Join(10) returns true once the thread has ended. A null entry means that worker was
          // never created.
          if (thread == null || thread.Join(10)) {
            break;
          }
        }
      }
    }

    protected void PullScansWorker()
    {
      while (scanThread != null) {
        ScanResponse response = null;
        bool ok = false;
        try {
          response = Operation.PullScans(Server);
          ok = true;
        } catch (Exception e) {
          HandleError(e);
        } finally {
          ScansOK = ok;
          OnSynced();
        }
        // After a full page (HasMoreItems), the next page is pulled at once. Otherwise, including
        // a failure that leaves response null, the loop waits up to 10 s or until CanPull is set.
        if (scanThread != null && (response == null || !response.HasMoreItems)) {
          CanPull.WaitOne(10000);
        }
      }
    }

    /// <summary>
    /// Timeouts and 401 responses are dropped here; PullConfigurationWorker acts on 401 itself by
    /// raising Logout. Any exception thrown by a SyncError handler is swallowed so the calling loop
    /// continues.
    /// </summary>
    protected void HandleError(Exception e)
    {
      try {
        var webException = e as WebException;
        if (webException != null) {
          if (webException.Status == WebExceptionStatus.Timeout) {
            return;
          }
          var httpResponse = webException.Response as HttpWebResponse;
          if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.Unauthorized) {
            return;
          }
        }
        if (SyncError != null) {
          SyncError(e);
        }
      } catch {
        // ignore
      }
    }

    protected void PushScansWorker()
    {
      while (pushThread != null) {
        int response = 0;
        bool ok = false;
        try {
          response = Operation.PushScans(Server);
          ok = true;
        } catch (Exception e) {
          HandleError(e);
        } finally {
          PushOK = ok;
          OnSynced();
        }
        if (pushThread != null) {
          // PushScans returns a count. For example, 20 means the loop sleeps 1 ms and pushes
          // again, while 0 or a failure idles it up to 5 s or until SetCanPush.
          if (response > 0) {
            Thread.Sleep(1);
          } else {
            CanPush.WaitOne(5000);
          }
        }
      }
    }

    protected void PullTicketsWorker()
    {
      while (ticketThread != null) {
        TicketResponse response = null;
        bool ok = false;
        try {
          response = Operation.PullTickets(Server);
          ok = true;
        } catch (Exception e) {
          HandleError(e);
        } finally {
          TicketsOK = ok;
          OnSynced();
        }
        if (ticketThread != null && (response == null || !response.HasMoreItems)) {
          CanPull.WaitOne(30000);
        }
      }
    }

    /// <summary>
    /// Runs on all four worker threads. lock(Server) serialises this row write with the
    /// configuration write. If the write throws, LastSynced reverts to its value before the
    /// attempt.
    /// </summary>
    protected void OnSynced()
    {
      if (IsOnline) {
        var oldLastSynced = Server.LastSynced;
        try {
          lock (Server) {
            Server.LastSynced = DateTime.Now;
            Operation.Db.Update(Server);
          }
        } catch (Exception) {
          Server.LastSynced = oldLastSynced;
        }
      }
    }

    protected void PullConfigurationWorker()
    {
      while (configurationThread != null) {
        bool ok = false;
        try {
          var configuration = Server.FetchConfiguration();
          // The configuration is replaced only when the fetched Sequence is higher. For example, 7
          // stored and 8 fetched causes a replace, while an equal or lower value leaves it
          // unchanged.
          if (Operation.Configuration.Sequence < configuration.Sequence) {
            Operation.Configuration = configuration;
            lock (Server) {
              Operation.Db.Update(Operation);
            }
            // ValidateSettings runs only after the newer configuration is stored. A false result
            // raises ModeInvalid so subscribers can respond.
            if (!Operation.ValidateSettings() && ModeInvalid != null) {
              ModeInvalid(this, new EventArgs());
            }
          }
          ok = true;
        } catch (WebException e) {
          var response = e.Response as HttpWebResponse;
          if (response != null && response.StatusCode == HttpStatusCode.Unauthorized) {
            // A 401 while fetching configuration raises Logout. HandleError then drops that same
            // 401, so SyncError does not also fire.
            Logout(this, new EventArgs());
          }
          HandleError(e);
        } catch (Exception e) {
          HandleError(e);
        } finally {
          ConfigurationOK = ok;
          OnSynced();
        }
        if (configurationThread != null) {
          CanPull.WaitOne(30000);
        }
      }
    }
  }
}
