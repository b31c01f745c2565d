/* One line of a KPI's activity feed. */
velrania.controls.activityitem = function (activity) {
    var item = plugins.el("div", "activity");
    item.appendChild(plugins.el("span", "author", activity.Author || ""));
    item.appendChild(plugins.el("span", "text", activity.Text || ""));
    return item;
};
