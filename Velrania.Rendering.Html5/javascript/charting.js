/*
 * Plain stand-in for the client chart renderer: XYChart, which the HTML5 chart markup creates and
 * fills with its ids, main area, popup type, orientation and series (points already placed in
 * pixels). The chart's picture is the div's background image; the stand-in draws no bars, popups
 * or overlays on the canvas, so Animate and DrawOverlays do nothing.
 */
function XYChart() {
    this.Id = null;
    this.CanvasId = null;
    this.OverlayDivId = null;
    this.MainRect = [0, 0, 0, 0];
    this.PopupType = 'none';
    this.Orientation = 'vertical';
    this.Series = [];
}
XYChart.prototype.Animate = function () { return this; };
XYChart.prototype.DrawOverlays = function () { return this; };
