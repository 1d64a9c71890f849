/*
 * Plain data holders for garbage-collection events and for the collections they belong to. Each
 * event type derives from GCEventBase and adds public fields for its own payload, with timestamps
 * kept as strings rather than parsed times. GCCycle gathers summary values for one collection plus
 * the events recorded during it. Nothing here fills, validates or orders these objects.
 */
using System.Collections.Generic;

/// <summary>
/// The two shared name fields let events of different kinds sit together in one GCEventBase list,
/// such as GCCycle.Events, and still be told apart.
/// </summary>
public class GCEventBase
{
    public string EventType;
    public string EventName;
}

public class GCStartEvent : GCEventBase
{
    public int Generation;
    public string Reason;
    public string Type;
    public string Timestamp;
}

public class GCStopEvent : GCEventBase
{
    public int Generation;
    public double PauseDurationMSec;
    public string Timestamp;
    public int Count;
    public int ClrInstanceID;
}

public class GCHeapStatsEvent : GCEventBase
{
    public ulong Gen0Size;
    public ulong Gen1Size;
    public ulong Gen2Size;
    public ulong LOHSize;
    public ulong TotalPromotedSize0;
    public ulong TotalPromotedSize1;
    public ulong TotalPromotedSize2;
    public string Timestamp;
}

public class FinalizerEvent : GCEventBase
{
    public ulong ObjectID;
    public string Timestamp;
}

public class GCHandleEvent : GCEventBase
{
    public ulong HandleID;
    public string HandleKind;
    public string Action;
    public string Timestamp;
}

public class GCTriggeredEvent : GCEventBase
{
    public int Generation;
    public string Reason;
    public string Timestamp;
}

public class GCMarkWithTypeEvent : GCEventBase
{
    public int HeapIndex;
    public int Type;
    public string Timestamp;
}

public class GCGlobalHeapHistoryEvent : GCEventBase
{
    public int FinalYoungestDesired;
    public int NumHeaps;
    public ulong CondemnedGeneration;
    public ulong Gen0MaxSize;
    public ulong Gen1MaxSize;
    public ulong Gen2MaxSize;
    public string Timestamp;
}

public class GCPerHeapHistoryEvent : GCEventBase
{
    public int HeapIndex;
    public ulong Gen0Size;
    public ulong Gen1Size;
    public ulong Gen2Size;
    public ulong LOHSize;
    public ulong Allocated;
    public ulong SurvivalRate;
    public int ClrInstanceID;
    public int FreeListAllocated;
    public int FreeListRejected;
    public int EndOfSegAllocated;
    public int CondemnedAllocated;
    public int PinnedAllocated;
    public int PinnedAllocatedAdvance;
    public int RunningAllocatedAdvance;
    public int CondemnReasons0;
    public int CondemnReasons1;
    public string CompactMechanisms;
    public string ExpandMechanisms;
    public string ConcurrentCompactMechanisms;
    public int RunningFreeListEfficiency;
    public ulong ExtraGen0Commit;
    public ulong Count;
    public string Timestamp;
}

/// <summary>
/// Generic event record carrying only a pause duration and timestamp on top of the shared name
/// fields.
/// </summary>
public class GCEventData : GCEventBase
{
    public double PauseDurationMSec;
    public string Timestamp;
}

public class GCSuspendEEStartEvent : GCEventBase
{
    public string Reason;
    public int Count;
    public int ClrInstanceID;
    public string Timestamp;
}

public class GCRestartEEStartEvent : GCEventBase
{
    public int ClrInstanceID;
    public string Timestamp;
}

public class GCRestartEEStopEvent : GCEventBase
{
    public int ClrInstanceID;
    public string Timestamp;
}

public class GCAllocationTickEvent : GCEventBase
{
    public int AllocationAmount;
    public int AllocationKind;
    public int ClrInstanceID;
    /// <summary>
    /// The ulong amount can hold allocation sizes beyond the range of the int AllocationAmount
    /// field kept beside it.
    /// </summary>
    public ulong AllocationAmount64;
    public ulong TypeID;
    public string TypeName;
    public int HeapIndex;
    public ulong Address;
    public string Timestamp;
}

public class GCPinObjectAtGCTimeEvent : GCEventBase
{
    public ulong HandleID;
    public ulong ObjectID;
    public int ObjectSize;
    public string TypeName;
    public int ClrInstanceID;
    public string Timestamp;
}

/// <summary>
/// Summary of one collection: generation, reason and type, start and stop times, and pause length,
/// alongside the raw events in Events.
/// </summary>
public class GCCycle
{
    public int Generation;
    public int ClrInstanceID;
    public int Count;
    public string Reason;
    public string Type;
    public string StartTime;
    public string StopTime;
    public double PauseDurationMSec;
    /// <summary>
    /// Starting with an empty list lets callers add events to a new cycle without a null check.
    /// </summary>
    public List<GCEventBase> Events = new List<GCEventBase>();
}
