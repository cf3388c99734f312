/*
 * Drives provisioning against a backend. It tracks whether provisioning is unknown, in progress,
 * complete or failed, and lets one background (async) run and one on-demand (sync) run share that
 * state. Failed background runs are retried with a single-shot timer whose waits come from a
 * staged retry schedule. ProvisioningStart and ProvisioningComplete take the same sync flag, and
 * the status returned by the first is passed back into the second; completion then updates the
 * state, unhooks the network monitor or arms the retry timer, whose handler starts a new async
 * task. Network-up events shorten a pending wait, and power suspend and resume stop and restart
 * the timer. Helpers store JSON blobs in a data directory and exchange JSON with the backend.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Timers;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Globalization;

namespace Provisioner
{
    public delegate void ProvisioningCompleteHandler(bool isSuccess);

    public abstract class Provisioner
    {
        /// <summary>
        /// Static, so shared by every instance; set by CheckSGX and true only when the probe
        /// reports Enabled.
        /// </summary>
        protected static bool m_IsSgxEnabled = false;
        /// <summary>
        /// Static and shared by every instance; set by CheckME and true only when the probe reports
        /// Supported.
        /// </summary>
        protected static bool m_IsMeAvailable = false;
        /// <summary>
        /// Only read in this class. When true, Provision returns false and RestartProvisioningAsync
        /// returns at once.
        /// </summary>
        protected bool m_ProvisionerDisabled = false;
        /// <summary>
        /// Blob file names are concatenated straight onto this string, so it must carry its own
        /// trailing separator.
        /// </summary>
        protected readonly string m_ProgramDataDirectory;
        protected readonly string m_RestEndPoint;

        protected log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(Provisioner));

        private const string DEFAULT_SERVER = "https://api.backend.example";

        protected enum BackendSessionStates : int { S1 = 1, M3 = 3 };
        /// <summary>
        /// The ISABackEndUrl app setting wins when it holds any non-whitespace text; a missing,
        /// empty or blank setting falls back to DEFAULT_SERVER.
        /// </summary>
        public static string BackendServer
        {
            get
            {
                string backendServer = DEFAULT_SERVER;
                if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["ISABackEndUrl"]))
                {
                    backendServer = ConfigurationManager.AppSettings["ISABackEndUrl"];
                }
                return backendServer;
            }
        }
        /// <summary>
        /// Newtonsoft serializes these lower-case property names as they stand, so they form the
        /// JSON field names on the wire.
        /// </summary>
        protected class SigmaInfo
        {
            public string sessionid { get; set; }
            public int sessionstate { get; set; }
            public string data { get; set; }
        }

        /// <summary>
        /// Abort makes ProvisioningComplete return at once. Failed still runs its retry path but
        /// leaves state and slot alone.
        /// </summary>
        protected enum ProvisioningStartStatus { Success, Failed, Abort }
        private enum ProvisioningStatus { UNKNOWN, COMPLETE, IN_PROGRESS, FAILED }
        /// <summary>
        /// Which kind of run currently holds the start slot; written only under m_stateLock.
        /// </summary>
        private enum ProvisioningActiveStatus { NotActive, ActiveAsync, ActiveOnDemand }

        // constants
        private const int SEC = 1000;
        /// <summary>
        /// All timing constants are in milliseconds, the unit System.Timers.Timer.Interval and
        /// Thread.Sleep take.
        /// </summary>
        private const int MIN = 60000;
        private const int ON_DEMAND_WAIT_DEFAULT = 10 * SEC;
        private const int ON_DEMAND_WAIT_GRANULE = 1 * SEC;
        private const int NETWORK_STACK_DELAY = 10 * SEC;
        private const int NETWORK_CHECK_DELAY_MIN = 1 * MIN;
        private const int NETWORK_CHECK_DELAY_MAX = 10 * MIN;

        /// <summary>
        /// Written under m_stateLock but read without it by IsProvisioningComplete and
        /// IsProvisioningRunning.
        /// </summary>
        private ProvisioningStatus m_ProvisioningState = ProvisioningStatus.UNKNOWN;
        private ProvisioningActiveStatus m_ProvisioningActive = ProvisioningActiveStatus.NotActive;
        /// <summary>
        /// One timer is reused for every retry. ProvisioningComplete sets AutoReset false, so each
        /// arming fires once.
        /// </summary>
        private System.Timers.Timer m_ProvisioningTimer = new System.Timers.Timer();
        /// <summary>
        /// Non-null exactly while subscribed to NetworkChange.NetworkAvailabilityChanged, which
        /// keeps the handler from being added twice.
        /// </summary>
        private NetworkAvailabilityChangedEventHandler m_NaceHandler = null;
        /// <summary>
        /// Serializes callers of Provision, so on-demand requests run one at a time.
        /// </summary>
        private object m_onDemandLock = new object();
        private object m_stateLock = new object();

        /// <summary>
        /// Stage kinds of a retry schedule: fixed, multiply previous, add to previous, random
        /// range, repeat last, and restart from the first stage.
        /// </summary>
        protected enum DelayChangeType { CONST, MULTUP, SUMUP, RAND, FREEZE, WRAP }
        /// <summary>
        /// One stage of a retry schedule. The meaning of p1..p3 depends on the kind: RAND(low,
        /// high, maxIterations); CONST(value, maxIterations); MULTUP and SUMUP(operand, cap).
        /// FREEZE and WRAP take none.
        /// </summary>
        protected class ProvisioningRetryItem
        {
            public DelayChangeType dType;
            public uint numIterations;
            public uint maxIterations;
            public uint highValue;
            public uint lowValue;
            public uint opVal;

            public ProvisioningRetryItem(DelayChangeType dtype, uint p1 = 0, uint p2 = 0, uint p3 = 0)
            {
                dType = dtype;
                numIterations = 0;
                switch (dtype)
                {
                    case DelayChangeType.RAND:
                        lowValue = p1;
                        highValue = p2;
                        maxIterations = p3;
                        break;
                    case DelayChangeType.CONST:
                        opVal = p1;
                        maxIterations = p2;
                        break;
                    case DelayChangeType.MULTUP:
                        opVal = p1;
                        highValue = p2;
                        break;
                    case DelayChangeType.SUMUP:
                        opVal = p1;
                        highValue = p2;
                        break;
                    case DelayChangeType.FREEZE:
                    case DelayChangeType.WRAP:
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Walks its stages in order. CurrentDelay carries the last delay handed out, so MULTUP,
        /// SUMUP and FREEZE build on the previous stage's value.
        /// </summary>
        protected class ProvisioningRetry
        {
            public ProvisioningRetry() { Delays = new List<ProvisioningRetryItem>(); }
            public ProvisioningRetry(List<ProvisioningRetryItem> delays) { Delays = delays; }
            public List<ProvisioningRetryItem> Delays;
            private uint CurrentDelay = 0;
            private int CurrentIndex = 0;
            /// <summary>
            /// Static, so one generator serves every schedule instance.
            /// </summary>
            private static Random rndRetry = new Random();

            public int GetCurrentDelay()
            {
                return (int)CurrentDelay;
            }

            /// <summary>
            /// Returns a delay in milliseconds, -1 once every stage is used up, or -2 for an empty
            /// list or a stage that cannot produce a value. A used-up stage advances CurrentIndex
            /// and recurses into the next.
            /// </summary>
            public int GetDelay()
            {
                if (Delays == null || Delays.Count == 0)
                {
                    return -2;
                }

                if (CurrentIndex >= Delays.Count)
                {
                    return -1;
                }

                uint retDelay;
                switch (Delays[CurrentIndex].dType)
                {
                    case DelayChangeType.RAND:
                        // Random.Next needs low below high to give a range, so equal or inverted
                        // bounds are treated as malformed.
                        if (Delays[CurrentIndex].lowValue >= Delays[CurrentIndex].highValue)
                        {
                            return -2;
                        }
                        Delays[CurrentIndex].numIterations++;
                        // maxIterations 0 means unlimited. With 3, calls one to three return
                        // random values and the fourth moves on.
                        if (Delays[CurrentIndex].maxIterations > 0 && Delays[CurrentIndex].numIterations > Delays[CurrentIndex].maxIterations)
                        {
                            CurrentIndex++;
                            return GetDelay();
                        }

                        // Random.Next excludes the upper bound, so RAND(60000, 600000) yields
                        // 60000..599999.
                        retDelay = (uint)rndRetry.Next((int)Delays[CurrentIndex].lowValue, (int)Delays[CurrentIndex].highValue);
                        if (retDelay <= 0) return -2;
                        break;
                    case DelayChangeType.CONST:
                        Delays[CurrentIndex].numIterations++;
                        // Unlike RAND, a CONST stage with maxIterations 0 is skipped at once,
                        // because the first increment already exceeds zero.
                        if (Delays[CurrentIndex].numIterations > Delays[CurrentIndex].maxIterations)
                        {
                            CurrentIndex++;
                            return GetDelay();
                        }
                        retDelay = Delays[CurrentIndex].opVal;
                        if (retDelay <= 0) return -2;
                        break;
                    case DelayChangeType.MULTUP:
                        // Needs a previous nonzero delay, so MULTUP cannot be the first stage.
                        // Example: previous 60000 and operand 2 give 120000, then 240000, until
                        // the product passes the cap.
                        if (CurrentDelay <= 0) return -2;
                        retDelay = CurrentDelay * Delays[CurrentIndex].opVal;
                        if (retDelay > Delays[CurrentIndex].highValue)
                        {
                            CurrentIndex++;
                            return GetDelay();
                        }
                        break;
                    case DelayChangeType.SUMUP:
                        // Example with the default schedule: if RAND last gave 300000, SUMUP
                        // yields 900000, 1500000, 2100000, 2700000 and 3300000. The next sum,
                        // 3900000, passes the 3600000 cap, so the schedule moves to FREEZE.
                        if (Delays[CurrentIndex].opVal == 0) return -2;
                        retDelay = CurrentDelay + Delays[CurrentIndex].opVal;
                        if (retDelay > Delays[CurrentIndex].highValue)
                        {
                            CurrentIndex++;
                            return GetDelay();
                        }
                        break;
                    case DelayChangeType.FREEZE:
                        // Repeats the last delay indefinitely; -2 when no delay has been handed
                        // out yet.
                        if (CurrentDelay <= 0)
                        {
                            return -2;
                        }
                        retDelay = CurrentDelay;
                        break;
                    case DelayChangeType.WRAP:
                        // Restarts the schedule from its first stage. At index 0 that restart
                        // would recurse without end, so it is refused.
                        if (CurrentIndex == 0) return -2;
                        ResetDelay();
                        return GetDelay();
                    default:
                        return -2;
                }

                // Only successful paths reach here, so CurrentDelay always holds the last value
                // actually returned.
                CurrentDelay = retDelay;
                return (int)retDelay;
            }

            /// <summary>
            /// Passes no third parameter, so a RAND stage added this way gets maxIterations 0 and
            /// never ends.
            /// </summary>
            public void AddDelay(DelayChangeType dtype, uint p1 = 0, uint p2 = 0)
            {
                Delays.Add(new ProvisioningRetryItem(dtype, p1, p2));
            }

            public void ClearDelay()
            {
                Delays.Clear();
            }

            /// <summary>
            /// Clears every stage's counter and the carried delay, so the next GetDelay starts
            /// fresh at the first stage.
            /// </summary>
            public void ResetDelay()
            {
                for (int i = 0; i < Delays.Count; i++)
                {
                    Delays[i].numIterations = 0;
                }
                CurrentIndex = 0;
                CurrentDelay = 0;
            }
        }

        /// <summary>
        /// Default async retry schedule: three random waits of 1 to 10 minutes, then waits growing
        /// by 10 minutes up to 60 minutes, then the last wait repeated forever.
        /// </summary>
        protected ProvisioningRetry ProvisioningFailedRetry = new ProvisioningRetry(new List<ProvisioningRetryItem>()
        {
            new ProvisioningRetryItem(DelayChangeType.RAND, NETWORK_CHECK_DELAY_MIN, NETWORK_CHECK_DELAY_MAX, 3),

            new ProvisioningRetryItem(DelayChangeType.SUMUP, NETWORK_CHECK_DELAY_MAX, 60 * MIN),

            // terminal state
            new ProvisioningRetryItem(DelayChangeType.FREEZE)
        });

        /// <summary>
        /// With sync true this backs the on-demand path, and Provision blocks on the returned task.
        /// </summary>
        protected abstract Task StartProvisioningTask(bool sync = false);
        private static Random noNetRetry = new Random();
        /// <summary>
        /// Static and set only after a probe returns without throwing, so a throwing probe is tried
        /// again on the next construction.
        /// </summary>
        private static bool m_SgxChecked = false;
        private static bool m_MeChecked = false;

        /// <summary>
        /// Runs Initialize right away, which creates the data directory and runs the platform
        /// probes.
        /// </summary>
        public Provisioner(string endpoint, string BlobDirectory)
        {
            m_RestEndPoint = endpoint;
            m_ProgramDataDirectory = BlobDirectory;
            Initialize();
        }

        public bool IsProvisioningComplete()
        {
            return m_ProvisioningState == ProvisioningStatus.COMPLETE;
        }

        public bool IsProvisioningRunning()
        {
            return m_ProvisioningState == ProvisioningStatus.IN_PROGRESS;
        }

        public bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Claims the run slot for an async or on-demand run and marks the state IN_PROGRESS. The
        /// caller must pass the returned status to ProvisioningComplete with the same sync flag.
        /// </summary>
        protected ProvisioningStartStatus ProvisioningStart(bool sync)
        {
            lock (m_stateLock)
            {
                // Allow sync start during async start. Allow async start during sync start.
                // Do not allow another sync start, or another async start.
                if (!sync)
                {
                    if (m_ProvisioningActive == ProvisioningActiveStatus.ActiveAsync)
                    {
                        m_Log.Error("Start failed: async start during async provisioning");
                        return ProvisioningStartStatus.Abort;
                    }

                    // Returns Failed rather than Abort. ProvisioningComplete then skips the state
                    // update but still consumes a retry step, and it arms the timer while the
                    // on-demand run keeps the state IN_PROGRESS.
                    if (m_ProvisioningActive == ProvisioningActiveStatus.ActiveOnDemand)
                    {
                        m_Log.Error("Start failed: async start during on-demand provisioning");
                        return ProvisioningStartStatus.Failed;
                    }
                }
                else
                {
                    if (m_ProvisioningActive != ProvisioningActiveStatus.NotActive)
                    {
                        m_Log.ErrorFormat("Start failed: on-demand start during {0} provisioning", (m_ProvisioningActive == ProvisioningActiveStatus.ActiveAsync) ? "async" : "on-demand");
                        return ProvisioningStartStatus.Abort;
                    }
                }

                // Only a fresh async start hooks the network monitor. Resetting the schedule at
                // that point makes a new async run begin again from the first retry stage.
                if (m_ProvisioningState != ProvisioningStatus.IN_PROGRESS && !sync && m_NaceHandler == null)
                {
                    m_Log.Debug("enable network monitor");
                    m_NaceHandler = new NetworkAvailabilityChangedEventHandler(NetworkChangeEventHandler);
                    NetworkChange.NetworkAvailabilityChanged += m_NaceHandler;
                    ProvisioningFailedRetry.ResetDelay();
                }

                m_ProvisioningActive = (sync) ? ProvisioningActiveStatus.ActiveOnDemand : ProvisioningActiveStatus.ActiveAsync; // Ensure async/sync is set ahead of state
                m_ProvisioningState = ProvisioningStatus.IN_PROGRESS;
            }

            return ProvisioningStartStatus.Success;
        }

        /// <summary>
        /// Releases the slot and sets the final state for a started run. For an async failure with
        /// retries left, the state stays IN_PROGRESS and the retry timer is armed.
        /// </summary>
        protected void ProvisioningComplete(ProvisioningStartStatus startStatus, bool success, bool sync)
        {
            ProvisioningStatus newState = m_ProvisioningState;
            int delay = 0;

            m_Log.DebugFormat("ProvisioningComplete(startStatus={0}, success={1}, sync={2})", startStatus, success, sync);
            if (startStatus == ProvisioningStartStatus.Abort)
            {
                // do not stop the monitor, because the one that succeeded probably needs it
                return;
            }

            if (!sync)
            {
                // possibly never set
                delay = ProvisioningFailedRetry.GetDelay();
            }

            if (startStatus == ProvisioningStartStatus.Success)
            {
                // The slot and the state are changed under m_stateLock, so a start on another thread
                // sees both or neither, and this completion can not overwrite its state.
                lock (m_stateLock)
                {
                    m_ProvisioningActive = ProvisioningActiveStatus.NotActive;

                    if (success)
                    {
                        newState = ProvisioningStatus.COMPLETE;
                    }
                    else
                    {
                        if (sync)
                        {
                            newState = ProvisioningStatus.FAILED;
                        }
                        else
                        {
                            // start retry depending on state.
                            if (delay >= 0)
                            {
                                // try again with delay based on state. keep monitor on.
                            }
                            else
                            {
                                // GetDelay returned -1 or -2, meaning the schedule is used up or
                                // malformed, so the async run ends as failed.
                                newState = ProvisioningStatus.FAILED;
                                m_Log.Error("Async provisioning failed. no more retry attempts, provisioning terminated");
                            }
                        }
                    }

                    // When an async retry is pending the state stays IN_PROGRESS and nothing
                    // changes here, so the network monitor stays hooked for
                    // NetworkChangeEventHandler.
                    if (newState != m_ProvisioningState)
                    {
                        m_Log.Debug(String.Format("State change: {0} -> {1}", m_ProvisioningState, newState));
                        m_ProvisioningState = newState;
                        if (!sync && m_NaceHandler != null)
                        {
                            m_Log.Debug("disable network monitor");
                            NetworkChange.NetworkAvailabilityChanged -= m_NaceHandler;
                            m_NaceHandler = null;
                        }
                    }
                }
            }

            // retry async start failures
            if (!sync && !success && IsProvisioningRunning())
            {
                // The random offline wait replaces the scheduled delay, even though that step was
                // already taken from the schedule.
                if (!IsNetworkAvailable())
                {
                    // In case of sufficiently long provisioning network outages, we may be in this path
                    // more frequently than the normal delays. In such cases the delay should be larger, and
                    // we don't want that delay reset when the network comes back up briefly. Rand(60s, MaxDelay)
                    // guarantees that it won't be any less.
                    m_Log.Debug("Network not available");
                    delay = noNetRetry.Next(NETWORK_CHECK_DELAY_MIN, NETWORK_CHECK_DELAY_MAX);
                }

                // Only a positive delay arms the timer. When GetDelay failed, the state was set to
                // FAILED above and this block is not reached.
                if (delay > 0)
                {
                    m_Log.DebugFormat("Async provisioning failed, wait {0} seconds before retry", delay / SEC);
                    m_ProvisioningTimer.AutoReset = false;
                    // The handler removes itself when it fires, so adding it on each arming leaves
                    // one subscription per wait.
                    m_ProvisioningTimer.Elapsed += ProvisioningTimer_Elapsed_ProvisioningFailure;
                    m_ProvisioningTimer.Interval = delay;
                    m_ProvisioningTimer.Start();
                }
            }

        }

        /// <summary>
        /// maxWait is in milliseconds. Returns true only if the state is COMPLETE when the call
        /// finishes.
        /// </summary>
        public bool Provision(uint maxWait = (uint)ON_DEMAND_WAIT_DEFAULT)
        {

            if (m_ProvisionerDisabled)
            {
                m_Log.Debug("Provisioner disabled");
                return false;
            }

            lock (m_onDemandLock)
            {
                // Runs a blocking on-demand task when nothing is in progress. It also runs one
                // when the state is IN_PROGRESS but no slot is held, which is the case while an
                // async retry waits on the timer.
                if (!IsProvisioningRunning() || m_ProvisioningActive == ProvisioningActiveStatus.NotActive)
                {
                    StartProvisioningTask(true).Wait();
                }
                else
                {
                    // wait for concurrent async provisioning to finish
                    uint i = 0;
                    // A do-while, so even maxWait 0 sleeps once. With the default 10000 it checks
                    // at most ten times, about one second apart.
                    do
                    {
                        Thread.Sleep(ON_DEMAND_WAIT_GRANULE);
                        if (m_ProvisioningActive == ProvisioningActiveStatus.NotActive)
                        {
                            break;
                        }
                        i += (uint)ON_DEMAND_WAIT_GRANULE;
                    } while (i < maxWait);
                }
            }

            return IsProvisioningComplete();
        }

        /// <summary>
        /// Starts a new async run when none is in progress. When a retry is pending, it shortens
        /// the wait instead of starting another run.
        /// </summary>
        public void RestartProvisioningAsync()
        {
            if (m_ProvisionerDisabled)
            {
                m_Log.Debug("Provisioner disabled");
                return;
            }

            m_Log.DebugFormat("Restart async provisioning from state {0}", m_ProvisioningState);
            if (!IsProvisioningRunning())
            {
                StartProvisioningTask();
            }
            else
            {
                // Enabled means a retry wait is pending. Assigning Interval restarts the count, so
                // the retry fires after about 100 ms.
                if (m_ProvisioningTimer.Enabled)
                {
                    // re-try asap
                    m_Log.Debug("Forced timer expiry");
                    m_ProvisioningTimer.Interval = 100;
                    m_ProvisioningTimer.Start();
                }
            }
        }

        #region EVENT HANDLERS

        /// <summary>
        /// Unsubscribes before starting, so a later arming in ProvisioningComplete adds exactly one
        /// handler. The started task is not awaited here.
        /// </summary>
        private void ProvisioningTimer_Elapsed_ProvisioningFailure(object sender, ElapsedEventArgs e)
        {
            m_ProvisioningTimer.Elapsed -= ProvisioningTimer_Elapsed_ProvisioningFailure;
            StartProvisioningTask();
        }

        private void NetworkChangeEventHandler(object sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                m_Log.Debug("Network UP.");

                // A pending retry wait is cut to NETWORK_STACK_DELAY (10 s) when the network comes
                // up. A network-down event is only logged.
                if (!IsProvisioningComplete() && m_ProvisioningTimer.Enabled)
                {
                    m_Log.DebugFormat("timer interval reset to {0}", NETWORK_STACK_DELAY);

                    m_ProvisioningTimer.Interval = NETWORK_STACK_DELAY;
                    m_ProvisioningTimer.Start();
                }
            }
            else
            {
                m_Log.Debug("Network DOWN.");
            }
        }
        #endregion //Event handlers

        /// <summary>
        /// Runs the probe at most once per process. A NeedsReboot result still leaves
        /// m_IsSgxEnabled false.
        /// </summary>
        private void CheckSGX()
        {
            if (m_SgxChecked) return;

            try
            {
                PlatformCaps.CapsDetector detector = new PlatformCaps.CapsDetector();
                int sgxEnabledRes = detector.EnableSGX();

                m_IsSgxEnabled = sgxEnabledRes == (int)PlatformCaps.EnabledRes.Enabled;
                m_SgxChecked = true;

                switch (sgxEnabledRes)
                {
                    case (int)PlatformCaps.EnabledRes.Enabled:
                        m_Log.Info("SGX is enabled in the BIOS");
                        break;
                    case (int)PlatformCaps.EnabledRes.NeedsReboot:
                        m_Log.Info("SGX was disabled in the BIOS, but will be enabled after reboot");
                        break;
                    default:
                        m_Log.Info("SGX is disabled in the BIOS or not present");
                        break;
                }
            }
            catch (Exception e)
            {
                // we expect failure on non-Intel systems, so suppress logging in that case
                if (e.GetType() != typeof(System.IO.FileNotFoundException))
                {
                    // Only FileNotFoundException is logged at no level; every other exception type
                    // is logged as a warning.
                    m_Log.Warn("Unexpected exception from SGX detection: " + e.GetType());
                }
            }

        }

        /// <summary>
        /// Runs the probe at most once per process. Only Supported sets m_IsMeAvailable;
        /// NotSupported, JHIERROR and any other result leave it false.
        /// </summary>
        private void CheckME()
        {
            if (m_MeChecked) return;

            try
            {
                PlatformCaps.CapsDetector detector = new PlatformCaps.CapsDetector();
                int meCapable = detector.MECapable();

                m_IsMeAvailable = meCapable == (int)PlatformCaps.MECapable.Supported;
                m_MeChecked = true;

                switch (meCapable)
                {
                    case (int)PlatformCaps.MECapable.Supported:
                        m_Log.Info("Platform is ME capable");
                        break;
                    case (int)PlatformCaps.MECapable.NotSupported:
                        m_Log.Info("ME firmware version is not supported, ME applet provisioning and flows disabled");
                        break;
                    case (int)PlatformCaps.MECapable.JHIERROR:
                        m_Log.Info("ME JHI services not installed, ME applet provisioning and flows disabled");
                        break;
                    default:
                        m_Log.Info("Platform is not ME capable, ME applet provisioning and flows disabled");
                        break;
                }

                string meVersion = detector.MEVersion();
                // An empty version string is logged as a failure, not thrown.
                if (meVersion.Length == 0) 
                {
                    m_Log.Warn("MEVersion failed");
                }
                else
                {
                    m_Log.DebugFormat("ME FW version: " + meVersion);
                }
            }
            catch (Exception ex)
            {
                m_Log.Warn("Exception from ME capability check: " + ex.GetType());
            }
        }

        /// <summary>
        /// Directory creation and both probes share one try block, so a failure to create the
        /// directory also skips the probes.
        /// </summary>
        private void Initialize()
        {
            try
            {
                System.IO.Directory.CreateDirectory(m_ProgramDataDirectory);

                CheckSGX();
                CheckME();

            }
            catch (Exception ex)
            {
                m_Log.Error("BAD EXCEPTION", ex);
            }
        }

        /// <summary>
        /// Stopping leaves the state IN_PROGRESS, so PowerResume can restart the same pending wait.
        /// </summary>
        public void PowerSuspend()
        {
            m_Log.Debug(string.Format("State = {0}", m_ProvisioningState));

            if (IsProvisioningRunning())
            {
                m_Log.Debug("Stop timer");
                m_ProvisioningTimer.Stop();
            }
        }

        public void PowerResume()
        {
            m_Log.Debug(string.Format("State = {0}", m_ProvisioningState));

            // Start restarts the count with the current Interval rather than resuming the time
            // left.
            if (IsProvisioningRunning())
            {
                m_Log.Debug("Restart timer");
                m_ProvisioningTimer.Start();
            }
        }

        /// <summary>
        /// The file name is appended to the directory with no separator, so the directory string is
        /// expected to end with one. Returns false when the blob could not be stored.
        /// </summary>
        protected bool WriteProvisionBlob<T>(T blob, string fileName) where T : class
        {
            try
            {
                m_Log.Debug("Serialize the blob data before saving");
                // Serialized with Newtonsoft defaults; File.WriteAllText replaces any existing
                // file of that name.
                string serializedBlob = JsonConvert.SerializeObject(blob);

                File.WriteAllText(m_ProgramDataDirectory + fileName, serializedBlob);
                m_Log.Debug("Blob data has been stored successfully.");
                return true;
            }
            catch (Exception ex)
            {
                m_Log.Error("EXCEPTION While writing the blob -:", ex);
            }
            return false;
        }

        /// <summary>
        /// Returns null for a missing file and also for read or parse errors, so callers cannot
        /// tell these cases apart.
        /// </summary>
        protected T LoadProvisionBlob<T>(string fileName) where T : class
        {
            try
            {
                if (!File.Exists(m_ProgramDataDirectory + fileName))
                {
                    m_Log.Debug("Provision blob missing: " + m_ProgramDataDirectory + fileName);
                    return null;
                }

                m_Log.Debug("Read the blob and DeSerialize data");
                T blob = JsonConvert.DeserializeObject<T>(File.ReadAllText(m_ProgramDataDirectory + fileName));

                m_Log.Debug("We have the needed Blob");
                return blob;

            }
            catch (Exception ex)
            {
                m_Log.Error("EXCEPTION While loading the blob -:", ex);
                return null;
            }
        }

        private enum HttpMethods { Get, Post};

        /// <summary>
        /// The same type serves as both request body and expected response shape.
        /// </summary>
        protected async Task<T> PostDataToBackEnd<T>(T sigma, string restEndPoint) where T : class
        {
            return await PostOrGetData(sigma, restEndPoint, HttpMethods.Post );
        }

        protected async Task<T> GetDataFromBackEnd<T>(string restEndPoint) where T : class
        {
            return await PostOrGetData<T>(null, restEndPoint, HttpMethods.Get);
        }

        /// <summary>
        /// Creates a new HttpClient per call. Returns the deserialized body for a 2xx response, and
        /// null for any other status, a network error or a parse failure.
        /// </summary>
        private async Task<T> PostOrGetData<T>(T sigma, string restEndPoint, HttpMethods httpMethod = HttpMethods.Post) where T : class
        {
            using (var hClient = new HttpClient())
            {
                try
                {
                    T backEndResponse = null;

                    hClient.DefaultRequestHeaders.Accept.Clear();
                    hClient.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue(CultureInfo.CurrentCulture.Name));
                    // The header value is the word TOKEN, a space, then the Base64ApiKey value.
                    hClient.DefaultRequestHeaders.Add("Authorization", "TOKEN " + Base64ApiKey);
                    hClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    m_Log.Debug("Communicating with server :-" + restEndPoint);
                    m_Log.Debug("Serialize the sigma data before posting");
                    HttpResponseMessage httpResult = null;

                    switch (httpMethod)
                    {
                        case HttpMethods.Get:
                            httpResult = await hClient.GetAsync(restEndPoint);
                            break;
                        case HttpMethods.Post:
                            var jsonPostBody = JsonConvert.SerializeObject(sigma);
                            m_Log.DebugFormat("Posting Serialized sigma data", jsonPostBody);
                            httpResult = await hClient.PostAsync(new Uri(restEndPoint),new StringContent(jsonPostBody, Encoding.UTF8, "application/json"));
                            break;
                    }

                    // A success status code is required before the body is read; any other
                    // response produces the warning and a null result.
                    if (httpResult != null && httpResult.IsSuccessStatusCode)
                    {
                        string httpResponse = await httpResult.Content.ReadAsStringAsync();
                        m_Log.DebugFormat("We got the Backend Response", httpResponse);
                        backEndResponse = JsonConvert.DeserializeObject<T>(httpResponse);
                    }
                    else
                    {
                        m_Log.Warn("Http call ISA Backend did not succeed.");
                    }

                    return backEndResponse;
                }
                catch (HttpRequestException ex)
                {
                    // Checks availability only to choose the log message; the result is null
                    // either way.
                    if (!IsNetworkAvailable())
                    {
                        m_Log.Error("Network Connection is Unavailable!");
                    }
                    else
                    {
                        m_Log.Error("Failure Transacting with backend server :", ex);
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    m_Log.Error("Failure Transacting with backend server :", ex);
                    return null;
                }
                finally
                {
                    hClient.Dispose();
                }
            }
        }

        /// <summary>
        /// Encodes the key string's ASCII bytes as Base64, recomputed on every access.
        /// </summary>
        private string Base64ApiKey
        {
            get
            {
                string apiKey = "YOUR_API_KEY";
                var plainTextBytes = Encoding.ASCII.GetBytes(apiKey);
                return Convert.ToBase64String(plainTextBytes);
            }
        }
    }
}
