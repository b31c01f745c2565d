/*
 * Plain stand-in for the data grid's scroll bar: Velrania.Controls.DataGridScrollBar, created from its options, whose
 * init returns the control; it draws nothing.
 */
var Velrania = window.Velrania || {};
Velrania.Controls = Velrania.Controls || {};
Velrania.Controls.DataGridScrollBar = function (options) {
    this.options = options || {};
};
Velrania.Controls.DataGridScrollBar.prototype.init = function () { return this; };
window.Velrania = Velrania;
