// Draws the three dashboard charts that Home renders canvases for, with Chart.js.
window.restaurantOsDashboard = {
    renderCharts(data) {
        const draw = (id, config) => {
            const canvas = document.getElementById(id);
            if (!canvas) {
                return;
            }

            // A revisit renders new canvases; a chart left on an old one is dropped first.
            Chart.getChart(canvas)?.destroy();
            new Chart(canvas, config);
        };

        const gold = "#D4A84B";
        const blue = "#3B6FB6";
        const green = "#3E9B6A";
        const options = { responsive: true, maintainAspectRatio: false };

        draw("ownerRevenueChart", {
            type: "line",
            data: {
                labels: data.labels,
                datasets: [
                    { label: "Sales", data: data.sales, borderColor: gold, backgroundColor: "rgba(212,168,75,0.2)", fill: true, tension: 0.3 },
                    { label: "Profit", data: data.profit, borderColor: blue, backgroundColor: "rgba(59,111,182,0.15)", fill: true, tension: 0.3 }
                ]
            },
            options
        });

        draw("ownerPeakChart", {
            type: "bar",
            data: {
                labels: data.peakLabels,
                datasets: [{ label: "Orders", data: data.peakOrders, backgroundColor: blue }]
            },
            options: { ...options, plugins: { legend: { display: false } } }
        });

        draw("ownerMixChart", {
            type: "doughnut",
            data: {
                labels: data.mixLabels,
                datasets: [{ data: data.mixData, backgroundColor: [gold, blue, green] }]
            },
            options: { ...options, plugins: { legend: { display: false } } }
        });

        // Returns nothing: the caller reads the result as an object, and a Chart is not serializable.
    }
};
