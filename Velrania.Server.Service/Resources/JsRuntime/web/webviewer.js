// Plain stand-in for the dashboard web runtime (the client side that draws a dashboard in the
// browser): it draws nothing and only marks the dashboard container as ready once the page has loaded.
window.addEventListener("load", function () {
  document.getElementById("dashboard").className = "ready";
});
