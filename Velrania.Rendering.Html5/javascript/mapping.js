/*
 * Plain stand-in for the client maps: maps are rendered as images, so this only makes the
 * ComponentArt.DashboardServer.Mapping namespace.
 */
var ComponentArt = window.ComponentArt || {};
ComponentArt.DashboardServer = ComponentArt.DashboardServer || {};
ComponentArt.DashboardServer.Mapping = ComponentArt.DashboardServer.Mapping || {};
window.ComponentArt = ComponentArt;
