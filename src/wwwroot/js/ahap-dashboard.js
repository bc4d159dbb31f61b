// Chart helpers that the dashboard and weather station pages call through JS interop.
window.ahapDashboard = window.ahapDashboard || {};

(function (dashboard) {
    // Chart.js instances by canvas id. A canvas that Blazor replaced leaves a stale entry, which the
    // next render destroys and the next update reports as missing (false), so the page draws anew.
    const charts = {};

    function translucent(color, alphaHex) {
        return /^#[0-9a-fA-F]{6}$/.test(color) ? color + alphaHex : color;
    }

    function create(canvasId, config) {
        const canvas = document.getElementById(canvasId);
        if (!canvas || typeof window.Chart === 'undefined') {
            return false;
        }
        if (charts[canvasId]) {
            charts[canvasId].destroy();
            delete charts[canvasId];
        }
        const existing = window.Chart.getChart(canvas);
        if (existing) {
            existing.destroy();
        }
        charts[canvasId] = new window.Chart(canvas, config);
        return true;
    }

    // The chart still drawn on the canvas now in the page under this id, or null.
    function current(canvasId) {
        const chart = charts[canvasId];
        if (!chart) {
            return null;
        }
        if (chart.canvas !== document.getElementById(canvasId)) {
            chart.destroy();
            delete charts[canvasId];
            return null;
        }
        return chart;
    }

    // One sensor channel as a line or bar chart ("line" / "bar") over time labels.
    dashboard.renderChart = function (canvasId, type, labels, values, title, unit, color) {
        return create(canvasId, {
            type: type === 'bar' ? 'bar' : 'line',
            data: {
                labels: labels,
                datasets: [{
                    label: unit ? title + ' (' + unit + ')' : title,
                    data: values,
                    borderColor: color,
                    backgroundColor: translucent(color, type === 'bar' ? '99' : '33'),
                    fill: type !== 'bar',
                    tension: 0.2,
                    pointRadius: values.length > 60 ? 0 : 2
                }]
            },
            options: {
                animation: false,
                responsive: true,
                plugins: { legend: { display: false } },
                scales: {
                    x: { ticks: { maxTicksLimit: 8, autoSkip: true } },
                    y: { title: { display: !!unit, text: unit } }
                }
            }
        });
    };

    // Swaps the whole series in place; false when no chart is drawn on that canvas.
    dashboard.updateChartData = function (canvasId, labels, values) {
        const chart = current(canvasId);
        if (!chart) {
            return false;
        }
        chart.data.labels = labels;
        chart.data.datasets[0].data = values;
        chart.data.datasets[0].pointRadius = values.length > 60 ? 0 : 2;
        chart.update('none');
        return true;
    };

    function toDataset(series) {
        return {
            label: series.label,
            data: series.data,
            borderColor: series.color,
            backgroundColor: translucent(series.color, '33'),
            spanGaps: true,
            tension: 0.2,
            pointRadius: series.data.length > 60 ? 0 : 2
        };
    }

    // One line per sensor over a shared time axis; null values are points that sensor lacks.
    // Clicking a legend entry hides or shows that sensor's line (Chart.js default).
    dashboard.renderMultiSeriesChart = function (canvasId, labels, datasets, title) {
        return create(canvasId, {
            type: 'line',
            data: { labels: labels, datasets: datasets.map(toDataset) },
            options: {
                animation: false,
                responsive: true,
                interaction: { mode: 'index', intersect: false },
                plugins: { title: { display: !!title, text: title } },
                scales: { x: { ticks: { maxTicksLimit: 8, autoSkip: true } } }
            }
        });
    };

    // Replaces labels and lines, keeping a line the user hid hidden while its sensor stays.
    dashboard.updateMultiSeriesChartData = function (canvasId, labels, datasets) {
        const chart = current(canvasId);
        if (!chart) {
            return false;
        }
        const hidden = {};
        chart.data.datasets.forEach(function (d, i) {
            hidden[d.label] = !chart.isDatasetVisible(i);
        });
        chart.data.labels = labels;
        chart.data.datasets = datasets.map(function (series) {
            const d = toDataset(series);
            d.hidden = hidden[series.label] === true;
            return d;
        });
        chart.update('none');
        return true;
    };
})(window.ahapDashboard);
