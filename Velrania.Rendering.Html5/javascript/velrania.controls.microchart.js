/*
 * Plain stand-in for the micro charts of grid cells: Velrania.Controls.MicroChart, created from its options, whose
 * init returns the control; it draws nothing.
 */
var Velrania = window.Velrania || {};
Velrania.Controls = Velrania.Controls || {};
Velrania.Controls.MicroChart = function (options) {
    this.options = options || {};
};
Velrania.Controls.MicroChart.prototype.init = function () { return this; };
window.Velrania = Velrania;
