/* Stand-in for the jqplugin jQuery plugin (no registry serves it): $.browser.flash tells whether a Flash plug-in is present. */
(function ($) {
    $.browser = $.browser || {};
    $.browser.flash = !!(navigator.plugins && navigator.plugins["Shockwave Flash"]);
})(jQuery);
