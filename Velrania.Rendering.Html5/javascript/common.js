/*
 * Plain stand-in for the common client script: swapDiv, which puts a freshly rendered div in the
 * place of the one it replaces on a partial load. The new div takes the old one's id, so the
 * scripts that find it by that id keep working.
 */
function swapDiv(current, replacement) {
    var oldDiv = document.getElementById(current);
    var newDiv = document.getElementById(replacement);
    if (!newDiv) {
        return;
    }
    if (oldDiv && oldDiv !== newDiv) {
        oldDiv.parentNode.replaceChild(newDiv, oldDiv);
    }
    newDiv.id = current;
}
