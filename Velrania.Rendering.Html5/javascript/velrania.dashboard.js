/*
 * Plain stand-in for the client dashboard runtime: VelraniaRuntime.setFilter, which the lists'
 * and drop-downs' markup calls with "<element id>.SelectedItem" and the chosen key. The stand-in
 * keeps the chosen values by name in VelraniaRuntime.filters.
 */
var VelraniaRuntime = window.VelraniaRuntime || {};
VelraniaRuntime.filters = VelraniaRuntime.filters || {};
VelraniaRuntime.setFilter = function (name, value) {
    VelraniaRuntime.filters[name] = value;
};
window.VelraniaRuntime = VelraniaRuntime;
