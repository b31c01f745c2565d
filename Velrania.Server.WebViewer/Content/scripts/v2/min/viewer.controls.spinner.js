viewer.controls.spinner = {
    show: function () { var s = document.getElementById("spinner"); if (s) s.classList.remove("hidden"); },
    hide: function () { var s = document.getElementById("spinner"); if (s) s.classList.add("hidden"); }
};
