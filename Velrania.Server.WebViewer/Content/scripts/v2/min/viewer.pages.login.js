/* The sign-in form posts user, password and the anti-forgery token; the answer is the token (and
   its cookie), after which the list opens. */
viewer.pages.login = function () {
    var form = document.getElementById("login");
    if (!form) return;
    form.addEventListener("submit", function (e) {
        e.preventDefault();
        var message = document.getElementById("message");
        message.textContent = "";
        viewer.controls.spinner.show();
        var body = ["user", "password", "__RequestVerificationToken"].map(function (n) {
            return n + "=" + encodeURIComponent(form.elements[n].value);
        }).join("&");
        plugins.post("/viewer/login", body, function (x) {
            viewer.controls.spinner.hide();
            if (x.status === 200) window.location = "/viewer/home";
            else message.textContent = "The user name or password is incorrect.";
        });
    });
};
viewer.pages.login();
