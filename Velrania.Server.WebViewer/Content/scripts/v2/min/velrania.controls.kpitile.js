/* A KPI tile: name, value, goal, trend and status colour; links to its related content. */
velrania.controls.kpitile = function (item, culture) {
    var a = plugins.el("a", "tile kpi status-" + velrania.statusName(item.Status));
    if (item.RelatedLocation) a.href = "/viewer/" + item.RelatedLocation;
    a.appendChild(plugins.el("div", "name", velrania.controls.texthelper.truncate(item.Name, 40)));
    a.appendChild(plugins.el("div", "value", velrania.controls.formatter.format(item.Value, item.ValueFormat, culture)));
    if (item.Goal) a.appendChild(plugins.el("div", "goal", "Goal " + velrania.controls.formatter.format(item.Goal, item.ValueFormat, culture)));
    if (item.TrendSet) a.appendChild(velrania.controls.microchart(item.TrendSet, 80, 24));
    return a;
};
