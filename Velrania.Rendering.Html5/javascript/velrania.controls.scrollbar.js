/*
 * Plain stand-in for the scroll bar of lists: Velrania.Controls.ScrollBar, created from its options, whose
 * init returns the control; it draws nothing.
 */
var Velrania = window.Velrania || {};
Velrania.Controls = Velrania.Controls || {};
Velrania.Controls.ScrollBar = function (options) {
    this.options = options || {};
};
Velrania.Controls.ScrollBar.prototype.init = function () { return this; };
window.Velrania = Velrania;
