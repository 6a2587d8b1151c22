// Bridges the Raven page and the engine: each connection from the page gets its own native port to
// it.raven.desktop, messages pass both ways, and either side closing closes the other.
chrome.runtime.onConnectExternal.addListener(page => {
  const host = chrome.runtime.connectNative("it.raven.desktop");
  page.onMessage.addListener(message => host.postMessage(message));
  host.onMessage.addListener(message => page.postMessage(message));
  page.onDisconnect.addListener(() => host.disconnect());
  host.onDisconnect.addListener(() => page.disconnect());
});
