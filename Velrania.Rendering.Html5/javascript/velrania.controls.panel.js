/*
 * Plain stand-in for the panel around grids and lists (title, subtitle, background): Velrania.Controls.Panel, created from its options, whose
 * init returns the control; it draws nothing.
 */
var Velrania = window.Velrania || {};
Velrania.Controls = Velrania.Controls || {};
Velrania.Controls.Panel = function (options) {
    this.options = options || {};
};
Velrania.Controls.Panel.prototype.init = function () { return this; };
window.Velrania = Velrania;
