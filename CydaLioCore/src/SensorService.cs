/*
 * Records for one named sensor value and a timestamped list of them.
 */
namespace CydaLio.Core;

using System;
using System.Collections.Generic;

public sealed record SensorItem(string Hardware, string Type, string Name, double Value);

public sealed record SensorSnapshot(DateTime WrittenUtc, List<SensorItem> Items);
