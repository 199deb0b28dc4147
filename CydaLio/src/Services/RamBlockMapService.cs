/*
 * Enumerations for the RAM test: per-block states stored in one byte each, fill patterns, and run
 * modes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CydaLio.Services;

public enum RamBlockState : byte
{
	Unallocated,
	Allocated,
	Writing,
	Verifying,
	Passed,
	Fault
}

public enum RamPatternKind
{
	Random,
	AllZeros,
	AllOnes,
	Checkerboard
}

public enum RamRunMode
{
	StandardStress,
	HeavyBandwidthBurn
}
