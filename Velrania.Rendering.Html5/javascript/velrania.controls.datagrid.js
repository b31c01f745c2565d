/*
 * Plain stand-in for the data grid (columns, rows and cells from its definition): Velrania.Controls.DataGrid, created from its options, whose
 * init returns the control; it draws nothing.
 */
var Velrania = window.Velrania || {};
Velrania.Controls = Velrania.Controls || {};
Velrania.Controls.DataGrid = function (options) {
    this.options = options || {};
};
Velrania.Controls.DataGrid.prototype.init = function () { return this; };
window.Velrania = Velrania;
