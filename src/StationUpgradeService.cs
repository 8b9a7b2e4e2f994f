/*
 * Handles the station upgrade purchase flow for the solo player, the lobby host and a lobby guest,
 * and pushes the resulting speed into StationSpeedRuntime through ApplyRuntime. Tick must be
 * called regularly with the current save slot. It detects role changes, loads the slot's count
 * from UpgradeStore on the host, and then either pulls the host's published state and pending
 * results (guest) or publishes state and works through queued requests (host). The host buys by
 * saving the new count first, then charging cash, and rolls back if the charge throws. A guest
 * only sends a request tagged with the count it saw and waits for a result code and the updated
 * shared count.
 */
using HellishStacks.Core;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace HellishStacks
{
    internal sealed class PurchaseResult
    {
        public bool Success;
        public bool Pending;
        public string Message = "";
    }

    internal sealed class StationUpgradeService
    {
        /// <summary>
        /// These short codes travel through the lobby as purchase results. ResultText maps them
        /// back to messages on the guest, so host and guest must use the same strings.
        /// </summary>
        private const string ResultOk = "OK";
        private const string ResultHooks = "HOOKS";
        private const string ResultNotReady = "NOTREADY";
        private const string ResultMax = "MAX";
        private const string ResultCash = "CASH";
        private const string ResultSave = "SAVE";
        private const string ResultCashFail = "CASHFAIL";
        private const string ResultStale = "STALE";

        /// <summary>
        /// A guest gives up on a request after this long without a result. RequestLifetimeSeconds
        /// separately drops host-side queued requests that waited too long, and the guest's own
        /// timeout then reports no response.
        /// </summary>
        private const float PendingTimeoutSeconds = 20f;
        private const float RequestLifetimeSeconds = 20f;
        /// <summary>
        /// Requests arriving while the queue is full are silently dropped. The handled-id set is
        /// emptied all at once when it grows past its limit, which keeps its size bounded.
        /// </summary>
        private const int MaxQueuedRequests = 16;
        private const int MaxHandledRequests = 256;

        private readonly UpgradeStore _store;
        private readonly LobbySync _lobby = new LobbySync();
        private readonly Queue<QueuedRequest> _requests = new Queue<QueuedRequest>();
        private readonly HashSet<string> _handledRequests = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// _localRules always holds this player's configured rules. _rules is the set in effect:
        /// the local rules for a host or solo player, and the host's published rules for a guest.
        /// </summary>
        private StationUpgradeRules _localRules;
        private StationUpgradeRules _rules;
        private string _slot;
        private bool _inLobby;
        private bool _isClient;
        /// <summary>
        /// True once a count is known: loaded from disk on the host, or received from the host's
        /// state on a guest.
        /// </summary>
        private bool _clientCountInitialized;
        private bool _hostCanBuy;
        private float _clientModeSince;
        /// <summary>
        /// The guest's single outstanding request. _pendingExpected is the count the shared state
        /// must reach to confirm it, and _pendingConfirming marks the second phase after the host
        /// answered OK.
        /// </summary>
        private string _pendingRequestId;
        private int _pendingExpected;
        private bool _pendingConfirming;
        private float _pendingUntil;
        private float _lastMessageAt;

        /// <summary>
        /// Set when a cash change failed and the old count could not be written back. Purchases
        /// stay blocked and the host advertises that it cannot buy until RetryRollback or Shutdown
        /// saves it.
        /// </summary>
        private bool _rollbackPending;
        private string _rollbackSlot;
        private int _rollbackCount;
        private float _nextRollbackAttempt;

        public StationUpgradeService(UpgradeStore store)
        {
            _store = store;
            _localRules = new StationUpgradeRules().Sanitize();
            _rules = _localRules;
            _lobby.PurchaseRequested += OnPurchaseRequested;
        }

        public string LastMessage { get; private set; } = "";
        public string LastError { get; private set; } = "";
        public StationUpgradeRules Rules { get { return _rules; } }
        public int Purchases { get; private set; }
        public bool IsReady { get { return !string.IsNullOrEmpty(_slot); } }
        public bool InLobby { get { return _inLobby; } }
        public bool IsClient { get { return _isClient; } }
        public bool LobbySyncReady { get { return !_inLobby || _lobby.Ready; } }
        public bool LobbyCountKnown { get { return !_isClient || _clientCountInitialized; } }
        public bool HostCanBuy { get { return !_isClient || _hostCanBuy; } }

        public bool HostSyncTimedOut
        {
            get { return _isClient && !_clientCountInitialized && UnityEngine.Time.unscaledTime - _clientModeSince > 5f; }
        }

        public bool HasPendingPurchase { get { return _pendingRequestId != null; } }
        public bool Maxed { get { return _rules.IsMaxed(Purchases); } }
        public int NextPrice { get { return _rules.PriceFor(Purchases); } }
        public float Multiplier { get { return _rules.MultiplierFor(Purchases); } }
        public float Cash { get { return GameBridge.Cash(); } }
        public bool CanAfford { get { return !Maxed && Cash >= NextPrice; } }

        /// <summary>
        /// Mirrors the checks in TryBuy. A guest can buy only when the lobby link is ready and the
        /// host's last state said it accepts requests; the guest's own cash is never checked,
        /// because the host charges.
        /// </summary>
        public bool CanBuy
        {
            get
            {
                if (!IsReady || !StationSpeedPatches.Ready || Maxed || HasPendingPurchase || _rollbackPending) return false;
                if (!LobbyCountKnown) return false;
                if (_isClient) return _lobby.Ready && _hostCanBuy;
                return CanAfford;
            }
        }

        /// <summary>
        /// A guest stores the new local rules but keeps using the host's. Tick restores _localRules
        /// when the role changes. Lowering MaxPurchases clamps the in-memory count but does not
        /// rewrite the save file.
        /// </summary>
        public void Configure(StationUpgradeRules rules)
        {
            _localRules = (rules ?? new StationUpgradeRules()).Sanitize();
            if (!_isClient)
            {
                _rules = _localRules;
                if (Purchases > _rules.MaxPurchases) Purchases = _rules.MaxPurchases;
            }
            ApplyRuntime();
        }

        public void Tick(string slot)
        {
            _lobby.Tick();
            bool nowInLobby = _lobby.InLobby;
            bool nowClient = nowInLobby && !_lobby.IsHost;
            // Any change of lobby membership or host/guest role resets all session state. Setting
            // _slot to null makes the host branch below call LoadSlot again even for the same slot
            // name.
            if (nowInLobby != _inLobby || nowClient != _isClient)
            {
                _inLobby = nowInLobby;
                _isClient = nowClient;
                _clientCountInitialized = false;
                _slot = null;
                LastError = "";
                LastMessage = "";
                _lastMessageAt = 0f;
                _lobby.ClearSession();
                ClearPending();
                _requests.Clear();
                _handledRequests.Clear();
                StationSpeedRuntime.ClearCarries();
                _rules = _localRules;
                if (nowClient)
                {
                    _clientModeSince = UnityEngine.Time.unscaledTime;
                    _hostCanBuy = false;
                    Purchases = 0;
                    ApplyRuntime();
                    HellishStacksMod.Log("[station speed] lobby guest: waiting for the host's upgrade state.");
                }
                else
                {
                    Purchases = 0;
                    ApplyRuntime();
                }
            }

            // A guest only mirrors the slot name to mark itself ready and never reads the count
            // from disk. The host reloads only when the slot name changes, and an empty slot
            // leaves its current slot loaded.
            if (string.IsNullOrEmpty(slot))
            {
                if (_isClient) _slot = null;
            }
            else if (_isClient)
            {
                _slot = slot;
            }
            else if (slot != _slot)
            {
                LoadSlot(slot);
            }

            if (_isClient)
            {
                RefreshClientState();
                RefreshPendingResult();
                return;
            }

            RetryRollback();
            // The host republishes every tick. The can-buy flag goes false while a rollback save
            // is outstanding, so guests stop sending requests during that time.
            if (_inLobby && IsReady) _lobby.PublishState(_rules, Purchases, _lobby.Ready && !_rollbackPending);
            ProcessQueuedRequests();
        }

        /// <summary>
        /// Clears the previous slot's pending request and queues, then loads the stored count and
        /// clamps it to 0..MaxPurchases. A load error is kept in LastError, but the count returned
        /// by the store (0 on failure) is still applied.
        /// </summary>
        private void LoadSlot(string slot)
        {
            _slot = slot;
            LastError = "";
            _pendingRequestId = null;
            _requests.Clear();
            _handledRequests.Clear();
            _rules = _localRules;
            StationSpeedRuntime.ClearCarries();
            int purchases = _store.Load(slot);
            if (!string.IsNullOrEmpty(_store.LastError)) LastError = _store.LastError;
            int max = _rules.MaxPurchases;
            if (purchases < 0) purchases = 0;
            if (purchases > max) purchases = max;
            Purchases = purchases;
            ApplyRuntime();
            LastMessage = "";
            _lastMessageAt = 0f;
            _clientCountInitialized = true;
            HellishStacksMod.Log("Station upgrades for " + slot + ": " + Purchases + " purchase"
                + (Purchases == 1 ? "" : "s") + " (" + MultiplierText() + " speed).");
        }

        /// <summary>
        /// Applies the host's state only when the rules, the count or the host's readiness differ
        /// from what is already held. The first state after joining is applied quietly. Later count
        /// changes raise a message and an in-game notification.
        /// </summary>
        private void RefreshClientState()
        {
            int purchases;
            StationUpgradeRules rules;
            bool canBuy;
            if (!_lobby.TryGetState(out purchases, out rules, out canBuy)) return;
            rules = rules.Sanitize();
            if (purchases > rules.MaxPurchases) purchases = rules.MaxPurchases;
            bool rulesChanged = !RulesEqual(_rules, rules);
            bool countChanged = !_clientCountInitialized || purchases != Purchases;
            bool readinessChanged = _hostCanBuy != canBuy;
            if (!rulesChanged && !countChanged && !readinessChanged) return;

            bool initialState = !_clientCountInitialized;
            _rules = rules;
            Purchases = purchases;
            _hostCanBuy = canBuy;
            _clientCountInitialized = true;
            ApplyRuntime();
            if (!initialState && countChanged)
            {
                SetMessage("Station speed is now " + MultiplierText() + ".");
                GameBridge.Notify("Hellish Speed", "Station speed " + MultiplierText());
            }
            if (!initialState || rulesChanged || readinessChanged)
            {
                HellishStacksMod.Log("[station speed] host state: " + Purchases + " purchase"
                    + (Purchases == 1 ? "" : "s") + " of " + _rules.MaxPurchases + " (" + MultiplierText()
                    + " speed, +" + _rules.SpeedPerPurchase.ToString("0.##") + " per purchase, requests "
                    + (_hostCanBuy ? "ready" : "unavailable") + ").");
            }
        }

        /// <summary>
        /// Two null rule sets count as equal, and one null set counts as different from any
        /// non-null set.
        /// </summary>
        private static bool RulesEqual(StationUpgradeRules a, StationUpgradeRules b)
        {
            if (a == null || b == null) return a == b;
            return a.BasePrice == b.BasePrice
                && a.PriceStep == b.PriceStep
                && a.SpeedPerPurchase.Equals(b.SpeedPerPurchase)
                && a.MaxPurchases == b.MaxPurchases;
        }

        /// <summary>
        /// Works in two phases. First it waits up to PendingTimeoutSeconds for the host's result
        /// code. After an OK it waits up to 5 more seconds for the shared count to reach
        /// _pendingExpected. Example: the guest bought at count 2, so it expects 3; if OK arrives
        /// while the published count is still 2, it enters confirming and finishes once a state
        /// with 3 arrives.
        /// </summary>
        private void RefreshPendingResult()
        {
            if (_pendingRequestId == null) return;
            if (_pendingConfirming)
            {
                if (Purchases >= _pendingExpected)
                {
                    ClearPending();
                    SetMessage("Upgrade purchased for the lobby.");
                    return;
                }
                if (UnityEngine.Time.unscaledTime < _pendingUntil) return;
                ClearPending();
                SetMessage("The host accepted the purchase, but the shared count has not arrived yet. Check the app again.");
                return;
            }

            string code;
            if (_lobby.TryTakeResult(_pendingRequestId, out code))
            {
                string requestId = _pendingRequestId;
                if (string.Equals(code, ResultOk, StringComparison.Ordinal))
                {
                    if (Purchases >= _pendingExpected)
                    {
                        ClearPending();
                        SetMessage("Upgrade purchased for the lobby.");
                    }
                    else
                    {
                        _pendingConfirming = true;
                        _pendingUntil = UnityEngine.Time.unscaledTime + 5f;
                        SetMessage("Host accepted; confirming the shared count...");
                    }
                    HellishStacksMod.Log("[station speed] host accepted request " + requestId + ".");
                }
                else
                {
                    ClearPending();
                    SetMessage(ResultText(code));
                    HellishStacksMod.Log("[station speed] host rejected request " + requestId + ": " + code + ".");
                }
                return;
            }
            if (UnityEngine.Time.unscaledTime < _pendingUntil) return;
            ClearPending();
            SetMessage("The host did not respond. Try again.");
        }

        public void ApplyRuntime()
        {
            StationSpeedRuntime.SetMultiplier(Multiplier);
        }

        public void ResetRuntime()
        {
            StationSpeedRuntime.Reset();
        }

        /// <summary>
        /// A last attempt to write the rolled-back count before the lobby connection is disposed.
        /// </summary>
        public void Shutdown()
        {
            if (_rollbackPending)
            {
                if (_store.Save(_rollbackSlot, _rollbackCount)) _rollbackPending = false;
                else HellishStacksMod.Log("[station speed] shutdown rollback save failed: " + _store.LastError);
            }
            ClearPending();
            _requests.Clear();
            _handledRequests.Clear();
            _lobby.Dispose();
        }

        /// <summary>
        /// Returns true only when a message exists and was set no more than the given number of
        /// seconds ago.
        /// </summary>
        public bool MessageRecent(float seconds)
        {
            return !string.IsNullOrEmpty(LastMessage)
                && UnityEngine.Time.unscaledTime - _lastMessageAt <= seconds;
        }

        /// <summary>
        /// Runs the same precondition checks as TryBuyInternal so the player gets a message without
        /// side effects. A guest sends a request carrying its current count, which the host
        /// compares against its own to reject stale prices. The host or solo path checks cash here
        /// and again inside TryBuyInternal.
        /// </summary>
        public PurchaseResult TryBuy()
        {
            PurchaseResult result = new PurchaseResult();
            if (!StationSpeedPatches.Ready)
            {
                result.Message = "Station speed hooks are unavailable; nothing was charged.";
                SetMessage(result.Message);
                return result;
            }
            if (!IsReady)
            {
                result.Message = "Load a save before buying an upgrade.";
                SetMessage(result.Message);
                return result;
            }
            if (Maxed)
            {
                result.Message = "All station upgrades are already purchased.";
                SetMessage(result.Message);
                return result;
            }
            if (HasPendingPurchase)
            {
                result.Message = "Waiting for the host to confirm the purchase...";
                SetMessage(result.Message);
                return result;
            }
            if (_rollbackPending)
            {
                result.Message = "A previous cash rollback is still saving; try again in a moment.";
                SetMessage(result.Message);
                return result;
            }

            if (_isClient)
            {
                if (!_lobby.Ready)
                {
                    result.Message = "Lobby sync is unavailable; try again in a moment.";
                    SetMessage(result.Message);
                    return result;
                }
                if (!_clientCountInitialized)
                {
                    result.Message = HostSyncTimedOut
                        ? "The host has not shared upgrade data yet. Both players need Hellish Stacks 1.3.0, and the host must load a save."
                        : "Still syncing the host's upgrades; try again in a moment.";
                    SetMessage(result.Message);
                    return result;
                }
                if (!_hostCanBuy)
                {
                    result.Message = "The host is not receiving purchase requests. Try again in a moment.";
                    SetMessage(result.Message);
                    return result;
                }
                string requestId = Guid.NewGuid().ToString("N");
                if (!_lobby.RequestPurchase(requestId, Purchases))
                {
                    result.Message = "Could not send the purchase request to the host.";
                    SetMessage(result.Message);
                    return result;
                }
                _pendingRequestId = requestId;
                _pendingExpected = Purchases + 1;
                _pendingConfirming = false;
                _pendingUntil = UnityEngine.Time.unscaledTime + PendingTimeoutSeconds;
                result.Pending = true;
                result.Message = "Purchase requested. Waiting for the host...";
                SetMessage(result.Message);
                HellishStacksMod.Log("[station speed] sent purchase request " + requestId + " for count " + Purchases + ".");
                return result;
            }

            int price = NextPrice;
            if (GameBridge.Cash() < price)
            {
                result.Message = "Not enough cash. Need $" + Money(price) + ".";
                SetMessage(result.Message);
                return result;
            }
            string errorCode;
            if (!TryBuyInternal(out errorCode))
            {
                result.Message = LastMessage;
                return result;
            }
            result.Success = true;
            result.Message = LastMessage;
            return result;
        }

        /// <summary>
        /// Shared by a local purchase and a host handling a guest request. errorCode becomes the
        /// code published back to that guest. The count is saved before any cash moves, so a failed
        /// save charges nothing.
        /// </summary>
        private bool TryBuyInternal(out string errorCode)
        {
            errorCode = ResultOk;
            if (_rollbackPending)
            {
                errorCode = ResultSave;
                LastMessage = "A previous cash rollback is still saving; try again in a moment.";
                _lastMessageAt = UnityEngine.Time.unscaledTime;
                return false;
            }
            if (!StationSpeedPatches.Ready)
            {
                errorCode = ResultHooks;
                LastMessage = "Station speed hooks are unavailable; nothing was charged.";
                _lastMessageAt = UnityEngine.Time.unscaledTime;
                return false;
            }
            if (!IsReady)
            {
                errorCode = ResultNotReady;
                LastMessage = "Load a save before buying an upgrade.";
                _lastMessageAt = UnityEngine.Time.unscaledTime;
                return false;
            }
            if (Maxed)
            {
                errorCode = ResultMax;
                LastMessage = "All station upgrades are already purchased.";
                _lastMessageAt = UnityEngine.Time.unscaledTime;
                return false;
            }
            int price = NextPrice;
            if (GameBridge.Cash() < price)
            {
                errorCode = ResultCash;
                LastMessage = "Not enough cash. Need $" + Money(price) + ".";
                _lastMessageAt = UnityEngine.Time.unscaledTime;
                return false;
            }

            int oldPurchases = Purchases;
            int newPurchases = oldPurchases + 1;
            if (!_store.Save(_slot, newPurchases))
            {
                errorCode = ResultSave;
                LastError = _store.LastError;
                LastMessage = "Could not save the upgrade; nothing was charged.";
                _lastMessageAt = UnityEngine.Time.unscaledTime;
                return false;
            }

            // The new count is applied and published before the charge. If ChangeCash throws, the
            // catch below restores the old count in memory and in the published state, then tries
            // to save it again.
            Purchases = newPurchases;
            ApplyRuntime();
            PublishHostState();
            try
            {
                GameBridge.ChangeCash(-price);
            }
            catch (Exception ex)
            {
                Purchases = oldPurchases;
                ApplyRuntime();
                PublishHostState();
                errorCode = ResultCashFail;
                LastError = ex.Message;
                // If writing the old count back fails, the file still holds the higher count. The
                // rollback stays pending and RetryRollback keeps trying once per second.
                if (!_store.Save(_slot, oldPurchases))
                {
                    _rollbackPending = true;
                    _rollbackSlot = _slot;
                    _rollbackCount = oldPurchases;
                    _nextRollbackAttempt = UnityEngine.Time.unscaledTime + 1f;
                    LastError = LastError + " | rollback save failed: " + _store.LastError;
                    HellishStacksMod.Log("[station speed] rollback save failed: " + _store.LastError);
                }
                LastMessage = "Cash change failed; the upgrade was rolled back.";
                _lastMessageAt = UnityEngine.Time.unscaledTime;
                return false;
            }

            LastError = "";
            LastMessage = "Upgrade purchased. Station speed is now " + MultiplierText() + ".";
            _lastMessageAt = UnityEngine.Time.unscaledTime;
            GameBridge.Notify("Hellish Speed", "Station speed " + MultiplierText());
            HellishStacksMod.Log("[station speed] purchased #" + Purchases + " for $" + Money(price)
                + " -> " + MultiplierText() + ".");
            return true;
        }

        /// <summary>
        /// Runs from the host branch of Tick and tries at most once per second until the old count
        /// is saved.
        /// </summary>
        private void RetryRollback()
        {
            if (!_rollbackPending) return;
            if (UnityEngine.Time.unscaledTime < _nextRollbackAttempt) return;
            if (_store.Save(_rollbackSlot, _rollbackCount))
            {
                _rollbackPending = false;
                _rollbackSlot = null;
                HellishStacksMod.Log("[station speed] rollback saved on retry.");
                return;
            }
            _nextRollbackAttempt = UnityEngine.Time.unscaledTime + 1f;
            HellishStacksMod.Log("[station speed] rollback save still failing: " + _store.LastError);
        }

        private void PublishHostState()
        {
            if (!_inLobby || _isClient) return;
            _lobby.PublishState(_rules, Purchases, _lobby.Ready && !_rollbackPending);
        }

        /// <summary>
        /// Runs when the lobby raises a purchase request and only enqueues it. Buying happens later
        /// in ProcessQueuedRequests during Tick. Exceptions are logged and go no further back to
        /// the caller.
        /// </summary>
        private void OnPurchaseRequested(string requestId, int expectedPurchases)
        {
            try
            {
                if (!_lobby.IsHost) return;
                if (string.IsNullOrEmpty(requestId)) return;
                if (_requests.Count >= MaxQueuedRequests) return;
                _requests.Enqueue(new QueuedRequest
                {
                    Id = requestId,
                    ExpectedPurchases = expectedPurchases,
                    ReceivedAt = UnityEngine.Time.unscaledTime
                });
            }
            catch (Exception ex)
            {
                HellishStacksMod.Log("[station speed] could not queue a purchase request: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles at most 4 queued requests per Tick, counting expired and duplicate ones. Expired
        /// requests get no result, so the guest hits its own timeout. A repeated request id is
        /// skipped because the set's Add returns false.
        /// </summary>
        private void ProcessQueuedRequests()
        {
            if (!_inLobby || _isClient) return;
            int processed = 0;
            while (_requests.Count > 0 && processed < 4)
            {
                QueuedRequest request = _requests.Dequeue();
                processed++;
                if (request == null || UnityEngine.Time.unscaledTime - request.ReceivedAt > RequestLifetimeSeconds) continue;
                if (!_handledRequests.Add(request.Id)) continue;
                HandleHostRequest(request);
            }
            if (_handledRequests.Count > MaxHandledRequests) _handledRequests.Clear();
        }

        private void HandleHostRequest(QueuedRequest request)
        {
            if (!IsReady)
            {
                _lobby.PublishResult(request.Id, ResultNotReady);
                return;
            }
            // The guest's count must match the host's. Example: a guest that sent at count 2 while
            // the host is already at 3 gets STALE instead of paying the price for the 4th upgrade.
            if (request.ExpectedPurchases != Purchases)
            {
                _lobby.PublishResult(request.Id, ResultStale);
                return;
            }
            string errorCode;
            if (!TryBuyInternal(out errorCode))
            {
                _lobby.PublishResult(request.Id, errorCode);
                return;
            }
            _lobby.PublishResult(request.Id, ResultOk);
        }

        private void ClearPending()
        {
            _pendingRequestId = null;
            _pendingExpected = 0;
            _pendingConfirming = false;
            _pendingUntil = 0f;
        }

        /// <summary>
        /// An empty message stores time 0, so MessageRecent reports false for it.
        /// </summary>
        private void SetMessage(string message)
        {
            LastMessage = message ?? "";
            _lastMessageAt = string.IsNullOrEmpty(LastMessage) ? 0f : UnityEngine.Time.unscaledTime;
        }

        /// <summary>
        /// Codes not listed here, including any unknown code from the host, fall back to a generic
        /// failure text.
        /// </summary>
        private static string ResultText(string code)
        {
            switch (code)
            {
                case ResultOk: return "Upgrade purchased for the lobby.";
                case ResultHooks: return "The host's station speed hooks are unavailable.";
                case ResultNotReady: return "The host is not in a loaded save yet.";
                case ResultMax: return "All station upgrades are already purchased.";
                case ResultCash: return "The lobby does not have enough cash for that upgrade.";
                case ResultSave: return "The host could not save the upgrade; nothing was charged.";
                case ResultCashFail: return "The host's cash change failed; the upgrade was rolled back.";
                case ResultStale: return "The upgrade count changed. Check the new price and try again.";
                default: return "The host could not complete the purchase.";
            }
        }

        /// <summary>
        /// Uses invariant culture, so 1.5 prints as "1.5x", 2 as "2.0x" and 1.25 as "1.25x".
        /// </summary>
        public string MultiplierText()
        {
            return Multiplier.ToString("0.0#", CultureInfo.InvariantCulture) + "x";
        }

        /// <summary>
        /// Uses invariant grouping, so 12500 prints as "12,500".
        /// </summary>
        public static string Money(int value)
        {
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        private sealed class QueuedRequest
        {
            public string Id;
            public int ExpectedPurchases;
            public float ReceivedAt;
        }
    }
}
