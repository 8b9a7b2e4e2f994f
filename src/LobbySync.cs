/*
 * Carries the station upgrade state and purchase traffic between host and clients of a co-op
 * lobby, through GameBridge. Tick must run on the game thread each frame. It (re)subscribes to the
 * current lobby service's message event, drains the messages the callback queued, and prunes
 * stored results on a half-second poll. Incoming requests reach PurchaseRequested only on the
 * host. Incoming results are stored by request id until TryTakeResult takes them or they expire.
 * PublishState writes the host's state to lobby data only when it differs from what was last
 * published. StationSyncProtocol builds and parses all message text; this class only moves it.
 */
using System;
using System.Collections.Generic;
using HellishStacks.Core;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using Il2CppScheduleOne.Networking;
using UnityEngine;

namespace HellishStacks
{
    /// <summary>
    /// Host wins, clients are mirrors. The lobby owner holds the save and the station upgrade count.
    ///
    /// STATE travels through lobby data: the host publishes the whole state on one well-known key and every
    /// player reads it back.
    ///
    /// REQUESTS AND RESULTS travel as lobby messages. A client sends a purchase request carrying the purchase count
    /// it expects; the host handles it and answers with a result keyed by the request id, which the client picks up.
    ///
    /// Lobby messages arrive on a callback, so they are only queued there and handled later on the game thread.
    /// </summary>
    internal sealed class LobbySync : IDisposable
    {
        /// <summary>
        /// The host writes this exact key and every player reads it, so all players must agree on
        /// it.
        /// </summary>
        public const string StateKey = "__hs_station_speed_state";

        /// <summary>How often stored results are pruned.</summary>
        private const float PollSeconds = 0.5f;

        /// <summary>How often the message subscription is re-established if it has not taken.</summary>
        private const float SubscribeRetrySeconds = 2f;

        /// <summary>How long a host result is kept waiting for the client to take it.</summary>
        private const float ResultLifetimeSeconds = 30f;

        /// <summary>
        /// These caps keep memory bounded when results go untaken or messages arrive faster than
        /// they are drained; once the queue is full, new messages are dropped.
        /// </summary>
        private const int MaxStoredResults = 16;
        private const int MaxQueuedMessages = 64;

        /// <summary>
        /// The managed handler and its converted delegate are kept in fields so the exact delegate
        /// that was added can later be removed, and so both stay referenced while subscribed.
        /// </summary>
        private Action<string> _messageHandler;
        private Il2CppSystem.Action<string> _messageDelegate;
        /// <summary>
        /// Service and lobby pointer captured at subscription time; a change in either one triggers
        /// a fresh subscription.
        /// </summary>
        private ILobbyService _subscribedService;
        private IntPtr _subscribedLobbyPointer;
        private float _nextSubscribeAttempt;
        private float _nextPoll;

        private readonly Dictionary<string, StoredResult> _results = new Dictionary<string, StoredResult>(StringComparer.Ordinal);
        private readonly Queue<string> _incoming = new Queue<string>();
        private readonly object _incomingLock = new object();
        /// <summary>
        /// The last state string and lobby id that were written successfully, used to skip
        /// rewriting identical data.
        /// </summary>
        private string _publishedState = "";
        private ulong _publishedLobbyId;
        /// <summary>
        /// After a failed write, further publishes wait one second.
        /// </summary>
        private float _nextPublishAttempt;
        /// <summary>
        /// Shared by subscription and message failures, so each distinct error is logged once
        /// rather than on every retry.
        /// </summary>
        private string _lastError = "";

        /// <summary>Host side: a client asked to spend. Handled on the game thread because it touches the save.</summary>
        public event Action<string, int> PurchaseRequested;

        public bool InLobby { get { return GameBridge.InLobby(); } }
        /// <summary>
        /// Outside a lobby this is false even though GameBridge.IsHost answers true there, so
        /// host-only lobby actions require a lobby.
        /// </summary>
        public bool IsHost { get { return InLobby && GameBridge.IsHost(); } }

        /// <summary>True only when the subscription is on the lobby service the run is actually using.</summary>
        public bool Ready
        {
            get
            {
                try
                {
                    if (!GameBridge.InLobby()) return false;
                    ILobbyService service = GameBridge.LobbyService();
                    if (service == null || _subscribedService == null) return false;
                    // Compares native pointers, so two wrappers around the same service count as a
                    // match.
                    return _subscribedService.Pointer == service.Pointer;
                }
                catch { return false; }
            }
        }

        public void Tick()
        {
            EnsureSubscribed();
            DrainIncoming();

            if (Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + PollSeconds;
            PruneResults();
        }

        private void DrainIncoming()
        {
            // The queue is copied and cleared under the lock and handled outside it, so handling a
            // message never holds the lock the callback needs.
            List<string> batch = null;
            lock (_incomingLock)
            {
                if (_incoming.Count == 0) return;
                batch = new List<string>(_incoming);
                _incoming.Clear();
            }
            for (int i = 0; i < batch.Count; i++) HandleMessage(batch[i]);
        }

        private void EnsureSubscribed()
        {
            // Leaving the lobby does not unsubscribe; the old subscription stays until a different
            // service or lobby is seen.
            if (!GameBridge.InLobby()) return;
            if (Time.unscaledTime < _nextSubscribeAttempt) return;
            // The whole check is throttled to every two seconds, so a lobby change can take up to
            // that long to be picked up.
            _nextSubscribeAttempt = Time.unscaledTime + SubscribeRetrySeconds;

            IntPtr pointer = GameBridge.LobbyPointer();
            ILobbyService service = GameBridge.LobbyService();
            if (service == null) return;

            bool alreadyOnLive = _subscribedService != null;
            if (alreadyOnLive)
            {
                try { alreadyOnLive = _subscribedService.Pointer == service.Pointer; }
                catch { alreadyOnLive = false; }
            }
            // Resubscribes when either the service or the lobby object differs; for example, a new
            // lobby on the same service changes only the pointer, and the handler is moved over.
            if (alreadyOnLive && pointer == _subscribedLobbyPointer) return;

            // The old delegate is removed first, so a message is never queued twice by two live
            // subscriptions.
            Unsubscribe();

            try
            {
                _messageHandler = OnLobbyMessage;
                // The managed method must be converted to an Il2Cpp delegate before the native
                // event can hold it.
                _messageDelegate = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(_messageHandler);
                service.OnLobbyMessage += _messageDelegate;
                _subscribedService = service;
                _subscribedLobbyPointer = pointer;
                _lastError = "";
                HellishStacksMod.Log("[station speed] lobby sync attached.");
            }
            catch (Exception ex)
            {
                string message = ex.GetType().Name + ": " + ex.Message;
                if (message != _lastError)
                {
                    _lastError = message;
                    HellishStacksMod.Log("[station speed] lobby subscription failed: " + message);
                }
                // On failure all subscription state is cleared, so Ready reports false and the
                // next attempt starts fresh.
                _messageDelegate = null;
                _messageHandler = null;
                _subscribedService = null;
                _subscribedLobbyPointer = IntPtr.Zero;
            }
        }

        private void OnLobbyMessage(string message)
        {
            // Only queue here; the drain happens on the Unity thread.
            try
            {
                lock (_incomingLock)
                {
                    // At 64 queued messages, further arrivals are dropped until the next drain
                    // empties the queue.
                    if (_incoming.Count < MaxQueuedMessages) _incoming.Enqueue(message);
                }
            }
            catch { }
        }

        private void HandleMessage(string message)
        {
            string requestId;
            int expected;
            string code;
            try
            {
                if (string.IsNullOrEmpty(message)) return;

                // A message is tried as a request first and then as a result; text that parses as
                // neither is ignored.
                if (StationSyncProtocol.TryParseRequest(message, out requestId, out expected))
                {
                    if (!IsHost) return;   // clients never reply to a request
                    // The event is copied to a local before the null check, so a handler removed
                    // between the check and the call cannot cause a null call.
                    Action<string, int> purchase = PurchaseRequested;
                    if (purchase != null) purchase(requestId, expected);
                    return;
                }

                if (StationSyncProtocol.TryParseResult(message, out requestId, out code))
                {
                    // A repeated request id overwrites the earlier result and its arrival time.
                    _results[requestId] = new StoredResult { Code = code, At = Time.unscaledTime };
                    PruneResults();
                }
            }
            catch (Exception ex)
            {
                string text = ex.GetType().Name + ": " + ex.Message;
                if (text != _lastError)
                {
                    _lastError = text;
                    HellishStacksMod.Log("[station speed] lobby message failed: " + text);
                }
            }
        }

        /// <summary>
        /// Host heartbeat. Publishes the current count so a client that joined mid-game starts already correct.
        /// </summary>
        public bool PublishState(StationUpgradeRules rules, int purchases, bool canBuy)
        {
            if (!InLobby || !IsHost) return false;

            string formatted = StationSyncProtocol.FormatState(rules, purchases, canBuy);
            if (formatted == null) return false;

            ulong lobbyId = GameBridge.LobbyId();
            // Identical state in the same lobby counts as already published and costs no write; a
            // zero lobby id never matches, so its state is always written.
            if (lobbyId != 0UL && lobbyId == _publishedLobbyId && formatted == _publishedState) return true;
            if (Time.unscaledTime < _nextPublishAttempt) return false;

            if (!GameBridge.SetLobbyData(StateKey, formatted))
            {
                _nextPublishAttempt = Time.unscaledTime + 1f;
                return false;
            }

            // Recorded only after a successful write, so after a failure the next identical call
            // retries once the one-second wait has passed.
            _publishedLobbyId = lobbyId;
            _publishedState = formatted;
            return true;
        }

        /// <summary>What the shared lobby currently says, or false when nothing has been published yet.</summary>
        public bool TryGetState(out int purchases, out StationUpgradeRules rules, out bool canBuy)
        {
            purchases = 0;
            rules = null;
            canBuy = false;
            if (!InLobby) return false;

            string formatted;
            if (!GameBridge.TryGetLobbyData(StateKey, out formatted)) return false;
            // True only when the key holds text that StationSyncProtocol can parse.
            return StationSyncProtocol.TryParseState(formatted, out purchases, out rules, out canBuy);
        }

        public bool RequestPurchase(string requestId, int expectedPurchases)
        {
            // Only a non-host inside a lobby sends requests, so the host never sends a request to
            // itself.
            if (!InLobby || IsHost) return false;
            string formatted = StationSyncProtocol.FormatRequest(requestId, expectedPurchases);
            return formatted != null && GameBridge.SendLobbyMessage(formatted);
        }

        public bool PublishResult(string requestId, string code)
        {
            // Checks IsHost only; outside a lobby IsHost is false, so nothing is sent.
            if (!IsHost) return false;
            string formatted = StationSyncProtocol.FormatResult(requestId, code);
            return formatted != null && GameBridge.SendLobbyMessage(formatted);
        }

        public bool TryTakeResult(string requestId, out string code)
        {
            code = null;
            StoredResult stored;
            if (!_results.TryGetValue(requestId, out stored)) return false;
            // The result is removed as soon as it is found, even when expired, so each id can be
            // taken at most once.
            _results.Remove(requestId);
            // Example: a result stored at 100 s and looked up at 131 s is past the 30 s lifetime,
            // so false is returned and the code is discarded.
            if (Time.unscaledTime - stored.At > ResultLifetimeSeconds) return false;
            code = stored.Code;
            return true;
        }

        /// <summary>
        /// Empties the queue and results and forgets the published state, so the next PublishState
        /// writes again even if unchanged; the subscription itself is kept.
        /// </summary>
        public void ClearSession()
        {
            lock (_incomingLock) _incoming.Clear();
            _results.Clear();
            _publishedLobbyId = 0UL;
            _publishedState = "";
            _nextPublishAttempt = 0f;
        }

        private void PruneResults()
        {
            if (_results.Count == 0) return;
            // First drops everything older than the lifetime. If more than 16 entries then remain,
            // it removes only the single oldest, so an overfull store shrinks by one entry per
            // call.
            float cutoff = Time.unscaledTime - ResultLifetimeSeconds;
            List<string> stale = null;
            foreach (KeyValuePair<string, StoredResult> kvp in _results)
            {
                if (kvp.Value.At < cutoff)
                {
                    stale ??= new List<string>();
                    stale.Add(kvp.Key);
                }
            }
            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++) _results.Remove(stale[i]);
            }

            if (_results.Count <= MaxStoredResults) return;
            string oldest = null;
            float oldestAt = float.MaxValue;
            foreach (KeyValuePair<string, StoredResult> kvp in _results)
            {
                if (kvp.Value.At < oldestAt) { oldestAt = kvp.Value.At; oldest = kvp.Key; }
            }
            if (oldest != null) _results.Remove(oldest);
        }

        private void Unsubscribe()
        {
            if (_subscribedService != null && _messageDelegate != null)
            {
                // A failing removal is ignored and the fields are cleared anyway, so a dead
                // service cannot block resubscribing.
                try { _subscribedService.OnLobbyMessage -= _messageDelegate; } catch { }
            }
            _subscribedService = null;
            _subscribedLobbyPointer = IntPtr.Zero;
            _messageDelegate = null;
            _messageHandler = null;
        }

        public void Dispose()
        {
            Unsubscribe();
            ClearSession();
            // Drops every PurchaseRequested handler along with the subscription and session data.
            PurchaseRequested = null;
        }

        /// <summary>
        /// A result's code and the unscaled time it arrived, used for expiry.
        /// </summary>
        private sealed class StoredResult
        {
            public string Code;
            public float At;
        }
    }
}
