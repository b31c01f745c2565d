/*
 * Plain stand-in for the client gauges: ComponentArt.DashboardServer.Gauges.RadialGauge, which the
 * radial gauge markup creates from its settings (dial image, position, scale and needles). The
 * dial is the div's background image; the stand-in draws no needles.
 */
var ComponentArt = window.ComponentArt || {};
ComponentArt.DashboardServer = ComponentArt.DashboardServer || {};
ComponentArt.DashboardServer.Gauges = ComponentArt.DashboardServer.Gauges || {};
ComponentArt.DashboardServer.Gauges.RadialGauge = function (settings) {
    this.settings = settings || {};
};
window.ComponentArt = ComponentArt;
