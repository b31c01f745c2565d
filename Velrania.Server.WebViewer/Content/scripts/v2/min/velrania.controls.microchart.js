/* A trend line of a KPI's recent values, as an SVG polyline. */
velrania.controls.microchart = function (values, width, height) {
    var ns = "http://www.w3.org/2000/svg";
    var svg = document.createElementNS(ns, "svg");
    svg.setAttribute("width", width);
    svg.setAttribute("height", height);
    values = (values || []).filter(function (v) { return typeof v === "number"; });
    if (values.length > 1) {
        var min = Math.min.apply(null, values), max = Math.max.apply(null, values), span = (max - min) || 1;
        var points = values.map(function (v, i) {
            return (i * width / (values.length - 1)).toFixed(1) + "," + (height - (v - min) * height / span).toFixed(1);
        });
        var line = document.createElementNS(ns, "polyline");
        line.setAttribute("points", points.join(" "));
        line.setAttribute("fill", "none");
        line.setAttribute("stroke", "currentColor");
        svg.appendChild(line);
    }
    return svg;
};
