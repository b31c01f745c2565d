/*
 * Plain stand-in for the client time navigator: ComponentArt.Javascript.DataVisualization
 * .TimeNavigator, which the time navigator markup creates from its settings (bounds, times, item
 * and group widths). It keeps the settings and the selection they give; it draws nothing.
 */
var ComponentArt = window.ComponentArt || {};
ComponentArt.Javascript = ComponentArt.Javascript || {};
ComponentArt.Javascript.DataVisualization = ComponentArt.Javascript.DataVisualization || {};
ComponentArt.Javascript.DataVisualization.TimeNavigator = function (settings) {
    this.settings = settings || {};
    this.selectedStartTime = this.settings.SelectedStartTime;
    this.selectedEndTime = this.settings.SelectedEndTime;
};
window.ComponentArt = ComponentArt;
