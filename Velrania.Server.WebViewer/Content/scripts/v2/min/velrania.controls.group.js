/* A titled group of tiles. */
velrania.controls.group = function (group) {
    var section = plugins.el("section", "group");
    section.appendChild(plugins.el("h2", null, group.Hub + " / " + group.Name));
    var tiles = plugins.el("div", "tiles");
    group.Items.forEach(function (item) {
        tiles.appendChild(group.Type === "KPI" ? velrania.controls.kpitile(item, group.Culture) : velrania.controls.dashboardtile(item));
    });
    section.appendChild(tiles);
    return section;
};
