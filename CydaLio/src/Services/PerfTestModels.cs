/*
 * Enumerations for the performance tests: run modes, the three load groups, segment kinds, module
 * states, GPU test modes, and GPU full-burn conclusions and stop reasons.
 */
namespace CydaLio.Services;

public enum PerfRunMode { MixedRandom, LockSingle1Of3, LockCombo2Of3, LockFull3Of3 }
public enum PerfGroup { Cpu, Ram, Gpu }
/// <summary>
/// Each value equals the count named in its member.
/// </summary>
public enum PerfSegmentKind { Single1Of3 = 1, Combo2Of3 = 2, Full3Of3 = 3 }
public enum PerfModuleState { Excluded, Queued, Running, Resting, Completed, Faulted, StoppedEarly }
public enum GpuTestMode { FullSuite, VramOnly, ComputeStressOnly }
public enum GpuFullBurnConclusion { Stable, Throttled, StoppedByThermalLimit, HasError }
public enum GpuFullBurnStopReason { CompletedTime, UserStopped, ThermalLimitReached, StabilityOrDriverError }
