/*
 * Plain stand-in for the progress bars of grid cells: Velrania.Controls.ProgressBar, created from its options, whose
 * init returns the control; it draws nothing.
 */
var Velrania = window.Velrania || {};
Velrania.Controls = Velrania.Controls || {};
Velrania.Controls.ProgressBar = function (options) {
    this.options = options || {};
};
Velrania.Controls.ProgressBar.prototype.init = function () { return this; };
window.Velrania = Velrania;
