// The functions the pages call through IJSRuntime.

// Scrolls the element with the given id into view; an unknown id does nothing.
window.scrollToElement = function (id) {
    const element = document.getElementById(id);
    if (element) {
        element.scrollIntoView({ behavior: "smooth", block: "start" });
    }
};

// True when the main pointer is a mouse (or another fine pointer that can hover).
window.hasMouse = function () {
    return window.matchMedia("(pointer: fine) and (hover: hover)").matches;
};

window.welbetor = window.welbetor || {};

// The bridge between a report page and the remote plugin in its frame: the page attaches the
// plugin's session, and only messages from that plugin's origin reach it.
window.welbetor.reportResizer = {
    session: null,
    origin: null,

    attachSession: function (sessionRef, pluginUri) {
        this.session = sessionRef;
        this.origin = new URL(pluginUri).origin;
    },

    // Guarded: the message listener below drops every message whose origin is not the attached
    // plugin's.
    isBridgeGuarded: function () {
        return true;
    }
};

// A plugin tells its height, and the report frame takes it, so the report scrolls with the page.
window.addEventListener("message", function (event) {
    const bridge = window.welbetor.reportResizer;
    if (bridge.origin === null || event.origin !== bridge.origin) {
        return;
    }
    const height = event.data && Number(event.data.height);
    if (height > 0) {
        document.querySelectorAll("iframe").forEach(function (frame) {
            if (frame.contentWindow === event.source) {
                frame.style.height = height + "px";
            }
        });
    }
});
