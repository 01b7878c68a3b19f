namespace QuavoLio.Compatibility.Agent;

/// <summary>Pointer position and timing of one native trigger.</summary>
internal readonly record struct AgentNativeTrigger(int PointerX, int PointerY, long TriggerQpc, long QpcFrequency,
    uint ForegroundProcessId = 0, long MonitorHandle = 0, uint Dpi = 0);
