/*
 * Plain stand-in for the delta arrow of grid and scorecard cells: Velrania.Controls.DeltaArrow, created from its options, whose
 * init returns the control; it draws nothing.
 */
var Velrania = window.Velrania || {};
Velrania.Controls = Velrania.Controls || {};
Velrania.Controls.DeltaArrow = function (options) {
    this.options = options || {};
};
Velrania.Controls.DeltaArrow.prototype.init = function () { return this; };
window.Velrania = Velrania;
