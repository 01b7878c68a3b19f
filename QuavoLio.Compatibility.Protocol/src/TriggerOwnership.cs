/*
 * Tracks which of two owners accepts triggers and moves that role between them through a handoff,
 * with every step taken under one lock. BeginHandoff raises an epoch and enters Preparing. The
 * target's MarkPrepared moves the phase to Yielding. The current owner's MarkYielded then clears
 * the accepting owner, and the target's Commit takes ownership and returns to Stable. Each step
 * must pass the epoch from BeginHandoff, so calls with an older epoch return false. Recover resets
 * ownership to MediumClient.
 */
namespace QuavoLio.Compatibility.Protocol;

public enum TriggerOwner : byte
{
    MediumClient = 1,
    Agent = 2
}

public enum TriggerOwnershipPhase : byte
{
    Stable = 1,
    Preparing = 2,
    Yielding = 3
}

public sealed class TriggerOwnershipState
{
    private long epoch;
    private TriggerOwner? acceptingOwner;
    private TriggerOwner? targetOwner;
    private bool prepared;
    private bool yielded;
    private readonly object gate = new();

    public TriggerOwnershipState(TriggerOwner initialOwner)
    {
        if (!Enum.IsDefined(initialOwner))
            throw new ArgumentOutOfRangeException(nameof(initialOwner));

        acceptingOwner = initialOwner;
    }

    public TriggerOwnershipPhase Phase { get; private set; } = TriggerOwnershipPhase.Stable;

    public TriggerOwner? AcceptingOwner
    {
        get
        {
            lock (gate)
                return acceptingOwner;
        }
    }

    /// <summary>
    /// Throws if a handoff is already under way, the target is undefined, no owner is accepting, or
    /// the target already owns. Otherwise it returns the new epoch, which is 1 for the first
    /// handoff from a new instance.
    /// </summary>
    public long BeginHandoff(TriggerOwner target)
    {
        lock (gate)
        {
            if (Phase != TriggerOwnershipPhase.Stable ||
                !Enum.IsDefined(target) ||
                !acceptingOwner.HasValue ||
                acceptingOwner == target)
            {
                throw new InvalidOperationException(
                    "A trigger ownership handoff is already active or unnecessary.");
            }
            // An overflow of the epoch throws instead of wrapping around.
            checked
            {
                epoch++;
            }
            targetOwner = target;
            prepared = false;
            yielded = false;
            Phase = TriggerOwnershipPhase.Preparing;
            return epoch;
        }
    }

    public bool MarkPrepared(long handoffEpoch, TriggerOwner owner)
    {
        lock (gate)
        {
            if (handoffEpoch != epoch ||
                Phase != TriggerOwnershipPhase.Preparing ||
                targetOwner != owner)
                return false;

            prepared = true;
            Phase = TriggerOwnershipPhase.Yielding;
            return true;
        }
    }

    /// <summary>
    /// Only the current accepting owner can yield, and the target cannot. From this call until
    /// Commit, AcceptingOwner reports null.
    /// </summary>
    public bool MarkYielded(long handoffEpoch, TriggerOwner owner)
    {
        lock (gate)
        {
            if (handoffEpoch != epoch ||
                Phase != TriggerOwnershipPhase.Yielding ||
                !prepared ||
                acceptingOwner != owner ||
                targetOwner == owner)
                return false;

            acceptingOwner = null;
            yielded = true;
            return true;
        }
    }

    /// <summary>
    /// Succeeds only for the target, and only after both MarkPrepared and MarkYielded have
    /// succeeded under the same epoch.
    /// </summary>
    public bool Commit(long handoffEpoch, TriggerOwner owner)
    {
        lock (gate)
        {
            if (handoffEpoch != epoch ||
                Phase != TriggerOwnershipPhase.Yielding ||
                !prepared ||
                !yielded ||
                targetOwner != owner)
                return false;

            acceptingOwner = owner;
            targetOwner = null;
            Phase = TriggerOwnershipPhase.Stable;
            return true;
        }
    }

    /// <summary>
    /// Checks only the epoch, so it works in any phase, including after Commit. It always gives
    /// ownership to MediumClient, whoever held it before. The epoch does not change, so repeating
    /// Recover with the same value succeeds again.
    /// </summary>
    public bool Recover(long handoffEpoch)
    {
        lock (gate)
        {
            if (handoffEpoch != epoch)
                return false;

            acceptingOwner = TriggerOwner.MediumClient;
            targetOwner = null;
            prepared = false;
            yielded = false;
            Phase = TriggerOwnershipPhase.Stable;
            return true;
        }
    }
}
