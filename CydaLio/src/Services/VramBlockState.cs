/*
 * Per-block state of the VRAM test, stored as one byte each.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CydaLio.Services;

public enum VramBlockState : byte
{
	Unallocated,
	Allocated,
	Writing,
	Verifying,
	Passed,
	Fault
}
