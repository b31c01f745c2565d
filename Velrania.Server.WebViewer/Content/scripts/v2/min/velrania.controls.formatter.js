/* Formats KPI values with Globalize in the group's culture: n (number), c (currency), p (percent). */
velrania.controls.formatter = {
    format: function (value, format, culture) {
        var number = parseFloat(value);
        if (isNaN(number) || typeof Globalize === "undefined") return value === null || value === undefined ? "" : String(value);
        return Globalize.format(number, format || "n0", culture || "en-US");
    }
};
