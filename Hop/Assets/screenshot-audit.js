// Screenshot privacy, spliced into AIPage.js: masks over protected fields in viewport CSS pixels,
// and the filtered HTML that print_pdf prints.
const maskOf = element => {
  const rect = element.getBoundingClientRect();
  return rect.width > 0 && rect.height > 0 && inView(rect) ? { left: rect.left, top: rect.top, right: rect.right, bottom: rect.bottom } : null;
};
const fieldSelector = 'input, textarea, select, [contenteditable], [aria-secret], [role=textbox], [role=searchbox], [role=spinbutton], [role=combobox]';
if (op === 'windows_audit_viewport') return {
  viewport: { width: innerWidth, height: innerHeight, devicePixelRatio },
  masks: [...document.querySelectorAll(fieldSelector)].filter(isProtectedField).map(maskOf).filter(Boolean),
};
// The nodes DevTools found, closed shadow roots included, follow the four arguments. A frame
// whose document this world cannot read is masked whole. A node of another document, such as a
// same-origin frame's, has no place in this viewport: its frame's mask covers it.
if (op === 'windows_audit_closed') return [...arguments].slice(4).filter(element => element && element.ownerDocument === document && (isProtectedField(element) ||
  element.matches('iframe, frame, object, embed') && (!element.contentDocument || [...element.contentDocument.querySelectorAll(fieldSelector)].some(isProtectedField))))
  .map(maskOf).filter(Boolean);
if (op === 'screenshot') {
  if (!args.requireHTML) throw new Error('Use windows_audit_viewport for a live screenshot');
  // The copy carries the live field state, with protected fields emptied.
  const live = [...document.querySelectorAll(fieldSelector)];
  const copy = document.documentElement.cloneNode(true);
  [...copy.querySelectorAll(fieldSelector)].forEach((element, index) => {
    const from = live[index], hide = isProtectedField(from);
    if (element.tagName === 'INPUT') {
      if (/^(checkbox|radio)$/.test(from.type)) element.toggleAttribute('checked', from.checked);
      else if (from.type !== 'file') element.setAttribute('value', hide ? '' : from.value);
    } else if (element.tagName === 'TEXTAREA') element.textContent = hide ? '' : from.value;
    else if (element.tagName === 'SELECT') [...element.options].forEach((option, at) => option.toggleAttribute('selected', !hide && from.options[at].selected));
    else if (hide) element.textContent = '';
  });
  // Nothing in the copy runs, and frames, whose contents cannot be filtered, are left out.
  copy.querySelectorAll('script, noscript, iframe, frame, object, embed, meta[http-equiv], base').forEach(element => element.remove());
  for (const element of copy.querySelectorAll('*'))
    for (const attribute of [...element.attributes]) if (/^on/i.test(attribute.name)) element.removeAttribute(attribute.name);
  const baseElement = document.createElement('base');
  baseElement.href = document.baseURI;
  copy.querySelector('head').prepend(baseElement);
  return { privacyFiltered: true, html: '<!DOCTYPE html>\n' + copy.outerHTML };
}
