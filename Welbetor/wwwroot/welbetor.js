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
// A plugin calls the app with { id, method, args }: the call goes to its session (one of the
// session's bridge methods, GetResources, GetPluginData, ExportSheet…) and the answer goes back to
// the frame as { id, result } or { id, error }.
window.addEventListener("message", function (event) {
    const bridge = window.welbetor.reportResizer;
    if (bridge.origin === null || event.origin !== bridge.origin) {
        return;
    }
    if (event.data && typeof event.data.method === "string" && bridge.session !== null) {
        const id = event.data.id;
        const args = Array.isArray(event.data.args) ? event.data.args : [];
        const origin = bridge.origin;
        bridge.session.invokeMethodAsync(event.data.method, ...args).then(function (result) {
            event.source.postMessage({ id: id, result: result === undefined ? null : result }, origin);
        }, function (error) {
            event.source.postMessage({ id: id, error: String(error && error.message || error) }, origin);
        });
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
