/*
 * Plain classes that DesktopDbContext maps to local tables, covering user and session state and
 * branch-scoped cached copies of menu, seating, staff, settings, stock, recipe, supplier, purchase
 * order and goods received data. They carry no behaviour and no navigation properties. Rows refer
 * to one another only through Guid columns such as BranchId, CategoryId or PurchaseOrderId. As a
 * result, EF Core creates no foreign keys or cascading deletes between these tables.
 */
namespace ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

/// <summary>
/// Id is this row's own key, while UserId holds the account's id. The password hash, its salt and
/// PasswordHashVersion are stored side by side on the same row.
/// </summary>
public sealed class LocalUserEntity
{
    public Guid Id { get; set; }

    public Guid UserId { get; set; }

    public string Email { get; set; } = string.Empty;

    public string UserName { get; set; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;

    public string PasswordSalt { get; set; } = string.Empty;

    public int PasswordHashVersion { get; set; }

    public Guid BranchId { get; set; }

    public string? BranchName { get; set; }

    /// <summary>
    /// Permissions and roles are stored as JSON text; the "[]" default keeps a fresh row a valid
    /// empty array rather than an empty string.
    /// </summary>
    public string PermissionsJson { get; set; } = "[]";

    public string RolesJson { get; set; } = "[]";

    public DateTimeOffset ProvisionedAtUtc { get; set; }
}

/// <summary>
/// Uses an integer key, so the database generates Id on insert. Every user, branch and token field
/// is nullable, so a row can exist with IsAuthenticated false and nothing else set.
/// </summary>
public sealed class LocalSessionEntity
{
    public int Id { get; set; }

    public bool IsAuthenticated { get; set; }

    public Guid? UserId { get; set; }

    public string? UserName { get; set; }

    public Guid? BranchId { get; set; }

    public string? DeviceId { get; set; }

    public string PermissionsJson { get; set; } = "[]";

    public string RolesJson { get; set; } = "[]";

    public string? AccessToken { get; set; }

    public string? RefreshToken { get; set; }

    /// <summary>
    /// Null when no access token is held.
    /// </summary>
    public DateTimeOffset? AccessTokenExpiresAtUtc { get; set; }

    public DateTimeOffset? LastSuccessfulOnlineLoginUtc { get; set; }
}

public sealed class MenuCategoryCacheEntity
{
    public Guid Id { get; set; }

    public Guid BranchId { get; set; }

    public string Name { get; set; } = string.Empty;

    public int SortOrder { get; set; }

    public bool IsActive { get; set; }
}

public sealed class MenuItemCacheEntity
{
    public Guid Id { get; set; }

    public Guid BranchId { get; set; }

    public Guid CategoryId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Code { get; set; }

    public decimal Price { get; set; }

    public decimal EstimatedCost { get; set; }

    public bool IsTaxable { get; set; }

    public bool IsServiceChargeApplicable { get; set; }

    public bool IsActive { get; set; }

    public string? ImageUrl { get; set; }
}

public sealed class DiningTableCacheEntity
{
    public Guid Id { get; set; }

    public Guid BranchId { get; set; }

    public string Name { get; set; } = string.Empty;

    public bool IsActive { get; set; }
}

public sealed class WaiterCacheEntity
{
    public Guid Id { get; set; }

    public Guid BranchId { get; set; }

    public string Name { get; set; } = string.Empty;

    public bool IsActive { get; set; }
}

/// <summary>
/// Has no Id property, so DesktopDbContext keys this type on BranchId, giving one settings row per
/// branch. No range is enforced on the percent values at this level.
/// </summary>
public sealed class BranchSettingsCacheEntity
{
    public Guid BranchId { get; set; }

    public string CurrencyCode { get; set; } = string.Empty;

    public bool IsTaxEnabled { get; set; }

    public decimal TaxPercent { get; set; }

    public bool IsServiceChargeEnabled { get; set; }

    public decimal ServiceChargePercent { get; set; }

    public DateTimeOffset UpdatedAtUtc { get; set; }
}

public sealed class StockItemCacheEntity
{
    public Guid Id { get; set; }

    public Guid BranchId { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// A new stock item gets the unit of measure "Unit" unless one is set.
    /// </summary>
    public string Uom { get; set; } = "Unit";

    public string? Code { get; set; }

    public decimal? ReorderLevel { get; set; }

    public bool IsActive { get; set; }
}

public sealed class RecipeLineCacheEntity
{
    public Guid Id { get; set; }

    public Guid BranchId { get; set; }

    public Guid MenuItemId { get; set; }

    public Guid StockItemId { get; set; }

    public decimal Quantity { get; set; }

    public string? Notes { get; set; }
}

public sealed class SupplierCacheEntity
{
    public Guid Id { get; set; }

    public Guid BranchId { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the other cached types, whose IsActive defaults to false, a new supplier starts
    /// active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public string? Phone { get; set; }

    public string? Email { get; set; }

    public string? Address { get; set; }

    public string? TaxRegistrationNo { get; set; }
}

public sealed class PurchaseOrderCacheEntity
{
    public Guid Id { get; set; }

    public Guid BranchId { get; set; }

    public Guid SupplierId { get; set; }

    public string SupplierName { get; set; } = string.Empty;

    public string PoNumber { get; set; } = string.Empty;

    public DateTimeOffset OrderDateUtc { get; set; }

    /// <summary>
    /// Stored as a raw int with no enum mapping, and the (BranchId, Status) index filters on these
    /// raw values.
    /// </summary>
    public int Status { get; set; }

    public string? Notes { get; set; }
}

public sealed class PurchaseOrderLineCacheEntity
{
    /// <summary>
    /// Line rows use long keys that the database generates on insert, unlike the Guid-keyed header
    /// rows.
    /// </summary>
    public long Id { get; set; }

    public Guid BranchId { get; set; }

    public Guid PurchaseOrderId { get; set; }

    public Guid StockItemId { get; set; }

    /// <summary>
    /// The item name is copied onto the line, so a line can be shown without reading the stock item
    /// cache.
    /// </summary>
    public string StockItemName { get; set; } = string.Empty;

    public decimal Quantity { get; set; }

    public decimal UnitPrice { get; set; }

    public decimal QuantityReceived { get; set; }
}

public sealed class GoodsReceivedNoteCacheEntity
{
    public Guid Id { get; set; }

    public Guid BranchId { get; set; }

    public Guid SupplierId { get; set; }

    public string SupplierName { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a goods received note can be recorded without any purchase order; such rows
    /// index with a null PurchaseOrderId.
    /// </summary>
    public Guid? PurchaseOrderId { get; set; }

    public string GrnNumber { get; set; } = string.Empty;

    public DateTimeOffset ReceivedAtUtc { get; set; }

    public string? Notes { get; set; }
}

public sealed class GoodsReceivedNoteLineCacheEntity
{
    public long Id { get; set; }

    public Guid BranchId { get; set; }

    public Guid GoodsReceivedNoteId { get; set; }

    public Guid StockItemId { get; set; }

    public string StockItemName { get; set; } = string.Empty;

    public decimal Quantity { get; set; }

    public decimal UnitCost { get; set; }
}
