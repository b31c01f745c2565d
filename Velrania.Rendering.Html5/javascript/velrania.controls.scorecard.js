/*
 * Plain stand-in for the navigation grid's scorecard (node tree and delta cells): Velrania.Controls.Scorecard, created from its options, whose
 * init returns the control; it draws nothing.
 */
var Velrania = window.Velrania || {};
Velrania.Controls = Velrania.Controls || {};
Velrania.Controls.Scorecard = function (options) {
    this.options = options || {};
};
Velrania.Controls.Scorecard.prototype.init = function () { return this; };
window.Velrania = Velrania;
