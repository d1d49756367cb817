// Stands in for the service worker of the product's browser extension, whose source is not here.
// It connects to the player's web socket (TelraVan.WebRecorder.ChromeEventHandlerHelper, on
// 127.0.0.1 at 8765, the default of the player setting ExtensionWebSocketPort) and answers each
// message the player sends with the browser's own work:
//   {"id", "type": "screenshot"} -> {"id", "type": "screenshot", "data": PNG data URL of the active tab}
//                                    or {"id", "type", "error"} when the tab cannot be captured.
const PLAYER_SOCKET_URL = 'ws://127.0.0.1:8765/';
const RECONNECT_MILLISECONDS = 1000;
// A message every 20 s keeps the service worker (and so the socket) alive; the player ignores it.
const KEEPALIVE_MILLISECONDS = 20000;

let socket;

function connect() {
    if (socket && socket.readyState <= WebSocket.OPEN) {
        return;
    }

    socket = new WebSocket(PLAYER_SOCKET_URL);
    socket.onmessage = event => answer(socket, JSON.parse(event.data));
    socket.onclose = () => setTimeout(connect, RECONNECT_MILLISECONDS);
}

async function answer(replySocket, message) {
    const reply = { id: message.id, type: message.type };
    try {
        if (message.type === 'screenshot') {
            const [tab] = await chrome.tabs.query({ active: true, lastFocusedWindow: true });
            reply.data = await chrome.tabs.captureVisibleTab(tab.windowId, { format: 'png' });
        } else {
            reply.error = `no answer for a message of type '${message.type}'`;
        }
    } catch (error) {
        reply.error = error.message;
    }

    replySocket.send(JSON.stringify(reply));
}

setInterval(() => socket?.readyState === WebSocket.OPEN && socket.send(JSON.stringify({ type: 'keepalive' })), KEEPALIVE_MILLISECONDS);
// A stopped service worker is woken by the alarm or by a tab's change and connects again.
chrome.alarms.create('connect', { periodInMinutes: 0.5 });
chrome.alarms.onAlarm.addListener(connect);
chrome.tabs.onUpdated.addListener(connect);
connect();
