/* A dashboard tile: thumbnail and name, linking to the dashboard. */
velrania.controls.dashboardtile = function (item) {
    var a = plugins.el("a", "tile dashboard");
    a.href = "/viewer/" + item.Link;
    if (item.TileColor) a.style.backgroundColor = item.TileColor;
    var img = plugins.el("img");
    img.src = item.Thumbnail;
    img.alt = "";
    img.onerror = function () { img.style.visibility = "hidden"; };
    a.appendChild(img);
    var name = plugins.el("span", "name", velrania.controls.texthelper.truncate(item.Name, 40));
    if (item.TitleColor) name.style.color = item.TitleColor;
    a.appendChild(name);
    return a;
};
