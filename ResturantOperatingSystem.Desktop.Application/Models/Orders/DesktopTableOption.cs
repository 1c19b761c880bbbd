/*
 * Describes a table choice, which is enabled with no reason by default.
 */
using System;

namespace ResturantOperatingSystem.Desktop.Application.Models.Orders;

public sealed record DesktopTableOption(Guid Id, string Name, bool IsDisabled = false, string? DisabledReason = null);
