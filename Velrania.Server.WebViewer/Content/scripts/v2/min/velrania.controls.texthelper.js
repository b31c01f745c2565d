velrania.controls.texthelper = {
    truncate: function (text, length) {
        text = text || "";
        return text.length > length ? text.substring(0, length - 1) + "\u2026" : text;
    }
};
