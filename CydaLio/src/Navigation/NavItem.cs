/*
 * Immutable records for one navigation entry with its lazy view factory, and for an optionally
 * titled group.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Windows;

namespace CydaLio.Navigation;

public sealed record NavItem(
    string Key,
    string Title,
    string Icon,
    Func<FrameworkElement> Create,
    string? Description = null);

public sealed record NavGroup(string? Title, IReadOnlyList<NavItem> Items);
