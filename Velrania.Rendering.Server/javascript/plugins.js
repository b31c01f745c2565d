/* Stand-in for the product's plugins.js: a console that never fails in browsers without one. */
window.console = window.console || { log: function () { }, error: function () { } };
