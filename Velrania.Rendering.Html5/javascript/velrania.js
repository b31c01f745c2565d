/*
 * Plain stand-in for the client scripts' base: the Velrania namespaces (Velrania.Controls,
 * Velrania.Gallery) that the other client renderers fill.
 */
var Velrania = window.Velrania || {};
Velrania.Controls = Velrania.Controls || {};
Velrania.Gallery = Velrania.Gallery || {};
window.Velrania = Velrania;
