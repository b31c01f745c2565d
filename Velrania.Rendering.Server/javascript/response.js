/* Stand-in for Response.js (no registry serves the version used): viewport width and device pixel ratio. */
var Response = {
    viewportW: function () { return Math.max(document.documentElement.clientWidth, window.innerWidth || 0); },
    viewportH: function () { return Math.max(document.documentElement.clientHeight, window.innerHeight || 0); },
    dpr: function () { return window.devicePixelRatio || 1; }
};
