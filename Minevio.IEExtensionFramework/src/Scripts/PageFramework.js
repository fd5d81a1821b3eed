// Minevio page framework: the link between a window and the extension
(function () {
    if (window.minevio) {
        return;
    }
    var sessionId = "***SESSION_ID***", callbacks = {}, nextCallbackId = 1, listeners = [];

    var minevio = window.minevio = {
        // Sends a command to the extension, or to another window (background, page or a frame id)
        sendCommand: function (command, data, callback, targetId) {
            var message = { sessionId: sessionId, command: command, data: data, targetId: targetId };
            if (callback) {
                message.callbackId = nextCallbackId++;
                callbacks[message.callbackId] = callback;
            }
            window.postMessage(JSON.stringify(message), "*");
        },
        postMessage: function (targetId, command, data) {
            minevio.sendCommand(command, data, null, targetId);
        },
        onMessage: function (listener) {
            listeners.push(listener);
        },
        registerFrame: function (id, url) {
            minevio.sendCommand("registerFrame", { id: id, url: url });
        },
        getPageInfo: function (callback) {
            minevio.sendCommand("getPageInfo", null, callback);
        },

        // Called by the extension
        receive: function (message) {
            for (var i = 0; i < listeners.length; i++) {
                listeners[i](message.command, message.data, message.sourceId);
            }
        },
        callback: function (callbackId, result) {
            var callback = callbacks[callbackId];
            delete callbacks[callbackId];
            if (callback) {
                callback(result);
            }
        }
    };

    function listen(name, handler) {
        if (window.addEventListener) {
            window.addEventListener(name, handler, false);
        } else {
            window.attachEvent("on" + name, handler);
        }
    }
    listen("focus", function () { minevio.sendCommand("setFocusState", true); });
    listen("blur", function () { minevio.sendCommand("setFocusState", false); });
})();
