/* The viewer's namespace: the page's token and query string. */
var viewer = {
    controls: {},
    pages: {},
    token: function () { return document.body.getAttribute("data-token") || ""; },
    query: function (name) {
        var m = new RegExp("[?&]" + name + "=([^&]*)").exec(window.location.search);
        return m ? decodeURIComponent(m[1].replace(/\+/g, " ")) : null;
    }
};
