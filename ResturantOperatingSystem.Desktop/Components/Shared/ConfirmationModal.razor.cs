/*
 * Renders a modal confirmation dialog by building its render tree directly, and renders nothing
 * while IsOpen is false. The parent owns the open and busy state through parameters. The component
 * only raises OnConfirm or OnCancel and never closes itself. While IsBusy is true, both buttons
 * are disabled and every handler returns a completed task without invoking a callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ResturantOperatingSystem.Desktop.Components.Shared;

public class ConfirmationModal : ComponentBase
{
    /// <summary>
    /// Unique per instance, so the heading id and aria-labelledby still pair correctly when several
    /// modals exist on one page. The "N" format gives 32 hex digits without hyphens.
    /// </summary>
    private readonly string _titleId = $"confirmation-modal-{Guid.NewGuid():N}";

    [Parameter]
    public bool IsOpen { get; set; }

    [Parameter]
    public string Title { get; set; } = "Confirm";

    [Parameter]
    public string Message { get; set; } = string.Empty;

    [Parameter]
    public string ConfirmText { get; set; } = "Confirm";

    [Parameter]
    public string CancelText { get; set; } = "Cancel";

    [Parameter]
    public bool IsDestructive { get; set; }

    [Parameter]
    public bool IsBusy { get; set; }

    [Parameter]
    public bool AllowBackdropDismiss { get; set; }

    [Parameter]
    public string? ConfirmButtonClass { get; set; }

    [Parameter]
    public EventCallback OnConfirm { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <summary>
    /// An explicit class wins. Otherwise IsDestructive chooses btn-danger and anything else gets
    /// btn-primary. For example, a null class with IsDestructive set produces "btn btn-danger".
    /// </summary>
    private string ResolvedConfirmButtonClass =>
        string.IsNullOrWhiteSpace(ConfirmButtonClass)
            ? IsDestructive ? "btn-danger" : "btn-primary"
            : ConfirmButtonClass!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning early leaves the tree empty, so closing removes the dialog's markup entirely
        // rather than hiding it.
        if (!IsOpen)
        {
            return;
        }

        // Backdrop
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-confirmation-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleBackdropClick));

        // Dialog
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "desktop-confirmation-modal");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", _titleId);
        // Keeps clicks inside the dialog from bubbling to the backdrop's handler, so button
        // presses never also count as backdrop dismissals.
        builder.AddEventStopPropagationAttribute(8, "onclick", true);

        // Header
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "desktop-confirmation-modal__header");
        builder.OpenElement(11, "h3");
        builder.AddAttribute(12, "id", _titleId);
        builder.AddAttribute(13, "class", "desktop-confirmation-modal__title");
        builder.AddContent(14, Title);
        builder.CloseElement();
        builder.CloseElement();

        // Body
        if (!string.IsNullOrWhiteSpace(Message))
        {
            // Reached only when Message has non-whitespace text. Otherwise no body element is
            // rendered and the footer follows the header directly.
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "desktop-confirmation-modal__body");
            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "mb-0");
            builder.AddContent(19, Message);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Footer
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "desktop-confirmation-modal__footer");

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "btn btn-outline-secondary");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancelAsync));
        builder.AddAttribute(26, "disabled", IsBusy);
        builder.AddContent(27, CancelText);
        builder.CloseElement();

        // A whitespace text node between the inline buttons gives them a visible gap.
        builder.AddMarkupContent(28, "\n                ");

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "class", "btn " + ResolvedConfirmButtonClass);
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleConfirmAsync));
        builder.AddAttribute(33, "disabled", IsBusy);
        builder.AddContent(34, ConfirmText);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Cancels only when backdrop dismissal is enabled and no operation is in progress. In every
    /// other case the click is ignored.
    /// </summary>
    private Task HandleBackdropClick()
    {
        return AllowBackdropDismiss && !IsBusy
            ? OnCancel.InvokeAsync()
            : Task.CompletedTask;
    }

    private Task HandleCancelAsync()
    {
        // Repeats the busy check from the disabled attribute, so a click that arrives while busy
        // still invokes nothing.
        return IsBusy ? Task.CompletedTask : OnCancel.InvokeAsync();
    }

    private Task HandleConfirmAsync()
    {
        return IsBusy ? Task.CompletedTask : OnConfirm.InvokeAsync();
    }
}
