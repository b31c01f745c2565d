/* Small helpers the viewer's pages share: element creation and JSON over XMLHttpRequest. */
var plugins = {
    el: function (tag, cls, text) {
        var e = document.createElement(tag);
        if (cls) e.className = cls;
        if (text !== undefined && text !== null) e.textContent = text;
        return e;
    },
    getJson: function (url, done, fail) {
        var x = new XMLHttpRequest();
        x.open("GET", url, true);
        x.onload = function () {
            if (x.status === 200) done(JSON.parse(x.responseText)); else if (fail) fail(x);
        };
        x.onerror = function () { if (fail) fail(x); };
        x.send();
    },
    post: function (url, body, done) {
        var x = new XMLHttpRequest();
        x.open("POST", url, true);
        x.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
        x.onload = function () { done(x); };
        x.onerror = function () { done(x); };
        x.send(body);
    }
};
