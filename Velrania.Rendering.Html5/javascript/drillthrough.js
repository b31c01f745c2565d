/*
 * Plain stand-in for the client drill-through: Velrania.Gallery.DrillThrough, created from its
 * settings (id, target dashboard or address, flags). setSetting changes one setting, such as
 * showHighlight or isEnabled, and returns the object, so calls chain.
 */
var Velrania = window.Velrania || {};
Velrania.Gallery = Velrania.Gallery || {};
Velrania.Gallery.DrillThrough = function (settings) {
    this.settings = settings || {};
};
Velrania.Gallery.DrillThrough.prototype.setSetting = function (name, value) {
    this.settings[name] = value;
    return this;
};
window.Velrania = Velrania;
