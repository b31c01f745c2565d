/* Stand-in for the jquery.center plugin (no registry serves it): centres the matched elements in the window. */
(function ($) {
    $.fn.center = function () {
        return this.each(function () {
            var el = $(this);
            el.css({ position: "absolute",
                top: Math.max(0, ($(window).height() - el.outerHeight()) / 2 + $(window).scrollTop()) + "px",
                left: Math.max(0, ($(window).width() - el.outerWidth()) / 2 + $(window).scrollLeft()) + "px" });
        });
    };
})(jQuery);
