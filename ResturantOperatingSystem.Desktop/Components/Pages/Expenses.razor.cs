using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Components.Shared;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using System.Globalization;

namespace ResturantOperatingSystem.Desktop.Components.Pages;

/// <summary>
/// Records a branch expense through IExpensesCashService against one of the branch's active
/// expense categories, and lists the branch's latest expenses from the local store.
/// </summary>
[Route("/expenses")]
[Route("/master-data/expenses")]
public class Expenses : ComponentBase
{
    /// <summary>
    /// Caps the table at the 10 newest rows. The cap is applied in memory after every branch
    /// expense is loaded, so it limits what is rendered, not what is read.
    /// </summary>
    private const int RecentCount = 10;

    [Inject] private IExpensesCashService ExpensesCashService { get; set; } = default!;
    [Inject] private ILocalSessionStore SessionStore { get; set; } = default!;
    [Inject] private DesktopDbContext Db { get; set; } = default!;

    private Guid _branchId;
    private readonly List<string> _categories = [];
    private readonly List<ExpenseRow> _recent = [];
    private string _categoryName = string.Empty;
    private decimal? _amount;
    private string _notes = string.Empty;
    private string _message = string.Empty;

    /// <summary>
    /// The empty-value option comes first and matches the initial _categoryName, so nothing is
    /// preselected. If the user never picks a category, the empty name goes to the service.
    /// </summary>
    private List<InlineSelectOption> CategoryOptions =>
        [new(string.Empty, "-- select --"), .. _categories.Select(x => new InlineSelectOption(x, x))];

    /// <summary>
    /// Sequence numbers are fixed per source position; rows in the loop reuse the same numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-module-card");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-3 flex-wrap gap-2");
        builder.AddMarkupContent(4, "<div><h4 class=\"m-0\">Expenses</h4>\n        <div class=\"text-muted\">Record a branch expense; it is saved locally and queued for sync.</div></div>");
        builder.OpenComponent<NavLink>(5);
        builder.AddComponentParameter(6, "class", "btn btn-outline-secondary");
        builder.AddComponentParameter(7, "href", "/master-data/expense-categories");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(childBuilder =>
            childBuilder.AddMarkupContent(9, "<i class=\"bi bi-tags me-1\"></i>Expense Categories")));
        builder.CloseComponent();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "alert alert-info py-2");
            builder.AddContent(12, _message);
            builder.CloseElement();
        }

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "card mb-3");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "card-body");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "row g-3");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "col-md-6");
        builder.AddMarkupContent(21, "<label class=\"form-label\">Category</label>\n                    ");
        builder.OpenComponent<InlineSelect>(22);
        builder.AddComponentParameter(23, "SelectedValue", _categoryName);
        builder.AddComponentParameter(24, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnCategoryChanged));
        builder.AddComponentParameter(25, "Options", CategoryOptions);
        builder.AddComponentParameter(26, "Placeholder", "-- select --");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "col-md-6");
        builder.AddMarkupContent(29, "<label class=\"form-label\">Amount</label>\n                    ");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "class", "form-control");
        builder.AddAttribute(32, "type", "number");
        builder.AddAttribute(33, "step", "0.01");
        // Invariant culture keeps '.' as the decimal separator that number inputs use.
        builder.AddAttribute(34, "value", BindConverter.FormatValue(_amount, CultureInfo.InvariantCulture));
        // An empty input binds as null, which SubmitAsync turns into a prompt instead of calling
        // the service.
        builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => _amount = value, _amount, CultureInfo.InvariantCulture));
        // Marks value as the attribute the onchange handler updates, so the renderer keeps the
        // input in step with _amount after each change.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "col-12");
        builder.AddMarkupContent(38, "<label class=\"form-label\">Notes</label>\n                    ");
        builder.OpenElement(39, "input");
        builder.AddAttribute(40, "class", "form-control");
        builder.AddAttribute(41, "value", BindConverter.FormatValue(_notes));
        builder.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _notes = value ?? string.Empty, _notes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "mt-4 d-flex gap-2");
        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "class", "btn btn-primary");
        builder.AddAttribute(47, "type", "button");
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
        builder.AddMarkupContent(49, "<i class=\"bi bi-check-circle me-1\"></i>Record Expense");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "card");
        builder.AddMarkupContent(52, "<div class=\"card-header\"><strong>Recent expenses</strong></div>");
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "table-responsive");
        builder.OpenElement(55, "table");
        builder.AddAttribute(56, "class", "table table-striped table-hover mb-0 align-middle");
        builder.AddMarkupContent(57, "<thead class=\"table-light\"><tr><th>Date</th><th>Category</th><th>Notes</th><th class=\"text-end\">Amount</th></tr></thead>");
        builder.OpenElement(58, "tbody");
        if (_recent.Count == 0)
        {
            builder.AddMarkupContent(59, "<tr><td colspan=\"4\" class=\"text-center text-muted py-4\">No expenses recorded.</td></tr>");
        }

        foreach (var row in _recent)
        {
            builder.OpenElement(60, "tr");
            builder.OpenElement(61, "td");
            // ToLocalTime only changes the display. The ordering in LoadAsync uses the stored
            // instant.
            builder.AddContent(62, row.ExpenseDateUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            builder.CloseElement();
            builder.OpenElement(63, "td");
            builder.AddContent(64, row.CategoryName);
            builder.CloseElement();
            builder.OpenElement(65, "td");
            builder.AddContent(66, row.Notes);
            builder.CloseElement();
            builder.OpenElement(67, "td");
            builder.AddAttribute(68, "class", "text-end");
            // N2 follows the current culture's separators, unlike the invariant-culture amount
            // input.
            builder.AddContent(69, row.Amount.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Both lists are emptied so rows from an earlier load are not left on screen.
        // EnsureBranchAsync has already set the message.
        if (!await EnsureBranchAsync())
        {
            _categories.Clear();
            _recent.Clear();
            return;
        }

        // The categories are the branch's own expense categories as MasterDataExpenseCategories
        // keeps them; only active ones are offered.
        var categories = await Db.ExpenseCategoriesCache
            .AsNoTracking()
            .Where(x => x.BranchId == _branchId && x.IsActive)
            .OrderBy(x => x.Name)
            .Select(x => x.Name)
            .ToListAsync();
        _categories.Clear();
        _categories.AddRange(categories);

        // Dates are ordered in memory, as the dashboard reads the same rows.
        var expenses = await Db.BranchExpenses
            .AsNoTracking()
            .Where(x => x.BranchId == _branchId)
            .Select(x => new ExpenseRow(x.CategoryName, x.Amount, x.Notes, x.ExpenseDateUtc))
            .ToListAsync();
        _recent.Clear();
        // Rows are sorted newest first before the cap. With fewer than RecentCount rows, all of
        // them are shown.
        _recent.AddRange(expenses.OrderByDescending(x => x.ExpenseDateUtc).Take(RecentCount));
    }

    private async Task SubmitAsync()
    {
        // Cleared first so an earlier result does not stay next to a new one.
        _message = string.Empty;
        // Only a missing amount is caught here. Zero, negative amounts and an empty category are
        // passed on for the service to judge.
        if (_amount is null)
        {
            _message = "Please enter amount.";
            return;
        }

        // The service checks permission, session, category and amount, in that order, and its
        // message is shown as it is.
        try
        {
            await ExpensesCashService.RecordExpenseAsync(_categoryName, _amount.Value, _notes, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // The form keeps its values on failure, so the user can correct them and resubmit.
            // Every exception type is shown the same way.
            _message = ex.Message;
            return;
        }

        // Only amount and notes are reset; the chosen category stays selected for the next entry.
        _amount = null;
        _notes = string.Empty;
        // Reloading re-reads the session as well, so the list follows the session's current
        // branch.
        await LoadAsync();
        // Set after LoadAsync, so it replaces any message LoadAsync left, including the no-branch
        // message if the session has lost its branch since the page opened.
        _message = "Expense recorded locally and queued for sync.";
    }

    private Task OnCategoryChanged(string value)
    {
        // A null value becomes empty, the same value as the placeholder option.
        _categoryName = value ?? string.Empty;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets _branchId as a side effect. A null or empty branch fails with a message.
    /// </summary>
    private async Task<bool> EnsureBranchAsync()
    {
        var session = await SessionStore.GetSessionAsync(CancellationToken.None);
        _branchId = session.BranchId ?? Guid.Empty;
        if (_branchId == Guid.Empty)
        {
            _message = "No active branch session.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Notes is nullable, and a null note renders as an empty cell.
    /// </summary>
    private sealed record ExpenseRow(string CategoryName, decimal Amount, string? Notes, DateTimeOffset ExpenseDateUtc);
}
