// Dashboard web runtime: marks the dashboard container as ready once the page has loaded.
window.addEventListener("load", function () {
  document.getElementById("dashboard").className = "ready";
});
