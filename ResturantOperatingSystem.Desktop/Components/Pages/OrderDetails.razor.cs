/*
 * Renders the details of one order as a routed Blazor page. Whenever its parameters are set, the
 * component loads the order through IOrdersReadService and records loading and error state in
 * fields, which BuildRenderTree then reads. The render tree is built by hand: a header with a
 * headline and a back link, followed by exactly one of four states (loading, error, not found, or
 * the full detail view). The detail view has a field grid, an amounts panel and a lines table, and
 * AddField and AddAmount draw its repeated blocks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Modules;
using ResturantOperatingSystem.Desktop.Application.Models.Orders;

namespace ResturantOperatingSystem.Desktop.Components.Pages
{
    /// <summary>
    /// The guid constraint means a path whose last segment is not a GUID does not match this route
    /// at all.
    /// </summary>
    [Route("/orders/{OrderId:guid}")]
    public class OrderDetails : ComponentBase
    {
        /// <summary>
        /// Used both in the headline and in the Table field whenever TableName is null or
        /// whitespace.
        /// </summary>
        private const string NoTableText = "Takeaway / No table";
        /// <summary>
        /// Shared by every amount row except Due, which passes the same classes without mb-2
        /// because it is the last row.
        /// </summary>
        private const string AmountRowClass = "d-flex justify-content-between mb-2";

        [Parameter]
        public Guid OrderId { get; set; }

        [Inject]
        private IOrdersReadService OrdersReadService { get; set; } = default!;

        /// <summary>
        /// Set while the load is awaited, so the render that Blazor performs when the await yields
        /// shows the loading text.
        /// </summary>
        private bool _loading;
        private DesktopOrderDetailsItem? _details;
        /// <summary>
        /// Empty means no error; the render checks its length rather than null.
        /// </summary>
        private string _loadError = string.Empty;

        /// <summary>
        /// Runs every time parameters are set, including when OrderId changes while the page stays
        /// mounted, so each new id triggers a fresh load.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            _loading = true;
            _loadError = string.Empty;
            try
            {
                // A null result without an exception leaves _loadError empty, which the render
                // treats as "order not found".
                _details = await OrdersReadService.GetOrderDetailsAsync(OrderId, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // A failed load shows its message in place of the order, and no earlier order
                // stays on screen.
                _details = null;
                _loadError = ex.Message;
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Returns the fallback for null, empty or whitespace-only text, e.g. Val("  ") gives "-"
        /// and Val(null, NoTableText) gives "Takeaway / No table".
        /// </summary>
        private static string Val(string? value, string fallback = "-")
            => string.IsNullOrWhiteSpace(value) ? fallback : value;

        /// <summary>
        /// Every sequence number is a fixed literal tied to its position in the code, which lets
        /// the renderer diff successive renders; a number must not be computed or reused for a
        /// different frame at this level.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "desktop-module-card");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-3 flex-wrap gap-2");
            builder.OpenElement(4, "div");
            builder.AddMarkupContent(5, "<h4 class=\"mb-1\">Order</h4>");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "desktop-muted");
            // For example, OrderNumber "A12", a blank TableName and status Open produce "A12 -
            // Takeaway / No table - Open".
            var headline = _details is null
                ? "-"
                : $"{_details.OrderNumber} - {(string.IsNullOrWhiteSpace(_details.TableName) ? NoTableText : _details.TableName)} - {_details.Status}";
            builder.AddContent(8, headline);
            builder.CloseElement();
            builder.CloseElement();

            // The back link is drawn in every state, so the user can leave even while loading or
            // after an error.
            builder.OpenComponent<NavLink>(9);
            builder.AddComponentParameter(10, "class", "btn btn-outline-secondary btn-sm order-details-back-btn");
            builder.AddComponentParameter(11, "href", "/orders");
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(13, "<i class=\"bi bi-card-list me-1\"></i>Back to Orders")));
            builder.CloseComponent();
            builder.CloseElement();

            // The branches are checked in priority order: loading wins over an error, and an error
            // wins over a missing order.
            if (_loading)
            {
                builder.AddMarkupContent(14, "<div class=\"text-muted\">Loading order details...</div>");
            }
            else if (_loadError.Length > 0)
            {
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "alert alert-danger py-2");
                builder.AddContent(73, _loadError);
                builder.CloseElement();
            }
            else if (_details is null)
            {
                builder.AddMarkupContent(15, "<div class=\"alert alert-warning py-2\">Order not found for the current branch session.</div>");
            }
            else
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "card mb-3");
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "card-body p-3 p-lg-4");
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "row g-4");

                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "col-lg-7");
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "row g-3");
                AddField(builder, 26, "col-sm-6", "Order", Val(_details.OrderNumber));
                AddField(builder, 27, "col-sm-6", "KOT", Val(_details.KotNumber));
                AddField(builder, 28, "col-sm-6", "Waiter", Val(_details.WaiterName));
                AddField(builder, 29, "col-sm-6", "Table", Val(_details.TableName, NoTableText));
                // The value is converted to its UTC DateTime and shown in 24-hour form, e.g. "2:05
                // PM UTC" becomes "14:05".
                AddField(builder, 30, "col-sm-6", "Date (UTC)", _details.CreatedUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm"));
                AddField(builder, 31, "col-sm-6", "Service", Val(_details.ServiceLabel));
                AddField(builder, 32, "col-sm-6", "Customer", Val(_details.CustomerName));
                AddField(builder, 33, "col-sm-6", "Contact", Val(_details.CustomerContact));
                AddField(builder, 34, "col-12", "Notes", Val(_details.Notes));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "col-lg-5");
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "border rounded p-3");
                // Amounts always show two decimals, e.g. 12.5 becomes "12.50". The "Service" label
                // here is the service charge, not the ServiceLabel field shown above.
                AddAmount(builder, 39, AmountRowClass, "fw-semibold", "Subtotal", null, _details.SubtotalAmount.ToString("0.00"));
                AddAmount(builder, 40, AmountRowClass, "fw-semibold", "Discount", null, _details.DiscountAmount.ToString("0.00"));
                AddAmount(builder, 41, AmountRowClass, "fw-semibold", "Tax", null, _details.TaxAmount.ToString("0.00"));
                AddAmount(builder, 42, AmountRowClass, "fw-semibold", "Service", null, _details.ServiceChargeAmount.ToString("0.00"));
                builder.AddMarkupContent(43, "<hr class=\"my-2\">");
                // Only the Total row bolds its value; the other rows pass null, so their value
                // span gets no class attribute.
                AddAmount(builder, 44, AmountRowClass, "fw-bold", "Total", "fw-bold", _details.TotalAmount.ToString("0.00"));
                AddAmount(builder, 45, AmountRowClass, "fw-semibold", "Paid", null, _details.PaidAmount.ToString("0.00"));
                AddAmount(builder, 46, "d-flex justify-content-between", "fw-semibold", "Due", null, _details.DueAmount.ToString("0.00"));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "card");
                builder.AddMarkupContent(49, "<div class=\"card-header\">Lines</div>");
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "table-responsive");
                builder.OpenElement(52, "table");
                builder.AddAttribute(53, "class", "table table-sm mb-0");
                builder.AddMarkupContent(54,
                    "<thead><tr><th>Item</th><th>Status</th><th class=\"text-end\">Qty</th>" +
                    "<th class=\"text-end\">Unit</th><th class=\"text-end\">Total</th></tr></thead>");
                builder.OpenElement(55, "tbody");
                // An empty list gets one placeholder row spanning all five columns instead of an
                // empty body.
                if (_details.Lines.Count == 0)
                {
                    builder.AddMarkupContent(56, "<tr><td colspan=\"5\" class=\"text-muted\">No lines.</td></tr>");
                }
                else
                {
                    // Each row reuses sequence numbers 57 to 70, and no key is set, so the
                    // renderer matches rows between renders by position.
                    foreach (var line in _details.Lines)
                    {
                        builder.OpenElement(57, "tr");

                        builder.OpenElement(58, "td");
                        builder.AddContent(59, line.MenuItemName);
                        builder.CloseElement();

                        builder.OpenElement(60, "td");
                        builder.AddContent(61, line.Status);
                        builder.CloseElement();

                        builder.OpenElement(62, "td");
                        builder.AddAttribute(63, "class", "text-end");
                        // "0.##" drops trailing zeros, so 2 shows as "2" and 1.5 as "1.5", unlike
                        // the fixed two decimals used for prices.
                        builder.AddContent(64, line.Quantity.ToString("0.##"));
                        builder.CloseElement();

                        builder.OpenElement(65, "td");
                        builder.AddAttribute(66, "class", "text-end");
                        builder.AddContent(67, line.UnitPrice.ToString("0.00"));
                        builder.CloseElement();

                        builder.OpenElement(68, "td");
                        builder.AddAttribute(69, "class", "text-end");
                        builder.AddContent(70, line.LineTotal.ToString("0.00"));
                        builder.CloseElement();

                        builder.CloseElement();
                    }
                }
                // These four closes end tbody, table, the table-responsive wrapper and the lines
                // card, in that order.
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Closes the outer desktop-module-card, which wraps every branch.
            builder.CloseElement();
        }

        /// <summary>
        /// The region lets the helper number its own frames 0 to 6 on every call without clashing,
        /// because the caller's distinct sequence (26 to 34) identifies each call.
        /// </summary>
        private static void AddField(RenderTreeBuilder builder, int sequence, string columnClass, string label, string value)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", columnClass);
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "fw-semibold");
            builder.AddContent(4, label);
            builder.CloseElement();
            builder.OpenElement(5, "div");
            builder.AddContent(6, value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private static void AddAmount(RenderTreeBuilder builder, int sequence, string rowClass, string labelClass, string label, string? valueClass, string value)
        {
            // Same region scheme as AddField: the outer sequences 39 to 46 tell the calls apart,
            // and the inner numbers restart at 0.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", rowClass);
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", labelClass);
            builder.AddContent(4, label);
            builder.CloseElement();
            builder.OpenElement(5, "span");
            // With a null valueClass the span is emitted without any class attribute rather than
            // with an empty one.
            if (valueClass is not null)
            {
                builder.AddAttribute(6, "class", valueClass);
            }
            builder.AddContent(7, value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
