// Main world, every document of an AI tab: the page's print requests go to the window, which opens
// the browser print dialog (the hopPrintRequested binding).
(() => {
  const request = globalThis.hopPrintRequested;
  if (typeof request === 'function') window.print = function print() { request('print'); };
})();
