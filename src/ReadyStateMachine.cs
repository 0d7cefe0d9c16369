using UnityEngine;
using ProjectM.UI;

namespace VampireAuras;

/// <summary>
/// Detects "this ability just became actionable again" purely from the game's own Data, once per
/// AbilityBarEntry.Data per frame. Covers both simple cooldowns and charge recharges: a one-charge ability
/// fires at the end of its cooldown, a multi-charge ability also fires when a recharge restores a charge
/// while another is still cooling down.
///
/// Each Step compares the ability GUID hash and the numeric readout against values stored here; a change
/// of ability resets the machine without firing a pulse.
/// </summary>
internal class ReadyStateMachine
{
    private readonly string _slotKey;

    private bool _initialized;
    private int _prevHash;
    private float _prevCD;
    private bool _usesCharges;
    private int _prevCharges;

    /// <summary>
    /// Starts far in the past so the first trigger never lands inside the debounce window.
    /// </summary>
    private float _lastTriggerTime = -100f;
    private const float DebounceWindow = 0.15f;

    // Whether Charges / ChargeTimeFill had a value last frame
    private bool _prevRawHasCharges;
    private bool _prevFillHasValue;

    // "Completely ready" = no cooldown AND no fill animation in progress
    internal bool Busy { get; private set; }

    // True while the current cooldown has actually shown CD > 0 with a MaxCooldown above 1s; keeps a banked
    // charge from triggering a spurious pulse.
    private bool _realCooldownSeen;

    internal ReadyStateMachine(string slotKey)
    {
        _slotKey = slotKey;
    }

    internal ReadyEvent Step(AbilityBarEntry.Data data, bool hasAbility)
    {
        bool trace = AuraConfig.LogAbilityData.Value;

        // Everything is cleared and the machine stays initialized, so the next ability is seen as
        // a hash change from 0 and stored without firing.
        if (!hasAbility)
        {
            if (trace && _initialized && _prevHash != 0)
                Log($"ability removed (was {_prevHash})");
            _initialized = true;
            _prevHash = 0;
            _prevCD = 0f;
            _usesCharges = false;
            _prevCharges = 0;
            _prevRawHasCharges = false;
            _prevFillHasValue = false;
            Busy = false;
            _realCooldownSeen = false;
            return ReadyEvent.Reset;
        }

        int hash = data.AbilityId.GuidHash;
        float cd = data.RemainingCooldown;
        float maxCd = data.MaxCooldown;
        bool rawHasCharges = data.Charges.HasValue;
        int charges = rawHasCharges ? data.Charges.Value : 0;
        bool fillHas = data.ChargeTimeFill.HasValue;
        float fill = fillHas ? data.ChargeTimeFill.Value : 0f;
        // Busy while the cooldown runs or the charge fill is partway
        bool rawBusy = cd > 0f || (fillHas && fill > 0.001f && fill < 0.999f);

        // First sight never fires, even when the ability already looks ready.
        if (!_initialized || hash != _prevHash)
        {
            // First sight of this ability: store, never fire
            if (trace)
                Log($"ability changed {_prevHash} -> {hash}: {DescribeData(data)}");
            _initialized = true;
            _usesCharges = rawHasCharges;
            Busy = rawBusy;
            // Cooldowns with MaxCooldown of 1.01s or less never qualify, so their ending does not
            // pulse.
            _realCooldownSeen = cd > 0f && maxCd > 1.01f;
            StorePrevious(hash, cd, charges, rawHasCharges, fillHas);
            return ReadyEvent.Reset;
        }

        // Once charges have been seen, the flag stays set until the next reset or ability change.
        if (rawHasCharges)
            _usesCharges = true;
        if (cd > 0f && maxCd > 1.01f)
            _realCooldownSeen = true;

        string reason = null;
        // Both reasons can apply on the same frame, and they are joined into one trigger.
        if (_prevCD > 0f && cd <= 0f && _realCooldownSeen)
            reason = "cooldown ended";
        if (_usesCharges && charges > _prevCharges)
            reason = (reason != null ? reason + ", " : "") + $"charge restored {_prevCharges} -> {charges}";

        ReadyEvent evt = ReadyEvent.None;
        if (reason != null)
        {
            // Judged on this frame's busy state: a charge restored while the fill still runs
            // yields ChargeRestored, not CompletelyReady.
            bool wasCompletelyReady = !rawBusy;
            evt = Trigger(wasCompletelyReady);
            if (trace)
                Log($"READY ({reason}) {(wasCompletelyReady ? "completely ready" : "still recharging")}: {(evt == ReadyEvent.None ? "debounced" : evt.ToString())}: {DescribeData(data)}");
        }

        if (trace)
        {
            if (!Busy && rawBusy) Log("busy START: " + DescribeData(data));
            if (Busy && !rawBusy) Log("busy END: " + DescribeData(data));
            if (_prevCD <= 0f && cd > 0f) Log("cooldown START: " + DescribeData(data));
            if (_prevCD > 0f && cd <= 0f) Log($"cooldown END (realCooldownSeen={_realCooldownSeen}): {DescribeData(data)}");
            if (rawHasCharges != _prevRawHasCharges || charges != _prevCharges)
                Log($"charges {(_prevRawHasCharges ? _prevCharges.ToString() : "none")} -> {(rawHasCharges ? charges.ToString() : "none")}: {DescribeData(data)}");
            if (fillHas != _prevFillHasValue)
                Log($"ChargeTimeFill HasValue {_prevFillHasValue} -> {fillHas}: {DescribeData(data)}");
            float now = Time.unscaledTime;
            // Throttled to one line per 0.5s of unscaled time.
            if (rawBusy && (_usesCharges || fillHas) && now >= _nextTraceTime)
            {
                _nextTraceTime = now + DebugTraceInterval;
                Log($"trace t={now:F2}: {DescribeData(data)}");
            }
        }

        // Once the ability stops being busy, the next cooldown has to prove itself again
        if (Busy && !rawBusy)
            _realCooldownSeen = false;

        // Updated after the trace logs so they compare against the previous frame.
        Busy = rawBusy;
        StorePrevious(hash, cd, charges, rawHasCharges, fillHas);
        return evt;
    }

    private const float DebugTraceInterval = 0.5f;

    // Earliest qualifying event opens the window; within 150ms, at most one upgrade to a stricter event
    private ReadyEvent Trigger(bool completelyReady)
    {
        float now = Time.unscaledTime;
        // An upgrade leaves _lastTriggerTime unchanged. For example, ChargeRestored at 10.00 and
        // completely ready at 10.10 give UpgradedToCompletelyReady, another at 10.12 gives None,
        // and 10.15 opens a new window.
        if (now - _lastTriggerTime < DebounceWindow)
        {
            if (completelyReady && !_lastTriggerComplete)
            {
                _lastTriggerComplete = true;
                return ReadyEvent.UpgradedToCompletelyReady;
            }
            return ReadyEvent.None;
        }
        _lastTriggerTime = now;
        _lastTriggerComplete = completelyReady;
        return completelyReady ? ReadyEvent.CompletelyReady : ReadyEvent.ChargeRestored;
    }

    private bool _lastTriggerComplete;
    private float _nextTraceTime;

    private void StorePrevious(int hash, float cd, int charges, bool rawHasCharges, bool fillHas)
    {
        _prevHash = hash;
        _prevCD = cd;
        _prevCharges = charges;
        _prevRawHasCharges = rawHasCharges;
        _prevFillHasValue = fillHas;
    }

    private void Log(string message)
    {
        VampireAurasPlugin.Log.LogInfo($"[{_slotKey}] {message}");
    }

    private static string DescribeData(AbilityBarEntry.Data d)
    {
        string charges = d.Charges.HasValue ? d.Charges.Value.ToString() : "none";
        string fill = d.ChargeTimeFill.HasValue ? d.ChargeTimeFill.Value.ToString("F3") : "none";
        return $"AbilityId={d.AbilityId.GuidHash} CD={d.RemainingCooldown:F3}/{d.MaxCooldown:F3} Charges={charges} ChargeTimeFill={fill}";
    }
}

/// <summary>What one Step saw: nothing, a new or removed ability, or a ready trigger.</summary>
internal enum ReadyEvent
{
    None,
    Reset,
    ChargeRestored,
    CompletelyReady,
    UpgradedToCompletelyReady,
}
