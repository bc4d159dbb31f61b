// Chart helpers that the dashboard and weather station pages call through JS interop.
window.ahapDashboard = window.ahapDashboard || {};
