/*
 * Plain stand-in for the client tree map: ComponentArt_TreeMap, which the tree map markup creates
 * with its ids, position, scale and cells, and ComponentArt_TreeMapNode, one cell (rectangle,
 * value, group and popup lines). The map's picture is the div's background image; Render draws
 * no popups.
 */
function ComponentArt_TreeMapNode(x, y, width, height, value, group, popups) {
    this.x = x;
    this.y = y;
    this.width = width;
    this.height = height;
    this.value = value;
    this.group = group;
    this.popups = popups;
}

function ComponentArt_TreeMap() {
    this.Id = null;
    this.OverlayId = null;
    this.ElementId = null;
    this.elementRelativeX = 0;
    this.elementRelativeY = 0;
    this.TreeMapNodes = [];
    this.ScaleFactor = 1;
}
ComponentArt_TreeMap.prototype.Render = function () { return this; };
