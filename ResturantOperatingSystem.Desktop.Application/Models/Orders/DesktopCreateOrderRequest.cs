/*
 * Carries everything needed to create one order from the desktop client as a single immutable
 * record.
 */
using System;
using System.Collections.Generic;

namespace ResturantOperatingSystem.Desktop.Application.Models.Orders;

/// <summary>
/// Table and waiter ids may be null; the record only stores the amounts given and computes none of
/// them.
/// </summary>
public sealed record DesktopCreateOrderRequest(
    string ServiceMode,
    Guid? TableId,
    string TableName,
    Guid? WaiterId,
    string WaiterName,
    string CustomerName,
    string CustomerContact,
    string Notes,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal ServiceChargeAmount,
    decimal SubtotalAmount,
    decimal TotalAmount,
    IReadOnlyList<DesktopOrderLineInput> Lines);
