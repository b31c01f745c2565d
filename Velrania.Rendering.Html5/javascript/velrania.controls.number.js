/*
 * Plain stand-in for the numbers of grid cells: Velrania.Controls.Number, created from its options, whose
 * init returns the control; it draws nothing.
 */
var Velrania = window.Velrania || {};
Velrania.Controls = Velrania.Controls || {};
Velrania.Controls.Number = function (options) {
    this.options = options || {};
};
Velrania.Controls.Number.prototype.init = function () { return this; };
window.Velrania = Velrania;
