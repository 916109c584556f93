// Gives the pages' buttons Ajax.Request(url, options): it posts to the url (the page itself with
// "?Action=...") and reloads the page once the answer is in.
var Ajax = {
    Request: function (url, options) {
        var request = new XMLHttpRequest();
        request.open('POST', url, true);
        request.onreadystatechange = function () {
            if (request.readyState == 4)
                window.location.reload();
        };
        request.send(null);
    }
};
