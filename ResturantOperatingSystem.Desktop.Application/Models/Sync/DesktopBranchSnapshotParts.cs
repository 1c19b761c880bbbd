using System;

namespace ResturantOperatingSystem.Desktop.Application.Models.Sync;

// This record tallies up the total count of data records of different entities that were sent down under a pull.
public sealed record DesktopPullMetadata(
    int OrdersCount,
    int OrderLinesCount,
    int OrderPaymentsCount,
    int MenuItemsCount,
    int MenuCategoriesCount,
    int DiningTablesCount,
    int KdsTicketsCount,
    int StockItemsCount,
    int RecipeLinesCount,
    int InventoryAdjustmentsCount,
    int ExpenseCategoriesCount,
    int ExpensesCount,
    int PosShiftDraftsCount,
    int WaitersCount,
    int SuppliersCount,
    int PurchaseOrdersCount,
    int PurchaseOrderLinesCount,
    int GoodsReceivedNotesCount,
    int GoodsReceivedNoteLinesCount,
    int TotalDeletedCount,
    int TotalChangedCount);

// The pricing settings of a branch: currency, tax and service charge.
public sealed record DesktopBranchSettingsSnapshot(
    string CurrencyCode,
    bool IsTaxEnabled,
    decimal TaxPercent,
    bool IsServiceChargeEnabled,
    decimal ServiceChargePercent,
    DateTimeOffset UpdatedAtUtc);

// A condensed category record representing its name and sorting preference. 
public sealed record DesktopBranchMenuCategorySnapshot(
    Guid Id,
    string Name,
    int SortOrder,
    bool IsActive);
