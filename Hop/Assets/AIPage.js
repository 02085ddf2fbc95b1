// The body of function(op, args, approved, expectedURL), run in the agent's world with the form
// guard on. Page text and names are untrusted data. A ref is the document's refBase plus a count;
// refs live only in this world, so the page can neither forge nor move them.
args = args || {};
if (location.href !== expectedURL) throw new Error('Page changed; call read_page again');
// The window passes the document id and owner as refBase/refClient, or, for uploads and the
// closed-control audit, under the names document/sequence and protocol/capture.
const base = Number(args.refBase ?? args.document ?? args.protocol ?? 0);
const client = String(args.refClient ?? args.sequence ?? args.capture ?? '');
let refs = globalThis.hopRefs;
if (!refs || refs.base !== base || refs.client !== client)
  refs = globalThis.hopRefs = { base, client, next: 1, elements: new Map(), ids: new WeakMap() };

const clean = (text, max = 200) => String(text ?? '').replace(/\s+/g, ' ').trim().slice(0, max);
const inView = rect => rect.bottom > 0 && rect.right > 0 && rect.top < innerHeight && rect.left < innerWidth;
const shown = element => {
  const rect = element.getBoundingClientRect();
  return rect.width > 0 && rect.height > 0 && element.checkVisibility({ visibilityProperty: true, opacityProperty: true });
};
const refOf = element => {
  let ref = refs.ids.get(element);
  if (!ref) { ref = String(base + refs.next++); refs.ids.set(element, ref); refs.elements.set(ref, element); }
  return ref;
};
const byRef = ref => {
  const element = refs.elements.get(String(ref));
  if (!element || !element.isConnected) throw new Error('Stale ref ' + ref + '; call read_page again');
  return element;
};
const typing = element => element.isContentEditable || element.matches('textarea') ||
  element.matches('input') && !/^(checkbox|radio|file|submit|button|image|reset|hidden|range|color)$/.test(element.type);
const nameOf = element => clean(element.getAttribute('aria-label') ||
  (element.getAttribute('aria-labelledby') || '').split(/\s+/).map(id => document.getElementById(id)?.innerText || '').join(' ').trim() ||
  (element.labels?.length ? element.labels[0].innerText : '') || element.getAttribute('alt') || element.getAttribute('title') ||
  element.getAttribute('placeholder') || (element.matches('input[type=submit], input[type=button], input[type=reset]') ? element.value :
    element.matches('input, textarea, select') || element.isContentEditable ? '' : element.innerText));
const submits = 'button:not([type]), button[type=submit], input[type=submit], input[type=image]';
const activates = 'a[href], button, summary, input[type=submit], input[type=button], input[type=reset], input[type=image], input[type=file], input[type=checkbox], input[type=radio], [role=button], [role=link], [role=checkbox], [role=tab], [role=menuitem]';
// What the confirmation shows and the second run checks again.
const describe = element => ({
  ref: refOf(element), tag: element.tagName.toLowerCase(), role: element.getAttribute('role') || undefined,
  type: element.getAttribute('type') || undefined, name: nameOf(element),
  href: element.matches('a[href]') ? element.href : undefined, form: element.form ? element.form.action : undefined,
});
// The second run acts only on the element the person approved.
const same = (element, doc) => {
  if (JSON.stringify(describe(element)) !== JSON.stringify(doc)) throw new Error('Page changed since approval');
  return element;
};
const writable = element => {
  if (isProtectedField(element)) throw new Error('Protected fields require the person');
  if (!typing(element) || element.disabled || element.readOnly) throw new Error('Not a writable field');
  return element;
};
const fire = (element, type) => element.dispatchEvent(new Event(type, { bubbles: true, composed: true }));
// The prototype's own setter bypasses value trackers of page frameworks, and input/change tell
// them about the new text.
const setText = (element, text) => {
  element.focus();
  if (element.isContentEditable) element.textContent = text;
  else Object.getOwnPropertyDescriptor(Object.getPrototypeOf(element), 'value').set.call(element, text);
  fire(element, 'input');
  fire(element, 'change');
};
const codes = { Enter: 13, Space: 32, Tab: 9, Escape: 27, ArrowLeft: 37, ArrowUp: 38, ArrowRight: 39, ArrowDown: 40,
  PageUp: 33, PageDown: 34, Home: 36, End: 35, Backspace: 8, Delete: 46 };
const press = (element, key, type) => element.dispatchEvent(new KeyboardEvent(type, { key: key === 'Space' ? ' ' : key, code: key,
  keyCode: codes[key], which: codes[key], bubbles: true, cancelable: true, composed: true }));
// Visible text outside fields, one line per rendered line.
const visibleText = (root, viewportOnly) => {
  const walker = document.createTreeWalker(root, NodeFilter.SHOW_TEXT);
  const range = document.createRange();
  let out = '', last = null;
  for (let node; (node = walker.nextNode());) {
    const parent = node.parentElement, text = clean(node.data, Infinity);
    if (!text || !parent || parent.closest('script, style, noscript, template, textarea, select, [contenteditable]:not([contenteditable=false]), [aria-secret]') ||
      !parent.checkVisibility({ visibilityProperty: true, opacityProperty: true })) continue;
    range.selectNodeContents(node);
    const rect = range.getBoundingClientRect();
    if (!rect.width || !rect.height || viewportOnly && !inView(rect)) continue;
    out += (last ? (rect.top >= last.bottom - 2 ? '\n' : ' ') : '') + text;
    last = rect;
  }
  return out;
};

if (op === 'read_page' || op === 'extract') {
  const scope = op === 'extract' ? 'full' : args.scope || 'viewport';
  const root = scope === 'article' ? hopArticleRoot() : document.body;
  const query = clean(args.query).toLowerCase();
  const text = visibleText(root, scope === 'viewport').split('\n').filter(line => !query || line.toLowerCase().includes(query)).join('\n');
  if (op === 'extract') {
    const links = [...root.querySelectorAll('a[href]')].filter(shown).map(link => ({ text: clean(link.innerText), href: link.href }))
      .filter(link => !query || (link.text + ' ' + link.href).toLowerCase().includes(query));
    return { untrusted: true, url: location.href, title: document.title, text: text.slice(0, 20000), links: links.slice(0, 300) };
  }
  const controls = [...root.querySelectorAll('a[href], button, input:not([type=hidden]), select, textarea, summary, ' +
    '[contenteditable]:not([contenteditable=false]), [role=button], [role=link], [role=checkbox], [role=radio], [role=tab], ' +
    '[role=menuitem], [role=option], [role=switch], [role=textbox], [role=searchbox], [role=combobox], [onclick]')]
    .filter(element => shown(element) && (scope !== 'viewport' || inView(element.getBoundingClientRect())) &&
      (!query || nameOf(element).toLowerCase().includes(query)));
  // Long pages come in pages of 10,000 characters and 100 elements.
  const pages = Math.max(1, Math.ceil(text.length / 10000), Math.ceil(controls.length / 100));
  const page = Math.min(Math.max(1, Number(args.page) || 1), pages);
  const elements = controls.slice((page - 1) * 100, page * 100).map(element => {
    const item = describe(element);
    delete item.form;
    // A protected field is named but its value is never read.
    if (isProtectedField(element)) item.protected = true;
    else if (element.isContentEditable) item.value = clean(element.innerText, 500);
    else if (element.matches('input, textarea, select') && !/^(submit|button|reset|image|file|checkbox|radio)$/.test(element.type)) item.value = clean(element.value, 500);
    if (element.matches('input[type=checkbox], input[type=radio]')) item.checked = element.checked;
    if (element.disabled) item.disabled = true;
    if (element.tagName === 'SELECT' && !item.protected) item.options = [...element.options].slice(0, 50).map(option => ({ value: option.value, text: clean(option.text, 80) }));
    return item;
  });
  return { untrusted: true, url: location.href, title: document.title, scope, page, pages,
    text: args.include_text === false ? undefined : text.slice((page - 1) * 10000, page * 10000), elements };
}

if (op === 'find_in_page') {
  const needle = String(args.text ?? '').toLowerCase();
  const text = visibleText(document.body, false), lower = text.toLowerCase(), matches = [];
  for (let at = needle ? lower.indexOf(needle) : -1; at >= 0; at = lower.indexOf(needle, at + needle.length))
    matches.push(clean(text.slice(Math.max(0, at - 60), at + needle.length + 60)));
  return { untrusted: true, found: matches.length > 0, count: matches.length, matches: matches.slice(0, 20) };
}

if (op === 'wait_for') {
  if (args.text) return { found: visibleText(document.body, false).toLowerCase().includes(String(args.text).toLowerCase()) };
  const element = args.ref ? refs.elements.get(String(args.ref)) : args.selector ? document.querySelector(args.selector) : null;
  return { found: !!element && element.isConnected && shown(element) };
}

if (op === 'scroll') {
  if (args.ref) byRef(args.ref).scrollIntoView({ block: 'center', behavior: 'instant' });
  else scrollBy({ top: (args.direction === 'up' ? -1 : 1) * (Number(args.amount) || Math.round(innerHeight * 0.8)), behavior: 'instant' });
  return { scrollY: Math.round(scrollY), scrollHeight: document.documentElement.scrollHeight, viewportHeight: innerHeight };
}

// The acting ops run twice: the first run describes the target for the confirmation, and the
// second, given that result as approved, checks the target is unchanged and acts.
if (op === 'click') {
  const element = byRef(args.ref);
  if (!approved) return { doc: describe(element), actionName: nameOf(element),
    buttonValue: element.matches('button, input[type=submit], input[type=button], input[type=reset]') ? clean(element.value) : '',
    file: element.matches('input[type=file]') || element.control?.type === 'file', submit: !!element.form && element.matches(submits) };
  same(element, approved.doc).scrollIntoView({ block: 'center', behavior: 'instant' });
  element.click();
  return { payload: { clicked: String(args.ref) } };
}

if (op === 'type_text') {
  const element = writable(byRef(args.ref));
  const form = args.submit ? element.form : null, button = form?.querySelector(submits);
  if (!approved) return { doc: describe(element), actionName: button ? nameOf(button) : '', buttonValue: button ? clean(button.value) : '',
    file: false, submit: !!args.submit };
  same(element, approved.doc);
  setText(element, (args.clear === false ? (element.isContentEditable ? element.innerText : element.value) : '') + String(args.text ?? ''));
  if (args.submit) {
    if (form) form.requestSubmit(button || undefined);
    else for (const type of ['keydown', 'keypress', 'keyup']) press(element, 'Enter', type);
  }
  return { payload: { typed: String(args.ref), submitted: !!args.submit } };
}

if (op === 'press_key') {
  const key = String(args.key);
  if (!codes[key]) throw new Error('Unsupported key ' + key);
  const element = args.ref ? byRef(args.ref) : document.activeElement || document.body;
  if (isProtectedField(element)) throw new Error('Protected fields require the person');
  const text = typing(element);
  // Enter or Space on a control activates it; Enter in a form's text field submits the form.
  const activate = (key === 'Enter' || key === 'Space') && !text && element.matches(activates);
  const button = key === 'Enter' && text && !element.matches('textarea') && !element.isContentEditable && element.form ? element.form.querySelector(submits) : null;
  const submit = button !== null || activate && !!element.form && element.matches(submits);
  if (!approved) return { doc: describe(element), actionName: activate ? nameOf(element) : button ? nameOf(button) : '',
    buttonValue: activate && element.matches('button, input') ? clean(element.value) : button ? clean(button.value) : '',
    file: activate && (element.matches('input[type=file]') || element.control?.type === 'file'), submit };
  same(element, approved.doc);
  // Synthetic key events have no default action, so the usual one follows unless the page
  // cancelled the keydown.
  if (press(element, key, 'keydown')) {
    if (key === 'Enter' || key === 'Space') press(element, key, 'keypress');
    if (activate) element.click();
    else if (button || key === 'Enter' && text && element.form && !element.matches('textarea')) element.form.requestSubmit(button || undefined);
    else if (key === 'Tab') {
      const order = [...document.querySelectorAll('a[href], button, input, select, textarea, [tabindex], [contenteditable]')]
        .filter(next => next.tabIndex >= 0 && !next.disabled && shown(next));
      order[(order.indexOf(element) + 1) % order.length]?.focus();
    } else if ((key === 'Backspace' || key === 'Delete') && text) { element.focus(); document.execCommand(key === 'Delete' ? 'forwardDelete' : 'delete'); }
    else if (!text && key !== 'Escape') {
      const step = { ArrowUp: -40, ArrowDown: 40, PageUp: -0.875 * innerHeight, PageDown: 0.875 * innerHeight, Space: 0.875 * innerHeight }[key];
      if (step) scrollBy({ top: step, behavior: 'instant' });
      else if (key === 'Home' || key === 'End') scrollTo({ top: key === 'Home' ? 0 : document.documentElement.scrollHeight, behavior: 'instant' });
    }
  }
  press(element, key, 'keyup');
  return { payload: { pressed: key } };
}

if (op === 'select_option') {
  const element = byRef(args.ref), value = String(args.value ?? '');
  if (isProtectedField(element)) throw new Error('Protected fields require the person');
  if (element.tagName !== 'SELECT' || element.disabled || ![...element.options].some(option => option.value === value)) throw new Error('No such option');
  if (!approved) return { doc: describe(element), actionName: '', buttonValue: value, file: false, submit: false };
  same(element, approved.doc).value = value;
  fire(element, 'input');
  fire(element, 'change');
  return { payload: { selected: element.value } };
}

if (op === 'fill_form') {
  const fields = (args.fields || []).map(field => writable(byRef(field.ref)));
  if (!approved) return { fields: fields.map(describe), actionName: '', buttonValue: '', file: false, submit: false };
  fields.forEach((element, index) => same(element, approved.fields?.[index]));
  fields.forEach((element, index) => setText(element, String(args.fields[index].text ?? '')));
  return { payload: { filled: fields.length } };
}

/* HOP_ACTION_EXTENSION */

throw new Error('Unknown operation ' + op);
