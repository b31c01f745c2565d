/* The list of dashboard or KPI groups, switched by the header's links. */
viewer.controls.list = function (container, data) {
    function show(which) {
        container.innerHTML = "";
        var groups = which === "kpis" ? data.KpiGroups : data.DashboardGroups;
        groups.forEach(function (g) { container.appendChild(velrania.controls.group(g)); });
        if (!groups.length) container.appendChild(plugins.el("p", "empty", "Nothing to show."));
        Array.prototype.forEach.call(document.querySelectorAll("[data-show]"), function (a) {
            a.classList.toggle("active", a.getAttribute("data-show") === which);
        });
    }
    Array.prototype.forEach.call(document.querySelectorAll("[data-show]"), function (a) {
        a.addEventListener("click", function (e) { e.preventDefault(); show(a.getAttribute("data-show")); });
    });
    show(viewer.query("active") || (data.DashboardGroups.length || !data.KpiGroups.length ? "dashboards" : "kpis"));
};
