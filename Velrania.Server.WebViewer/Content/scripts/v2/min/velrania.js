/* Shared model of tiles: KPI status names and the list of controls. */
var velrania = {
    controls: {},
    statusName: function (status) {
        return status === 1 ? "good" : status === 0 ? "neutral" : status === -1 ? "bad" : "none";
    }
};
