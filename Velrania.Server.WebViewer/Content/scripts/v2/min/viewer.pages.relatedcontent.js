/* A KPI with its related KPIs and dashboards from relatedjsondata. */
viewer.pages.relatedcontent = function () {
    var url = "/viewer/relatedjsondata?token=" + encodeURIComponent(viewer.token()) + "&id=" + encodeURIComponent(viewer.query("id") || "");
    plugins.getJson(url, function (data) {
        viewer.controls.spinner.hide();
        if (data.MainKpi) document.getElementById("mainkpi").appendChild(velrania.controls.kpitile(data.MainKpi, data.Culture));
        data.RelatedKpis.forEach(function (k) { document.getElementById("relatedkpis").appendChild(velrania.controls.kpitile(k, data.Culture)); });
        data.RelatedDashboards.forEach(function (d) { document.getElementById("relateddashboards").appendChild(velrania.controls.dashboardtile(d)); });
    }, function () { window.location = "/viewer/login"; });
};
document.addEventListener("DOMContentLoaded", viewer.pages.relatedcontent);
