/*
 * Plain stand-in for the delta colouring of grid and scorecard cells: Velrania.Controls.DeltaForeground, created from its options, whose
 * init returns the control; it draws nothing.
 */
var Velrania = window.Velrania || {};
Velrania.Controls = Velrania.Controls || {};
Velrania.Controls.DeltaForeground = function (options) {
    this.options = options || {};
};
Velrania.Controls.DeltaForeground.prototype.init = function () { return this; };
window.Velrania = Velrania;
