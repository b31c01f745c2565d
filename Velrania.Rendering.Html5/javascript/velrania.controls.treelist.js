/*
 * Plain stand-in for the selection list's tree (node tree and selected key): Velrania.Controls.TreeList, created from its options, whose
 * init returns the control; it draws nothing.
 */
var Velrania = window.Velrania || {};
Velrania.Controls = Velrania.Controls || {};
Velrania.Controls.TreeList = function (options) {
    this.options = options || {};
};
Velrania.Controls.TreeList.prototype.init = function () { return this; };
window.Velrania = Velrania;
