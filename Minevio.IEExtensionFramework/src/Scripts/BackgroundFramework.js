// Minevio background framework: created for each page that is ready, it tells the background's scripts of the new page context
window.MinevioBackgroundContext = function () {
    minevio.receive({ command: "pageContext", data: null, sourceId: "page" });
};
