// upload_file, spliced into AIPage.js: args hold one ref or unique selector and the mode. A target
// that is stale or not unique gives false, which the window reports.
if (op === 'upload_target' || op === 'upload_drop') {
  const candidates = args.ref ? [refs.elements.get(String(args.ref))].filter(element => element?.isConnected) : [...document.querySelectorAll(args.selector)];
  const target = candidates.length === 1 ? candidates[0] : null;
  if (!target) return false;
  if (op === 'upload_drop') {
    // The carrier the window filled with DOM.setFileInputFiles comes after the four arguments.
    const carrier = arguments[4];
    if (!carrier?.files?.length) return false;
    const data = new DataTransfer();
    for (const file of carrier.files) data.items.add(file);
    for (const type of ['dragenter', 'dragover', 'drop'])
      target.dispatchEvent(new DragEvent(type, { bubbles: true, cancelable: true, composed: true, dataTransfer: data }));
    return true;
  }
  // Drop mode hands back a detached file input as the carrier; its object id is the result.
  if (args.mode === 'drop') {
    const carrier = document.createElement('input');
    carrier.type = 'file';
    return carrier;
  }
  // Chooser mode opens the target's file chooser, which the window intercepts.
  target.click();
  return true;
}
