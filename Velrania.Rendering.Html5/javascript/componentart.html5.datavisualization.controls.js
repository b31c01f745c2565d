/*
 * Plain stand-in for the client tree list and its scroll bars: TreeList, which the tree list
 * markup creates with its id and scale, and the vertical and horizontal scroll bars, given the
 * tree list's id, the visible and the content size, a position and a flag. The content div
 * (<id>_Content) sits in its viewport, so the stand-in's scroll bars do nothing on init.
 */
function TreeList() {
    this.Id = null;
    this.ScaleFactor = 1;
}

function ComponentArt_TreeList_ScrollBar(id, visibleSize, contentSize, position, flag) {
    this.id = id;
    this.visibleSize = visibleSize;
    this.contentSize = contentSize;
    this.position = position;
    this.flag = flag;
}
ComponentArt_TreeList_ScrollBar.prototype.init = function () { return this; };

var ComponentArt_TreeList_VScrollBar = ComponentArt_TreeList_ScrollBar;
var ComponentArt_TreeList_HScrollBar = ComponentArt_TreeList_ScrollBar;
