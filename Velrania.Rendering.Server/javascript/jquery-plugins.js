/* Stand-in for the product's jQuery plugin collection: $.fn.disableSelection keeps text selection off the dashboard. */
(function ($) {
    $.fn.disableSelection = function () {
        return this.attr("unselectable", "on").css("user-select", "none").on("selectstart", false);
    };
})(jQuery);
