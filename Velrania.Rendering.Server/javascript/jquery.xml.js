/* Stand-in for the jquery.xml plugin (no registry serves it): $.xml parses a string into an XML document. */
(function ($) {
    $.xml = function (text) { return $.parseXML(text); };
})(jQuery);
