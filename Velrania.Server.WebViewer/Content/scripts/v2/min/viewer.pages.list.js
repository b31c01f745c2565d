/* The home page: tiles of the user's dashboards and KPIs from jsondata. */
viewer.pages.list = function () {
    var url = "/viewer/jsondata?token=" + encodeURIComponent(viewer.token());
    ["hub", "group", "name"].forEach(function (n) { var v = viewer.query(n); if (v) url += "&" + n + "=" + encodeURIComponent(v); });
    plugins.getJson(url, function (data) {
        viewer.controls.spinner.hide();
        viewer.controls.list(document.getElementById("list"), data);
    }, function () { window.location = "/viewer/login"; });
};
document.addEventListener("DOMContentLoaded", viewer.pages.list);
