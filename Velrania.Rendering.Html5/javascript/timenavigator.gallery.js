/*
 * Plain stand-in for the gallery's client time navigator and its preset tiles:
 * Velrania.Gallery.TimeNavigator and Velrania.Gallery.TimeNavigatorPresetTile, created from their
 * settings. They keep the settings; they draw nothing.
 */
var Velrania = window.Velrania || {};
Velrania.Gallery = Velrania.Gallery || {};
Velrania.Gallery.TimeNavigator = function (settings) {
    this.settings = settings || {};
};
Velrania.Gallery.TimeNavigatorPresetTile = function (settings) {
    this.settings = settings || {};
};
window.Velrania = Velrania;
