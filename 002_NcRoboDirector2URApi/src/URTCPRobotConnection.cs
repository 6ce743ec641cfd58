/*
 * Keeps a robot controller reachable over two TCP sockets, one for protocol data and one for
 * dashboard text, with a long-running task that opens them, reopens them on request and closes
 * them when cancelled. Connect starts HandleConnection on that task, and every state change goes
 * through the URConnectionStatus setter. The setter drives the public ConnectionStatus, a
 * connected event and a stopwatch that bounds connect and reconnect attempts. Reader tasks raise
 * events for received data and set m_ReconnectToRobot on failure; HandleConnection reacts by
 * closing and reopening the sockets. The send methods wait for a connected state and request at
 * most one reconnect before giving up. RTDE helpers build framed commands on a third socket and
 * parse fixed-size data replies.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NcRoboDirector2.Core;
using NcRoboDirector2.URApi.Properties;

namespace NcRoboDirector2.URApi
{
    /// <summary>
    /// One instance serves one host taken from the TCP parameter given to the constructor, and at
    /// most one HandleConnection task is meant to run for it at a time.
    /// </summary>
    internal class URTCPRobotConnection : IURRobotConnection
    {
        /// <summary>
        /// Each event starts with an empty handler, so raising it needs no null check even when
        /// nobody has subscribed.
        /// </summary>
        public event EventHandler<ConnectionStatus> ConnectionStatusChanged = (e, p) => { };
        public event EventHandler<URConnectionStatus> URConnectionStatusChanged = (e, p) => { };
        public event EventHandler<string> NewDashboardMessageReceived = (e, p) => { };
        public event EventHandler<byte[]> NewProtocolMessageReceived = (e, p) => { };
        public event EventHandler<Tuple<string, object>> NewRTDEDataReceived = (e, p) => { };

        #region Timeout members
        /// <summary>
        /// 30 * 60 * 1000 = 1,800,000 ms, or 30 minutes, bounds only the first open attempt in
        /// HandleConnection. Later attempts use DEFAULT_RECONNECTION_TIMEOUT, and both are measured
        /// on m_TimeoutWatch, which the URConnectionStatus setter restarts on entering CONNECTING.
        /// </summary>
        public const int DEFAULT_CONNECTION_TIMEOUT = 30 * 60 * 1000;

        // Timeout to abort connection attempt to an unreachable host [ms]
        public const int DEFAULT_CONNECTION_ATTEMPT_TIMEOUT = 30 * 1000;

        // Reconnection timeout [ms]
        public const int DEFAULT_RECONNECTION_TIMEOUT = 15 * 1000;

        // Maximum message delay [ms]
        public const int DEFAULT_MESSAGE_MAX_TIME_DIFFERENCE = 350;

        // Default disconnection timeout [ms]
        public const int DEFAULT_DISCONNECTION_TIMEOUT = 5 * 1000;

        // Record when connection is started
        private Stopwatch m_TimeoutWatch = new Stopwatch();
        #endregion

        #region Object members
        // Locks internal methods to avoid a running connection method being called a second time
        private object m_InternalLockObject = new object();

        // Internal state of connection to UR robot
        private URConnectionStatus m_URConnectionStatus;
        /// <summary>
        /// Signalled only while the status is CONNECTED. CheckConnectedTimeout blocks on it, so
        /// senders wake as soon as a reconnect succeeds.
        /// </summary>
        private ManualResetEvent m_ConnectedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Reconnect request flag. Readers and senders set it, and HandleConnection resets it after
        /// acting on it or after a successful open. It is also one of the handles HandleConnection
        /// waits on between loop passes, so setting it wakes that loop early.
        /// </summary>
        private ManualResetEvent m_ReconnectToRobot;
        /// <summary>
        /// Replaced on every Connect that starts a new task. Cancelling it ends the
        /// HandleConnection loop and the open and timeout helpers that poll it.
        /// </summary>
        private CancellationTokenSource m_cancelConnectionSource;
        /// <summary>
        /// Starts as a completed task, so Connect and Disconnect can test IsCompleted before any
        /// connection has ever been made.
        /// </summary>
        private Task m_connectionTask;

        // TCP connection to "payload" port
        private TcpIpClientDevice m_roboConnectionProtocol;

        // TCP connection to "dashboard" port
        private TcpIpClientDevice m_roboConnectionDashboard;

        // Internal connection status for out world 
        private TCPConnectionParameter m_Parameter;
        private ConnectionStatus m_ConnectionStatus;

        // Thread for message receive handling
        private Task m_dashboardReadingTask;
        /// <summary>
        /// Both reader tasks are created on the first successful open and keep running across
        /// reconnects, idling while the status is CONNECTING.
        /// </summary>
        private Task m_statusReadingTask;

        // Last message received by the robot
        private string m_LastDashboardMessage;

        /// <summary>
        /// Pause in ms between receive polls in the readers, so each reader polls its socket at
        /// most about 33 times per second.
        /// </summary>
        private const int m_readMessageDelay = 30;
        /// <summary>
        /// Silence limit in ms for the protocol flush loop. It uses the same 350 ms as
        /// DEFAULT_MESSAGE_MAX_TIME_DIFFERENCE, which governs the no-data check.
        /// </summary>
        private const int m_messageMaximumTimeDifference = 350;

        // RTDE connection
        private const bool RunRTDE = false;
        /// <summary>
        /// Sent during RTDE negotiation as the requested output rate, as the byte-reversed 8-byte
        /// double form of 15.0.
        /// </summary>
        private const double rtdeFrequency = 15;
        private TcpIpClientDevice m_roboConnectionRTDE;
        private Task m_rtdeReadingTask;
        private CancellationTokenSource rtdeCancellation;
        /// <summary>
        /// Tracks how far the RTDE socket has progressed. CloseRTDE does work only in OPEN,
        /// INITIALIZED or STARTED, so NONE means there is nothing to release.
        /// </summary>
        private RTDEState m_rtdeState;
        /// <summary>
        /// Set by NegotiateRTDE. ReadMessagesRTDE treats replies at least this long as data and
        /// shorter ones as text.
        /// </summary>
        private int rtdeExpectedLength;
        #endregion

        #region Methods
        /// <summary>
        /// Fields are assigned directly rather than through the properties, so no change events
        /// fire during construction.
        /// </summary>
        public URTCPRobotConnection(TCPConnectionParameter parameter)
        {
            m_Parameter = parameter;
            m_ConnectionStatus = ConnectionStatus.NOT_CONNECTED;
            m_URConnectionStatus = URConnectionStatus.NOT_CONNECTED;
            m_connectionTask = Task.CompletedTask;
            m_ReconnectToRobot = new ManualResetEvent(false);
        }

        public ConnectionParameter Parameter
        {
            get
            {
                // Hands out the result of Clone rather than the stored parameter object.
                return (ConnectionParameter)m_Parameter.Clone();
            }
        }

        public ConnectionStatus ConnectionStatus
        {
            get
            {
                return m_ConnectionStatus;
            }
            // The event fires only when the value actually changes, so assigning the current
            // status again is silent.
            set
            {
                bool isChanged = m_ConnectionStatus != value;
                m_ConnectionStatus = value;
                if (isChanged)
                {
                    ConnectionStatusChanged(this, value);
                }
            }
        }

        public URConnectionStatus URConnectionStatus
        {
            get
            {
                return m_URConnectionStatus;
            }
            // Central state transition: the event fires first, then the switch updates the
            // connected event, the public status and the timeout stopwatch. Handlers therefore run
            // before m_ConnectedEvent reflects the new state.
            set
            {
                bool isChanged = m_URConnectionStatus != value;
                m_URConnectionStatus = value;
                if (isChanged)
                {
                    URConnectionStatusChanged(this, value);
                    switch (m_URConnectionStatus)
                    {
                        case URConnectionStatus.NOT_CONNECTED:
                            m_ConnectedEvent.Reset();
                            ConnectionStatus = ConnectionStatus.NOT_CONNECTED;
                            m_TimeoutWatch.Stop();
                            break;
                        case URConnectionStatus.CONNECTING:
                            m_ConnectedEvent.Reset();
                            // Moves the public status to CONNECTING only from NOT_CONNECTED.
                            // During a reconnect it stays CONNECTED, so observers of
                            // ConnectionStatus do not see short reconnects, while
                            // URConnectionStatusChanged does.
                            if (m_ConnectionStatus == ConnectionStatus.NOT_CONNECTED)
                            {
                                ConnectionStatus = ConnectionStatus.CONNECTING;
                            }
                            // Restarting here means every timeout task that polls m_TimeoutWatch
                            // counts from the moment the connection entered CONNECTING, not from
                            // when that task started.
                            m_TimeoutWatch.Restart();
                            break;
                        case URConnectionStatus.CONNECTED:
                            m_TimeoutWatch.Stop();
                            ConnectionStatus = ConnectionStatus.CONNECTED;
                            // Set last, after the status is already CONNECTED, so a thread
                            // released by this event and rechecking the status sees CONNECTED.
                            m_ConnectedEvent.Set();
                            break;
                    }
                }
            }
        }

        public string LastDashboardMessage
        {
            get
            {
                return m_LastDashboardMessage;
            }
        }

        /// <summary>
        /// Requires a non-null HostName and throws otherwise. A call while a live, uncancelled
        /// attempt is running does nothing. A finished or cancelled task is replaced by a fresh one
        /// after the old one stops.
        /// </summary>
        public void Connect()
        {
            string hostName = m_Parameter.HostName;
            if (hostName == null)
            {
                throw new Exception("Invalid connection parameter");
            }

            // Example: status CONNECTED, task running, token not cancelled, so the call returns.
            // With the token already cancelled but the task still winding down, the call falls
            // through and waits for it instead.
            if ((URConnectionStatus != URConnectionStatus.NOT_CONNECTED) && !m_connectionTask.IsCompleted && !(m_cancelConnectionSource?.IsCancellationRequested == true))
            {
                return;
            }

            // Makes sure the previous HandleConnection has ended, within 5000 ms, before a new one
            // is created, so two loops never share the socket fields. If it has not ended in time,
            // the call throws.
            if (!m_connectionTask.IsCompleted)
            {
                m_cancelConnectionSource?.Cancel();
                if (!m_connectionTask.Wait(DEFAULT_DISCONNECTION_TIMEOUT))
                {
                    throw new Exception("Disconnection timeout exceeded.");
                }
            }

            // The token source and the task that uses it are replaced together under the lock.
            lock (m_InternalLockObject)
            {
                m_cancelConnectionSource = new CancellationTokenSource();
                // The task is created unstarted so the status can move to CONNECTING before any
                // connection code runs.
                m_connectionTask = new Task(
                    () =>
                    {
                        // Catch all possible exceptions
                        // An exception here, will crash the whole application
                        try
                        {
                            HandleConnection(hostName, m_cancelConnectionSource);
                        }
                        catch(Exception ex)
                        {
                            // A failure escaping HandleConnection resets the status and cancels
                            // the token. A later Connect then sees a cancelled or completed task
                            // and starts a new one.
                            URConnectionStatus = URConnectionStatus.NOT_CONNECTED;
                            Logger.AddEntry(LoggingLevelInfo.Error, string.Format(Resources.strErrConnectionUnhandledException, hostName, ex.Message));
                            m_cancelConnectionSource?.Cancel();
                        }

                    }, 
                    TaskCreationOptions.LongRunning
                    );
                // With the status at CONNECTING before Start, CheckConnectedTimeout callers wait
                // for the connection instead of throwing "Not connected.", and m_TimeoutWatch
                // begins counting.
                URConnectionStatus = URConnectionStatus.CONNECTING;
                m_connectionTask.Start();
            }
        }

        /// <summary>
        /// Returns at once when already down. Otherwise it cancels the loop and waits up to 5000
        /// ms; HandleConnection's finally block then sets NOT_CONNECTED. It throws if the task is
        /// still running after the wait.
        /// </summary>
        public void Disconnect()
        {
            if ((URConnectionStatus == URConnectionStatus.NOT_CONNECTED) && m_connectionTask.IsCompleted)
            {
                return;
            }

            m_cancelConnectionSource?.Cancel();
            m_connectionTask.Wait(DEFAULT_DISCONNECTION_TIMEOUT);
            if (!m_connectionTask.IsCompleted)
            {
                throw new Exception("Disconnection timeout exceeded.");
            }
        }

        /// <summary>
        /// Encodes the text as ASCII and sends it on the dashboard socket. If the first send fails,
        /// it requests a reconnect, waits for the link again and retries. A second failure is
        /// logged and thrown, so there are at most two send attempts. The loop rereads
        /// m_roboConnectionDashboard each pass, so the retry uses the socket created by the
        /// reconnect.
        /// </summary>
        public void SendMessageToDashboard(string message)
        {
            CheckConnectedTimeout();
            bool requestReconnect = true;

            byte[] messageBytes = Encoding.ASCII.GetBytes(message);
            while (!m_roboConnectionDashboard.SendData(
                    messageBytes,
                    true
                    ))
            {
                if (requestReconnect)
                {
                    requestReconnect = false;
                    // While CONNECTING, HandleConnection is already building new sockets, so the
                    // flag is not set again. The call only waits.
                    if(URConnectionStatus != URConnectionStatus.CONNECTING)
                    {
                        m_ReconnectToRobot.Set();
                    }
                    CheckConnectedTimeout();
                }
                else
                {
                    Logger.AddEntry(LoggingLevelInfo.Error, Resources.strErrMessageCouldNotBeSent);
                    throw new Exception(Resources.strErrMessageCouldNotBeSent);
                }
            }
        }
        /// <summary>
        /// Same wait, retry-once and throw scheme as SendMessageToDashboard, applied to the
        /// protocol socket.
        /// </summary>
        public void SendMessageToProtocol(string message)
        {
            CheckConnectedTimeout();
            bool requestReconnect = true;

            byte[] messageBytes = Encoding.ASCII.GetBytes(message);
            while (!m_roboConnectionProtocol.SendData(
                    messageBytes,
                    true
                    ))
            {
                if (requestReconnect)
                {
                    requestReconnect = false;
                    if (URConnectionStatus != URConnectionStatus.CONNECTING)
                    {
                        m_ReconnectToRobot.Set();
                    }
                    CheckConnectedTimeout();
                }
                else
                {
                    Logger.AddEntry(LoggingLevelInfo.Error, Resources.strErrMessageCouldNotBeSent);
                    throw new Exception(Resources.strErrMessageCouldNotBeSent);
                }
            }
        }

        /// <summary>
        /// Runs in three stages. First it spins in 1 ms steps while a reconnect request is still
        /// pending and not cancelled, which lasts until HandleConnection resets the flag. Then it
        /// throws at once if the status is NOT_CONNECTED. If the status is CONNECTING, it waits for
        /// the connected event. It reads m_cancelConnectionSource directly, so Connect must have
        /// run at least once.
        /// </summary>
        private void CheckConnectedTimeout()
        {
            while (m_ReconnectToRobot.WaitOne(1) && !m_cancelConnectionSource.IsCancellationRequested) ;

            if (this.URConnectionStatus != URConnectionStatus.CONNECTED)
            {
                if (this.URConnectionStatus == URConnectionStatus.NOT_CONNECTED)
                    throw new Exception("Not connected.");

                // Waits at most 15,000 + 100 = 15,100 ms. Index 0 means connected. Index 1 means
                // cancelled, and WaitTimeout means time ran out; both of those throw.
                int taskIndex = WaitHandle.WaitAny(new WaitHandle[] { m_ConnectedEvent, m_cancelConnectionSource.Token.WaitHandle }, DEFAULT_RECONNECTION_TIMEOUT + 100);

                if (taskIndex != 0)
                    throw new Exception("Not connected [Timeout].");
            }
        }

        /// <summary>
        /// Disconnects first, then disposes any sockets still held. Every exception is swallowed.
        /// If Disconnect throws its timeout exception, the remaining disposals are skipped and the
        /// method ends without error.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Disconnect();
                if (m_roboConnectionProtocol != null)
                {
                    m_roboConnectionProtocol.Dispose();
                    m_roboConnectionProtocol = null;
                }
                if (m_roboConnectionDashboard != null)
                {
                    m_roboConnectionDashboard.Dispose();
                    m_roboConnectionDashboard = null;
                }
                if (m_roboConnectionRTDE != null)
                {
                    m_roboConnectionRTDE.Dispose();
                    m_roboConnectionRTDE = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Main connection loop, running until the token is cancelled. Each pass first handles a
        /// pending reconnect by closing the sockets. If the status is CONNECTING, it opens the
        /// sockets, racing the open against the stopwatch timeout. It then waits up to 500 ms for
        /// cancellation or a new reconnect request, so the loop wakes at least twice a second. On
        /// exit it stops the readers and closes everything.
        /// </summary>
        private void HandleConnection(string hostName, CancellationTokenSource fullCancellation)
        {
            // Host names are resolved once per HandleConnection call. If resolution fails, the
            // endpoint is null, OpenConnection throws on every try, and the open loop keeps
            // retrying until the timeout cancels it.
            IPEndPoint ipEndPointProtocol = GetIPEndPointFromHostName(hostName, 30001);
            IPEndPoint ipEndPointDashboard = GetIPEndPointFromHostName(hostName, 29999);

            // This is for later...
            IPEndPoint ipEndPointRTDE = GetIPEndPointFromHostName(hostName, 30004);

            // Stops the reader tasks only when the whole loop ends. Reconnects do not cancel it,
            // which is why the readers survive reconnects.
            CancellationTokenSource internalCancellation = new CancellationTokenSource();
            rtdeCancellation = new CancellationTokenSource();

            m_dashboardReadingTask = Task.CompletedTask;
            m_statusReadingTask = Task.CompletedTask;
            m_rtdeReadingTask = Task.CompletedTask;
            m_rtdeState = RTDEState.NONE;

            // The stopwatch keeps counting from the Connect that set CONNECTING. Resetting the
            // flag drops any reconnect request left over from an earlier session.
            URConnectionStatus = URConnectionStatus.CONNECTING;
            m_ReconnectToRobot.Reset();

            bool firstConnectionAttempt = true;
            // The loop condition checks the same token that the timeout branches cancel, so every
            // continue after a timeout leaves the loop.
            while (!fullCancellation.Token.IsCancellationRequested)
            {
                // WaitOne(0) only samples the flag without blocking.
                if (m_ReconnectToRobot.WaitOne(0))
                {
                    // Only an established session is torn down. A request that arrives while still
                    // CONNECTING is just cleared, since an open is already in progress.
                    if (URConnectionStatus == URConnectionStatus.CONNECTED)
                    {
                        try
                        {
                            // Failures while stopping the RTDE reader, such as an aggregate
                            // exception from Wait, are ignored so the reconnect proceeds.
                            rtdeCancellation.Cancel();
                            m_rtdeReadingTask.Wait();
                        }
                        catch { }
                        // Switching to CONNECTING before closing makes the readers idle, so they
                        // stop touching the sockets being disposed. It also restarts
                        // m_TimeoutWatch, which the close timeout below measures.
                        URConnectionStatus = URConnectionStatus.CONNECTING;
                        this.m_ReconnectToRobot.Reset();

                        Logger.AddEntry(LoggingLevelInfo.Warn, Resources.strWarnReconnection);

                        // Closing runs on a pool thread and races a timeout, so a hanging close
                        // cannot hold the loop beyond the reconnection timeout.
                        Task asyncClose = Task.Run(() =>
                        {
                            CloseConnection();
                        });

                        // Polls every 2 ms. It ends on cancellation, when 15,000 ms have elapsed
                        // on m_TimeoutWatch, or when the watch stops.
                        Task timeout = new Task((timeoutValue) =>
                        {
                            while (
                            !fullCancellation.IsCancellationRequested &&
                            m_TimeoutWatch.ElapsedMilliseconds < (int)timeoutValue &&
                            m_TimeoutWatch.IsRunning)
                            {
                                Thread.Sleep(2);
                            }
                        }, DEFAULT_RECONNECTION_TIMEOUT,
                        TaskCreationOptions.LongRunning);
                        timeout.Start();

                        int taskIndex = Task.WaitAny(new Task[] { asyncClose, timeout });
                        // The timeout won, so the whole connection is cancelled. It still waits
                        // for the close to finish before continue, and the loop then exits.
                        if (taskIndex == 1)
                        {
                            fullCancellation.Cancel();
                            Logger.AddEntry(LoggingLevelInfo.Error, Resources.strErrReconnectionFailedTimeout);

                            asyncClose.Wait();
                            continue;
                        }
                    }
                    else
                    {
                        m_ReconnectToRobot.Reset();
                    }
                }

                // Reached right after Connect or after a reconnect close. Both leave the status at
                // CONNECTING.
                if (m_URConnectionStatus == URConnectionStatus.CONNECTING)
                {
                    // Retries OpenConnection until it succeeds, then polls the protocol socket's
                    // IsConnected every 5 ms. After 30 s without a connection it closes and starts
                    // over. The result is true once connected and false only on cancellation.
                    Task<bool> asyncOpen = Task.Run<bool>(() =>
                    {
                        while (!fullCancellation.IsCancellationRequested)
                        {
                            try
                            {
                                // A failed open is retried immediately, with no delay between
                                // tries.
                                OpenConnection(ipEndPointProtocol, ipEndPointDashboard, fullCancellation.Token);
                            }
                            catch
                            {
                                // Connection failed
                                continue;
                            }

                            Stopwatch connectTimer = new Stopwatch();
                            connectTimer.Start();
                            // Connection is open but not connected, yet
                            while (!fullCancellation.IsCancellationRequested)
                            {
                                if (m_roboConnectionProtocol.IsConnected())
                                {
                                    // Connection is established
                                    return true;
                                }
                                Thread.Sleep(5);

                                // Connection attempt ongoing for too long -> abort
                                if(connectTimer.ElapsedMilliseconds > DEFAULT_CONNECTION_ATTEMPT_TIMEOUT)
                                {
                                    CloseConnection();
                                    break;
                                }
                            }
                        }
                        // Cancellation requested
                        return false;
                    });

                    // Example: a reconnect sets CONNECTING at t = 0 and the close takes 3 s. The
                    // open then has about 12 s left, because both races measure the same
                    // m_TimeoutWatch against 15,000 ms.
                    int timeout = firstConnectionAttempt ? DEFAULT_CONNECTION_TIMEOUT : DEFAULT_RECONNECTION_TIMEOUT;
                    Task asyncTimeout = new Task((timeoutValue) =>
                    {
                        while(
                            !fullCancellation.IsCancellationRequested && 
                            m_TimeoutWatch.ElapsedMilliseconds < (int)timeoutValue && 
                            m_TimeoutWatch.IsRunning)
                        {
                            Thread.Sleep(2);
                        }
                    }, timeout,
                       TaskCreationOptions.LongRunning);
                    asyncTimeout.Start();

                    int taskIndex = Task.WaitAny(new Task[] { asyncOpen, asyncTimeout });
                    // Result is read only when the open task won. Because of the short-circuit, a
                    // timeout never blocks on Result here.
                    if (taskIndex == 1 || !asyncOpen.Result)
                    {
                        fullCancellation.Cancel();
                        if (taskIndex == 1)
                        {
                            Logger.AddEntry(LoggingLevelInfo.Error, Resources.strErrConnectionOpenFailedTimeout);
                        }
                        else
                        {
                            Logger.AddEntry(LoggingLevelInfo.Error, Resources.strErrConnectionOpenFailedNotInitialized);
                        }

                        // Waiting lets the open loop observe the cancellation and return. The
                        // continue then ends the outer loop.
                        asyncOpen.Wait();
                        continue;
                    }

                    // From here on, every attempt is bounded by the 15 s reconnection timeout
                    // instead of 30 minutes.
                    firstConnectionAttempt = false;
                    // Stops the stopwatch, which ends the pending timeout task early, and signals
                    // m_ConnectedEvent to waiting senders.
                    URConnectionStatus = URConnectionStatus.CONNECTED;
                    // Clears reconnect requests raised during the attempt, for example by readers
                    // or senders failing on the old sockets.
                    m_ReconnectToRobot.Reset();

                    Logger.AddEntry(LoggingLevelInfo.Information, string.Format(Resources.strInfoConnected, hostName));

                    // A fresh source is made per session, because the previous one may already be
                    // cancelled by a reconnect.
                    rtdeCancellation = new CancellationTokenSource();

                    // Readers are started only when none is running, in practice on the first
                    // successful open. Later sessions reuse them.
                    if (m_statusReadingTask.IsCompleted)
                    {
                        m_statusReadingTask = new Task(
                                    () => { ReadRobotMessagesProtocol(internalCancellation.Token); },
                                    TaskCreationOptions.LongRunning);
                        m_statusReadingTask.Start();

                        m_dashboardReadingTask = new Task(
                                    () => { ReadRobotMessagesDashboard(internalCancellation.Token); },
                                    TaskCreationOptions.LongRunning);
                        m_dashboardReadingTask.Start();
                    }
                }

                //Wait for reconnection or cancellation
                WaitHandle.WaitAny(
                    new WaitHandle[] { fullCancellation.Token.WaitHandle, m_ReconnectToRobot }, 500);
            }

            try
            {
                // The loop only ends on cancellation, so this block runs on every normal exit from
                // the loop.
                if (fullCancellation.Token.IsCancellationRequested)
                {
                    rtdeCancellation.Cancel();

                    internalCancellation.Cancel();
                    try
                    {
                        // Exceptions from the readers surface here as an aggregate exception,
                        // which is logged, and closing continues.
                        Task.WaitAll(m_statusReadingTask, m_dashboardReadingTask, m_rtdeReadingTask);
                    }
                    catch(Exception ex)
                    {
                        Logger.AddEntry(LoggingLevelInfo.Error, string.Format(Resources.strErrMessageListeningTaskException, ex.Message));
                    }
                    CloseConnection();
                }
            }
            finally
            {
                // Runs even if shutdown throws. Setting NOT_CONNECTED also ends the reader loops
                // and resets the connected event.
                URConnectionStatus = URConnectionStatus.NOT_CONNECTED;
            }
        }

        /// <summary>
        /// Creates both socket devices and initializes them protocol first. If either fails, every
        /// device created so far is closed, disposed and nulled before throwing, so the pair is all
        /// or none. A null endpoint throws before anything is created.
        /// </summary>
        private void OpenConnection(IPEndPoint ipEndPointProtocol, IPEndPoint ipEndPointDashboard, CancellationToken cancellation)
        {
            if (ipEndPointProtocol != null && ipEndPointDashboard != null)
            {
                m_roboConnectionProtocol = new TcpIpClientDevice(ipEndPointProtocol);
                m_roboConnectionDashboard = new TcpIpClientDevice(ipEndPointDashboard);
                m_roboConnectionDashboard.DisableConnectCheck = true;
            }
            else
            {
                throw new Exception("Could not initialize endpoints.");
            }

            bool connectionEstablished;

            //Open Protocol socket
            connectionEstablished = m_roboConnectionProtocol.Init();
            // On failure, the protocol field is nulled so CloseConnection later skips it.
            if (!connectionEstablished)
            {
                m_roboConnectionProtocol.CloseSocket();
                m_roboConnectionProtocol.Dispose();
                m_roboConnectionProtocol = null;
                throw new Exception("Could not initialize protocol.");
            }

            //Open Dashboard socket
            connectionEstablished = m_roboConnectionDashboard.Init();
            if (!connectionEstablished)
            {
                // The dashboard failed, so the protocol socket that already initialized is
                // released too.
                m_roboConnectionProtocol.CloseSocket();
                m_roboConnectionProtocol.Dispose();
                m_roboConnectionProtocol = null;

                m_roboConnectionDashboard.CloseSocket();
                m_roboConnectionDashboard.Dispose();
                m_roboConnectionDashboard = null;
                throw new Exception("Could not initialize dashboard.");
            }

            //Give a pending connection a short moment
            if (
                (m_roboConnectionProtocol.IsConnectionPending() || m_roboConnectionDashboard.IsConnectionPending()) &&
                !cancellation.IsCancellationRequested)
            {
                // A single 5 ms pause, not a loop. The caller's IsConnected polling does the real
                // waiting.
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Closes RTDE first, then the protocol and dashboard sockets. Null checks make repeated
        /// calls harmless, and the result is always true.
        /// </summary>
        private bool CloseConnection()
        {
            //Close RTDE
            CloseRTDE();

            //Close protocol socket
            if (m_roboConnectionProtocol != null)
            {
                // Each field is nulled after dispose, so a later CloseConnection or Dispose skips
                // it.
                m_roboConnectionProtocol.CloseSocket();
                m_roboConnectionProtocol.Dispose();
                m_roboConnectionProtocol = null;
            }

            //Close dashboard socket
            if (m_roboConnectionDashboard != null)
            {
                m_roboConnectionDashboard.CloseSocket();
                m_roboConnectionDashboard.Dispose();
                m_roboConnectionDashboard = null;
            }
            return true;
        }

        /// <summary>
        /// Resolves the name through DNS and takes the first returned address. An empty result or
        /// any exception yields null, which OpenConnection turns into its "Could not initialize
        /// endpoints." exception.
        /// </summary>
        private static IPEndPoint GetIPEndPointFromHostName(string hostName, int port)
        {
            try
            {
                var addresses = Dns.GetHostAddresses(hostName);
                if (addresses.Length == 0)
                {
                    return null;
                }
                return new IPEndPoint(addresses[0], port);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Each value is sent as the third byte of an RTDE packet by SendDataRTDE.
        /// </summary>
        internal enum RTDECommand
        {
            RTDE_REQUEST_PROTOCOL_VERSION = 86,
            RTDE_GET_URCONTROL_VERSION = 118,
            RTDE_TEXT_MESSAGE = 77,
            RTDE_DATA_PACKAGE = 85,
            RTDE_CONTROL_PACKAGE_SETUP_OUTPUTS = 79,
            RTDE_CONTROL_PACKAGE_SETUP_INPUTS = 73,
            RTDE_CONTROL_PACKAGE_START = 83,
            RTDE_CONTROL_PACKAGE_PAUSE = 80
        }

        /// <summary>
        /// OpenRTDE sets OPEN, NegotiateRTDE sets STARTED and CloseRTDE returns to NONE.
        /// </summary>
        internal enum RTDEState
        {
            NONE = 0,
            OPEN = 1,
            INITIALIZED = 2,
            STARTED = 3,
            ERROR = 4
        }


        /// <summary>
        /// Runs until the status is NOT_CONNECTED or the token is cancelled. It idles in 10 ms
        /// steps while CONNECTING or while a reconnect is pending, so it never reads a socket being
        /// replaced. Each received chunk is decoded whole as ASCII, stored as the last message and
        /// raised as an event.
        /// </summary>
        private void ReadRobotMessagesDashboard(CancellationToken cancelToken)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            while (URConnectionStatus != URConnectionStatus.NOT_CONNECTED && !cancelToken.IsCancellationRequested)
            {
                if(URConnectionStatus == URConnectionStatus.CONNECTING || m_ReconnectToRobot.WaitOne(0))
                {
                    Thread.Sleep(10);
                    continue;
                }

                try
                {
                    byte[] dashboardMessage = null;
                    // The field is reread on each pass, so after a reconnect the new dashboard
                    // socket is used.
                    bool messageReceived = m_roboConnectionDashboard.ReceiveData(ref dashboardMessage, true);
                    if (messageReceived && dashboardMessage != null)
                    {
                        sw.Restart();

                        int dataLength = dashboardMessage.Length;
                        m_LastDashboardMessage = Encoding.ASCII.GetString(dashboardMessage, 0, dataLength);
                        NewDashboardMessageReceived(this, m_LastDashboardMessage);
                    }
                    Thread.Sleep(m_readMessageDelay);
                }
                catch (Exception ex)
                {
                    // No pause follows an exception. The next pass sees the reconnect flag and
                    // idles until HandleConnection handles it.
                    Logger.AddEntry(LoggingLevelInfo.Error, string.Format(Resources.strErrMessageReceive, ex.Message));
                    m_ReconnectToRobot.Set();
                }
            }
        }
        /// <summary>
        /// Reassembles length-prefixed messages from received chunks. Example: 2 leftover bytes
        /// plus a 100-byte chunk form 102 bytes. If the first four bytes give 60, the first 60
        /// bytes are raised and 42 remain. If the next length is then 80, those 42 bytes wait for
        /// the next chunk.
        /// </summary>
        private void ReadRobotMessagesProtocol(CancellationToken cancelToken)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // Holds the bytes of an incomplete message between receives. It is null when nothing
            // is pending.
            byte[] residualProtocolMessage = null;
            while (URConnectionStatus != URConnectionStatus.NOT_CONNECTED && !cancelToken.IsCancellationRequested)
            {
                if (URConnectionStatus == URConnectionStatus.CONNECTING || m_ReconnectToRobot.WaitOne(0))
                {
                    Thread.Sleep(10);
                    continue;
                }

                try
                {
                    byte[] protocolMessage = null;
                    bool messageReceived = m_roboConnectionProtocol.ReceiveData(ref protocolMessage, true);
                    if (messageReceived && protocolMessage != null)
                    {                        
                        byte[] workMessage = null;

                        //Prepend part of previous message from last iteration, if existant
                        if (residualProtocolMessage != null)
                        {
                            // Leftover bytes go first, so a length header split across chunks is
                            // read whole.
                            workMessage = new byte[protocolMessage.Length + residualProtocolMessage.Length];
                            Buffer.BlockCopy(residualProtocolMessage, 0, workMessage, 0, residualProtocolMessage.Length);
                            Buffer.BlockCopy(protocolMessage, 0, workMessage, residualProtocolMessage.Length, protocolMessage.Length);
                            residualProtocolMessage = null;
                        }
                        else
                        {
                            workMessage = protocolMessage;
                        }

                        do {
                            // Fewer than four bytes cannot hold the length field, so they are kept
                            // for the next chunk.
                            if (workMessage.Length < 4)
                            {
                                residualProtocolMessage = workMessage;
                                break;
                            }

                            // The length covers the whole message including these four bytes,
                            // since the slice starts at offset 0 and the remainder starts at
                            // messageLength.
                            var messageLength = URRobotStatusUpdater.ExtractRobotDataInt(workMessage, 0, 4);

                            // Data is invalid...try to flush the port
                            if (0 >= messageLength || messageLength > 200000)
                            {
                                // A length of zero or less, or above 200,000, is treated as
                                // corrupt. The socket is drained while each read fills the whole
                                // receive buffer, for up to 350 ms since the last valid header. If
                                // that limit is exceeded, a reconnect is requested.
                                if (URConnectionStatus != URConnectionStatus.CONNECTING)
                                {
                                    Logger.AddEntry(LoggingLevelInfo.Warn, Resources.strWarnInvalidMessageLength);
                                    // Flush port
                                    while (
                                        m_roboConnectionProtocol.ReceiveData(ref protocolMessage, false) &&
                                        protocolMessage != null &&
                                        protocolMessage.Length != 0 &&
                                        protocolMessage.Length >= m_roboConnectionProtocol.ReceiveBufferSize &&
                                        sw.ElapsedMilliseconds < m_messageMaximumTimeDifference) ;
                                    // If port is not flushed yet after this amount of time request reconnect
                                    if (sw.ElapsedMilliseconds > m_messageMaximumTimeDifference)
                                    {
                                        m_ReconnectToRobot.Set();
                                    }
                                }

                                // Buffered bytes are dropped, so parsing restarts at the next
                                // chunk's first byte. If that chunk starts mid-message, it is
                                // likely to hit this branch again.
                                residualProtocolMessage = null;
                                break;
                            }

                            // Restarted on every valid header, so both silence checks measure time
                            // since the last valid message start.
                            sw.Restart();

                            // Residual data...append later
                            if (messageLength > workMessage.Length)
                            {
                                // The header promises more bytes than are present, so the whole
                                // buffer waits to be completed by later chunks.
                                residualProtocolMessage = workMessage;
                                break;
                            }
                            
                            //Extract current message from whole chunk
                            byte[] currentMessage = new byte[messageLength];
                            // The raised message keeps its 4-byte length header.
                            Buffer.BlockCopy(workMessage, 0, currentMessage, 0, messageLength);

                            //Update remaining message chunk as well
                            //Residual part of message...append next time, cut off residual part from current message
                            if (messageLength < workMessage.Length)
                            {
                                // protocolMessage is reused as the buffer holding the bytes after
                                // this message.
                                protocolMessage = new byte[workMessage.Length - messageLength];
                                Buffer.BlockCopy(workMessage, messageLength, protocolMessage, 0, workMessage.Length - messageLength);
                                workMessage = protocolMessage;
                            }
                            else
                            {
                                workMessage = null;
                            }

                            // Raised only after workMessage has advanced, and the loop repeats
                            // while bytes remain.
                            NewProtocolMessageReceived(this, currentMessage);
                            
                        } while (workMessage != null);
                    }
                    else if (DEFAULT_MESSAGE_MAX_TIME_DIFFERENCE < sw.ElapsedMilliseconds)
                    {
                        // Restarting sw keeps this from firing on every 30 ms pass. The reconnect
                        // is skipped while already CONNECTING.
                        Logger.AddEntry(LoggingLevelInfo.Error, Resources.strErrMessageTimeoutExceeded);
                        sw.Restart();
                        if (URConnectionStatus != URConnectionStatus.CONNECTING)
                        {
                            m_ReconnectToRobot.Set();
                        }
                    }
                    Thread.Sleep(m_readMessageDelay);
                }
                catch(Exception ex)
                {
                    Logger.AddEntry(LoggingLevelInfo.Error,  string.Format(Resources.strErrMessageReceive, ex.Message));
                    // The silence timer restarts, so the next check measures from this failure
                    // rather than from the last message.
                    sw.Restart();
                    m_ReconnectToRobot.Set();
                }
            }
        }

        /// <summary>
        /// Creates the RTDE socket and polls IsSocketConnected every 10 ms until connected or
        /// cancelled. It returns false on a null endpoint, a failed Init or cancellation, and moves
        /// to OPEN only on success.
        /// </summary>
        private bool OpenRTDE(IPEndPoint ipEndPointRTDE, CancellationToken token)
        {
            if (ipEndPointRTDE == null)
                return false;

            m_roboConnectionRTDE = new TcpIpClientDevice(ipEndPointRTDE);
            m_roboConnectionRTDE.DisableConnectCheck = true;
            if (!m_roboConnectionRTDE.Init())
            {
                m_roboConnectionRTDE.CloseSocket();
                m_roboConnectionRTDE.Dispose();
                m_roboConnectionRTDE = null;
                Logger.AddEntry(LoggingLevelInfo.Error, "Could not initialize RTDE.");
                return false;
            }

            while (
                !m_roboConnectionRTDE.IsSocketConnected &&
                !token.IsCancellationRequested)
            {
                // There is no time limit here; only the token ends a wait for a host that never
                // connects.
                Thread.Sleep(10);
            }

            if (!m_roboConnectionRTDE.IsSocketConnected)
                return false;
            m_rtdeState = RTDEState.OPEN;
            return true;
        }

        private bool CloseRTDE()
        {
            // Returns false in NONE or ERROR without touching the socket. Since CloseConnection
            // calls this on every close, m_roboConnectionRTDE is only dereferenced when RTDE was
            // opened.
            if (m_rtdeState != RTDEState.OPEN &&
                m_rtdeState != RTDEState.INITIALIZED &&
                m_rtdeState != RTDEState.STARTED)
                return false;

            if (m_rtdeState == RTDEState.STARTED)
            {
                // Cancels the RTDE reader's token, then sends a pause command before the socket is
                // closed.
                rtdeCancellation.Cancel();
                StopRTDE();
            }
            m_roboConnectionRTDE.CloseSocket();
            m_roboConnectionRTDE.Dispose();
            m_roboConnectionRTDE = null;
            m_rtdeState = RTDEState.NONE;
            return true;
        }

        /// <summary>
        /// Starting RTDE is only the negotiation, so the socket must already be OPEN via OpenRTDE.
        /// </summary>
        private bool StartRTDE()
        {
            return NegotiateRTDE();
        }

        /// <summary>
        /// Sends the pause command with an empty payload only when STARTED, ignores the send result
        /// and always returns true. It does not change the state; CloseRTDE resets it afterwards.
        /// </summary>
        private bool StopRTDE()
        {
            if (m_rtdeState == RTDEState.STARTED)
            {
                byte[] dummy = new byte[0];
                SendDataRTDE((byte)RTDECommand.RTDE_CONTROL_PACKAGE_PAUSE, dummy);
            }
            return true;
        }

        /// <summary>
        /// Runs four request steps: protocol version, control version, output setup and start. Each
        /// step sends a command, sleeps 300 ms and makes one receive. No reply means failure, but
        /// reply contents are not checked. The whole negotiation takes at least 1.2 s and reaches
        /// STARTED only if all four replies arrive.
        /// </summary>
        private bool NegotiateRTDE()
        {
            byte[] resultData;

            //Set protocol version
            byte[] payload = new byte[] { 0, 2 };
            // Clearing the buffer before each receive means the null check tests only this step's
            // reply.
            resultData = null;
            SendDataRTDE((byte)RTDECommand.RTDE_REQUEST_PROTOCOL_VERSION, payload);
            Thread.Sleep(300);
            if (!m_roboConnectionRTDE.ReceiveData(ref resultData, false) || resultData == null)
                return false;

            //Get URControl Version
            payload = new byte[] { };
            resultData = null;
            SendDataRTDE((byte)RTDECommand.RTDE_GET_URCONTROL_VERSION, payload);
            Thread.Sleep(300);
            if (!m_roboConnectionRTDE.ReceiveData(ref resultData, false) || resultData == null)
                return false;

            // Setup outputs
            byte[] variablesAsc = Encoding.ASCII.GetBytes("timestamp,actual_momentum");
            // ReadMessagesRTDE uses this as its data-versus-text threshold and keeps the last 17
            // bytes of longer replies.
            rtdeExpectedLength = 17;
            // The payload is the 8 frequency bytes followed by the 25 ASCII bytes of the variable
            // list, 33 bytes in all.
            byte[] frequency = BitConverter.GetBytes(rtdeFrequency).Reverse().ToArray();
            payload = new byte[variablesAsc.Length + frequency.Length];
            Buffer.BlockCopy(frequency, 0, payload, 0, frequency.Length);
            Buffer.BlockCopy(variablesAsc, 0, payload, frequency.Length, variablesAsc.Length);
            resultData = null;
            SendDataRTDE((byte)RTDECommand.RTDE_CONTROL_PACKAGE_SETUP_OUTPUTS, payload);
            Thread.Sleep(300);
            if (!m_roboConnectionRTDE.ReceiveData(ref resultData, false) || resultData == null)
                return false;

            //Start synchronization
            payload = new byte[] { };
            resultData = null;
            SendDataRTDE((byte)RTDECommand.RTDE_CONTROL_PACKAGE_START, payload);
            Thread.Sleep(300);

            if (!m_roboConnectionRTDE.ReceiveData(ref resultData, false) || resultData == null)
                return false;

            m_rtdeState = RTDEState.STARTED;
            return true;
        }

        private bool SendDataRTDE(byte command, byte[] payload)
        {
            // The 3-byte header is two length bytes and a command byte. The length counts the
            // whole packet: a 33-byte payload gives 36.
            int sendDataCount = 3 + payload.Length;
            byte[] sendData = new byte[sendDataCount];

            //Big endian length
            sendData[0] = BitConverter.GetBytes(sendDataCount)[1];
            // On a little-endian host, index 1 is the high byte and index 0 the low byte, so the
            // pair is written high-first. Only these two bytes are written, so totals up to 65,535
            // fit. Example: 36 becomes bytes 0 and 36.
            sendData[1] = BitConverter.GetBytes(sendDataCount)[0];

            //Command
            sendData[2] = command;

            Buffer.BlockCopy(payload, 0, sendData, 3, payload.Length);

            byte[] finalData = sendData;
            bool sendSucessful = m_roboConnectionRTDE.SendData(finalData, true);
            return sendSucessful;
        }

        /// <summary>
        /// Uses the same idle rule as the other readers. A reply at least rtdeExpectedLength bytes
        /// long is parsed as data; a shorter one is decoded as ASCII text. Exceptions are swallowed
        /// and the loop continues without a pause.
        /// </summary>
        private void ReadMessagesRTDE(CancellationToken cancelToken)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            while (URConnectionStatus != URConnectionStatus.NOT_CONNECTED && !cancelToken.IsCancellationRequested)
            {
                if (URConnectionStatus == URConnectionStatus.CONNECTING || m_ReconnectToRobot.WaitOne(0))
                {
                    Thread.Sleep(10);
                    continue;
                }

                try
                {
                    byte[] rtdeMessage = null;
                    bool messageReceived = m_roboConnectionRTDE.ReceiveData(ref rtdeMessage, true);
                    if (messageReceived && rtdeMessage != null)
                    {
                        sw.Restart();

                        int length = rtdeMessage.Length;

                        if (rtdeMessage.Length >= rtdeExpectedLength)
                        {
                            if (rtdeMessage.Length > rtdeExpectedLength)
                            {
                                // Only the trailing rtdeExpectedLength bytes are kept, so a reply
                                // with extra bytes in front is parsed from its end.
                                var tmp = new byte[rtdeExpectedLength];
                                Buffer.BlockCopy(rtdeMessage, rtdeMessage.Length - rtdeExpectedLength, tmp, 0, rtdeExpectedLength);
                                rtdeMessage = tmp;
                            }

                            // Reversing the 17 bytes and reading at offset 8 yields original bytes
                            // 1 to 8 as a big-endian double. Offset 0 below yields bytes 9 to 16,
                            // and byte 0 is not read.
                            double timeStamp = BitConverter.ToDouble(rtdeMessage.Reverse().ToArray(), 8);
                            double accumulatedMomentum = -1;
                            if (rtdeMessage.Length > 16)
                            {
                                accumulatedMomentum = BitConverter.ToDouble(rtdeMessage.Reverse().ToArray(), 0);

                                // The event is raised with a null sender rather than this
                                // instance.
                                NewRTDEDataReceived(null, new Tuple<string, object>("actual_momentum", accumulatedMomentum));
                            }

                            string debug = $"T: {timeStamp}, M: {accumulatedMomentum}";
                        }
                        else
                        {
                            string responseMessage = Encoding.ASCII.GetString(rtdeMessage, 0, length);
                        }
                    }

                    // A 1 ms pause, so this reader polls far more often than the other two.
                    Thread.Sleep(1);
                }
                catch
                {
                    continue;
                }
            }
        }
        #endregion
    }
}
