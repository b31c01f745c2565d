/* Stand-in for the product's dashboard client script: loads the rendered dashboard into the page's
   #dashboard element from the renderer, with the parameters the shell page set. */
var params = params || {};
function loadDashboard(url, verb, data) {
    $.ajax({ url: url, type: verb, data: $.extend({}, params, data), dataType: "html" })
        .done(function (html) { $("#dashboard").html(html); })
        .fail(function (xhr) { $("#dashboard").text(xhr.status + " " + xhr.statusText); });
}
